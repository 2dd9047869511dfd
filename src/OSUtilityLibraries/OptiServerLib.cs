using Cobra.Common;
using Cobra.Common.Database;
using Cobra.Common.Database.Data;
using Cobra.Common.Database.Interfaces.Data;
using Cobra.Common.PersonalData.Interfaces;
using Cobra.Common.Settings.Interfaces;
using DevExpress.Xpo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Remoting.Messaging;
using System.Security.Policy;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using evbeTia;
using System.Threading.Tasks;
using System.Threading;

namespace OSUtilityLibraries
{
	/// <summary>
	/// Wraps the company-data service: REST calls with a bearer token, list uploads, update checks
	/// and a server-sent event stream parsed into SSEvent objects.
	/// </summary>
	public class OptiServerLib
	{
		public delegate void SSE_MessageEventHandler(SSEvent lastEvent);

		public event SSE_MessageEventHandler SSE_OnMessage;

		private string cobra_OSID;

		public int CobraVersion { get; set; }

		public string CobraOSID
		{
			get { return cobra_OSID; }
			set { cobra_OSID = value; }
		}

		public string HttpHost { get; set; }
		public string ApiHost { get; set; }
		public string UpdateHost { get; set; }
		public string WSHost { get; set; }
		public string LicDat { get; set; }
		public string LogDat { get; set; }
		public string ApiToken { get; set; }
		public string CompanyKey { get; set; }
		public string ClientKey { get; set; }
		public string XClientID { get; set; }
		public string CurrentVersion { get; set; }
		public string AppToken { get; set; }
		public string LicType { get; set; }

		public CancellationTokenSource SSEsource { get; set; }
		/// <summary>
		/// Static buffer of raw event-stream lines, shared by all instances; every constructor call
		/// replaces it with a new empty list.
		/// </summary>
		public static List<string> Queue;

		public OptiServerLib()
		{
			CobraVersion = 0;
			HttpHost = "";
			ApiHost = "";
			UpdateHost = "https://download.vendor.example";
			WSHost = "";
			LicDat = "";
			LogDat = "";
			ApiToken = "";
			CompanyKey = "";
			ClientKey = "";
			// Per-instance random ID of 32 hex digits without dashes.
			XClientID = GenerateID();
			cobra_OSID = "";
			LicType = "";

			int major = Assembly.GetExecutingAssembly().GetName().Version.Major;
			int minor = Assembly.GetExecutingAssembly().GetName().Version.Minor;
			int build = Assembly.GetExecutingAssembly().GetName().Version.Build;

			CurrentVersion = major.ToString() + "." + minor.ToString() + "." + build.ToString();

			Queue = new List<string>(1024);

		}

		/// <summary>
		/// Returns null, not an empty sequence, unless both the personal-data module and its
		/// blacklist are active, so callers must test for null.
		/// </summary>
		public IEnumerable<string> GetBlackListActive()
		{
			if (CobraMain.CobraStatusInfo.PbdActive && CobraMain.CobraStatusInfo.PbdBlacklistActive)
			{
				IPersonalDataController dpc = CobraMain.Container.ResolveType<IPersonalDataController>();
				return dpc.BlacklistController.BlackListFields;
			}
			return null;
		}

		/// <summary>
		/// Returns 0 when either the personal-data module or its blacklist is inactive, the same
		/// result as an empty blacklist.
		/// </summary>
		public int GetAnzBlacklist()
		{
			if (CobraMain.CobraStatusInfo.PbdActive && CobraMain.CobraStatusInfo.PbdBlacklistActive)
			{
				IPersonalDataController dpc = CobraMain.Container.ResolveType<IPersonalDataController>();
				var res = dpc.BlacklistController.BlacklistedPersons;
				
				return res.Count();
			}
			return 0;
		}

		/// <summary>
		/// Reads the saved import mapping and takes the CRM field mapped to the service's "ID"
		/// field; the first match wins. Without a mapping or a match, CobraOSID stays empty, and
		/// GetBlock then skips its request.
		/// </summary>
		public void SetCobraOSIDMapping()
		{
			cobra_OSID = string.Empty;

			string th = string.Empty;
			var settings = CobraMain.Container.ResolveType<Cobra.Common.Settings.Interfaces.ISettings>();
			settings.ReadValueApSettings(SettingsScope.Workstation, OSData.cfgKeys.F_IMPMAPPING, ref th);

			evbeTia.FormOSDataImport.OSSettings osSettings = JsonConvert.DeserializeObject<evbeTia.FormOSDataImport.OSSettings>(th);
			if (osSettings != null)
				foreach (evbeTia.FormOSDataImport.OSImpMappingData setting in osSettings.Mapping)
				{
					if (setting.F_OSLog == "ID")
					{
						cobra_OSID = setting.F_cobraLog;
						break;
					}
				}
		}

		public IList<OSExports> GetExports()
		{
			string jsondoc;
			List<OSExports> lContent = null;

			// Every request helper returns either the response body or text starting with "ERR",
			// which is why results are checked by their first three characters.
			jsondoc = HttpRequest("Get", "api/exports", Encoding.ASCII.GetBytes(""));

			if (jsondoc != "" && !jsondoc.StartsWith("ERR"))
			{
				JObject jsonExport = JObject.Parse(jsondoc);

				// Export records sit under the "content" property of the response, not at the top
				// level.
				lContent = JsonConvert.DeserializeObject<List<OSExports>>(jsonExport.SelectToken("content").ToString());
				
			}

			return lContent;
		}


		public UserInfo GetUserInfo()
		{
			string jsondoc;
			UserInfo uidat = null;

			jsondoc = HttpRequest("Get", "api/users", Encoding.ASCII.GetBytes(""));

			if (jsondoc != "" && !jsondoc.StartsWith("ERR"))
			{
				uidat = JsonConvert.DeserializeObject<UserInfo>(jsondoc);
			}

			return uidat;
		}

		public JWTInfo GetJWTInfo(string json)
		{
			return JsonConvert.DeserializeObject<JWTInfo>(json);
		}

		public OSExports GetExport(string ExportID)
		{
			string jsondoc;
			OSExports jsonExport = null;

			jsondoc = HttpRequest("Get", "api/exports/" + ExportID, Encoding.ASCII.GetBytes(""));

			if (jsondoc != "" && !jsondoc.StartsWith("ERR"))
			{
				jsonExport = JsonConvert.DeserializeObject<OSExports>(jsondoc);
			}

			return jsonExport;
		}

		public IList<OSCompSimpleData> GetDownload(string ExportID)
		{
			string jsondoc;
			List<OSCompData> lContent = null;
			IList<OSCompSimpleData> osdat = new List<OSCompSimpleData>();

			// A "Test" licence always receives the dummy export, whatever ExportID is passed.
			if (LicType != "Test")
				jsondoc = HttpRequest("Get", "api/exports/" + ExportID + "/download?fileType=JSON", Encoding.ASCII.GetBytes(""));
			else
			{
				jsondoc = HttpRequest("Get", "api/exports/dummy?fileType=JSON", Encoding.ASCII.GetBytes(""));
			}

			if (jsondoc != "" && !jsondoc.StartsWith("ERR"))
			{
				lContent = JsonConvert.DeserializeObject<List<OSCompData>>(jsondoc);

				for (int i = 0; i < lContent.Count; i++)
				{
					// Flattens each nested company record into one row for the import grid.
					// Address, Coordinate and Admin are read without a null check on the object
					// itself, so each must be present in every record.
					OSCompSimpleData x = new OSCompSimpleData
					{
							ID = lContent[i].ID,
							CompanyNameFull = lContent[i].CompanyNameFull,
					};

					if (lContent[i].CompanyNameFormat != null)
					{
						// At most four formatted name lines are kept; any further entries are
						// dropped.
						for (int j = 0; j < lContent[i].CompanyNameFormat.Count; j++)
						{
							if (j == 0)
								x.CompanyName1 = lContent[i].CompanyNameFormat[0];
							else if (j == 1)
								x.CompanyName2 = lContent[i].CompanyNameFormat[1];
							else if (j == 2)
								x.CompanyName3 = lContent[i].CompanyNameFormat[2];
							else if (j == 3)
								x.CompanyName4 = lContent[i].CompanyNameFormat[3];
						}
					}

					x.ZipCode = lContent[i].Address.ZipCode;
					x.City = lContent[i].Address.City;
					x.Street = lContent[i].Address.Street;
					x.HouseNo = lContent[i].Address.HouseNo;

					if (lContent[i].Coordinate.Latitude != null)
					{
						x.Latitude = lContent[i].Coordinate.Latitude;
						x.Longitude = lContent[i].Coordinate.Longitude;
					}

					if (lContent[i].Admin.MunicipalityKey != null)
					{
						x.MunicipalityKey = lContent[i].Admin.MunicipalityKey;
						x.FederalStateName = lContent[i].Admin.FederalStateName;
						x.DistrictName = lContent[i].Admin.DistrictName;
						x.MunicipalityName = lContent[i].Admin.MunicipalityName;
					}

					// Only the first operation mode becomes the branch code and text.
					if (lContent[i].OperationMode != null && lContent[i].OperationMode.Count != 0)
					{
						x.BrancheCode = lContent[i].OperationMode[0].Code;
						x.BrancheText = lContent[i].OperationMode[0].Text;
					}

					if (lContent[i].Communication != null)
					{
						x.LandlineNo = lContent[i].Communication.LandlineNo;
						x.MobilePhoneNo = lContent[i].Communication.MobilePhoneNo;
						x.FaxNo = lContent[i].Communication.FaxNo;
						x.Email = lContent[i].Communication.Email;
						x.Url = lContent[i].Communication.Url;
					}

					x.FoundationDate = lContent[i].KeyFigures?.FoundingDate;

					if (lContent[i].KeyFigures?.LegalForm != null)
					{
						x.LegalForm = lContent[i].KeyFigures.LegalForm;
						x.SalesTaxID = lContent[i].KeyFigures.SalesTaxID;
					}

					if (lContent[i].KeyFigures != null)
					{
						x.EmployeesClass = lContent[i].KeyFigures.EmployeesClass;
						x.SalesClass = lContent[i].KeyFigures.SalesClass;
					}
					x.Person = lContent[i].Person;
					// Count, gender, title, names and position come from the first person only;
					// the full list is still kept in Person.
					if (lContent[i].Person != null && lContent[i].Person.Count != 0)
					{
						x.PersCount = lContent[i].Person.Count;
						x.PersGender = lContent[i].Person[0].Gender;
						x.PersTitle = lContent[i].Person[0].Title;
						x.PersFirstname = lContent[i].Person[0].Firstname;
						x.PersLastname = lContent[i].Person[0].Lastname;
						x.PersPositions = lContent[i].Person[0].Position;
					}

					osdat.Add(x);

				}

			}

			return osdat;
		}

		/// <summary>
		/// Returns 0 when the service accepts the upload and 1 otherwise. "Eigen" uploads the
		/// addresses of the current CRM query; any other ListType uploads the blacklist.
		/// </summary>
		public int SetUpload(string upload_name, evbeTia.FormOSDataExport.OSSettings osSettings, string ListType)
		{
			UnitOfWork unitOfWork = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork;

			var queryInfo = CobraMain.Container.ResolveType<IQueryInfo>();

			List<string> ExpMap = new List<string>();
			// Nine fixed slots: 0 company ID, 1 to 4 name parts, 5 postal code, 6 place, 7 street,
			// 8 house number. An empty string means the slot is not mapped.
			for (int i = 0; i < 9; i++)
			{
				ExpMap.Add("");
			}

			foreach (evbeTia.FormOSDataExport.OSExpMappingData setting in osSettings.Mapping)
			{
				// F_ID is used as the slot index, so it must be in the range 0 to 8.
				ExpMap[setting.F_ID] = setting.F_cobraLog;
			}

			IList<OSUploadData> osup = new List<OSUploadData>();

			if (ListType == "Eigen")
			{

				var result = queryInfo.GetQueriedAddressIds();

				foreach (var item in result)
				{

					Address addressNew = unitOfWork.GetObjectByKey<Address>(item);

					OSUploadData oup = new OSUploadData();
					if (ExpMap[0] != "" && addressNew.GetMemberValue(ExpMap[0]) != null) oup.optiCompanyId = addressNew.GetMemberValue(ExpMap[0]).ToString();
					if (ExpMap[1] != "" && addressNew.GetMemberValue(ExpMap[1]) != null) oup.companyName = addressNew.GetMemberValue(ExpMap[1]).ToString();
					if (ExpMap[2] != "" && addressNew.GetMemberValue(ExpMap[2]) != null)
					{
						// Name parts are joined with single spaces, so with parts "Acme" and
						// "GmbH" the name becomes "Acme GmbH".
						if (!String.IsNullOrEmpty(oup.companyName)) oup.companyName += " ";
						oup.companyName += addressNew.GetMemberValue(ExpMap[2]).ToString();
					}
					if (ExpMap[3] != "" && addressNew.GetMemberValue(ExpMap[3]) != null)
					{
						if (!String.IsNullOrEmpty(oup.companyName)) oup.companyName += " ";
						oup.companyName += addressNew.GetMemberValue(ExpMap[3]).ToString();
					}
					if (ExpMap[4] != "" && addressNew.GetMemberValue(ExpMap[4]) != null)
					{
						if (!String.IsNullOrEmpty(oup.companyName)) oup.companyName += " ";
						oup.companyName += addressNew.GetMemberValue(ExpMap[4]).ToString();
					}
					if (ExpMap[5] != "" && addressNew.GetMemberValue(ExpMap[5]) != null) oup.postalCode = addressNew.GetMemberValue(ExpMap[5]).ToString();
					if (ExpMap[6] != "" && addressNew.GetMemberValue(ExpMap[6]) != null) oup.place = addressNew.GetMemberValue(ExpMap[6]).ToString();
					if (ExpMap[7] != "" && addressNew.GetMemberValue(ExpMap[7]) != null) oup.street = addressNew.GetMemberValue(ExpMap[7]).ToString();
					if (ExpMap[8] != "" && addressNew.GetMemberValue(ExpMap[8]) != null) oup.houseNumber = addressNew.GetMemberValue(ExpMap[8]).ToString();

					osup.Add(oup);

					// A "Test" licence uploads at most three records.
					if (LicType == "Test" && osup.Count == 3)
					{
						break;
					}
				}

			}
			else
			{
				GetBlackListData(ExpMap, osup);

			}

			string requestJson = JsonConvert.SerializeObject(osup);

			// JsonConvert.ToString quotes and escapes the list name, so quotes inside the name
			// cannot break the JSON.
			string data = "{ \"name\":" + JsonConvert.ToString(upload_name) + ",\"items\": " + requestJson + " }";

			string jsondoc;
			jsondoc = HttpRequest("Post", "api/upload-lists/", Encoding.UTF8.GetBytes(data));

			if (!jsondoc.StartsWith("ERR"))
				return 0;
			else
				return 1;
		}

		public string GetOTP()
		{
			string jsondoc;

			jsondoc = HttpRequest("Post", "api/users/otp/", Encoding.UTF8.GetBytes(""));

			if (jsondoc != "" && !jsondoc.StartsWith("ERR"))
			{
				JObject jsonOTP = JObject.Parse(jsondoc);

				return jsonOTP["otp"].Value<string>();
			}
			else
				return "";
		}

		/// <summary>
		/// Builds one upload record per blacklisted person into osup. Slot 1 is read without an
		/// empty-mapping check, so the company name field is expected to be mapped.
		/// </summary>
		private void GetBlackListData(List<string> ExpMap, IList<OSUploadData> osup)
		{
			var dpc = CobraMain.Container.ResolveType<IPersonalDataController>();

			var result = dpc.BlacklistController.BlacklistedPersons;
			foreach (var list in result)
			{
				OSUploadData oup = new OSUploadData();
				oup.companyName = dpc.BlacklistController.GetItem(list, ExpMap[1]).Value;
				if (ExpMap[2] != "" && !String.IsNullOrEmpty(dpc.BlacklistController.GetItem(list, ExpMap[2]).Value))
				{
					oup.companyName = oup.companyName + " " + dpc.BlacklistController.GetItem(list, ExpMap[2]).Value;
				}
				if (ExpMap[3] != "" && !String.IsNullOrEmpty(dpc.BlacklistController.GetItem(list, ExpMap[3]).Value))
				{
					oup.companyName = oup.companyName + " " + dpc.BlacklistController.GetItem(list, ExpMap[3]).Value;
				}
				if (ExpMap[4] != "" && !String.IsNullOrEmpty(dpc.BlacklistController.GetItem(list, ExpMap[4]).Value))
				{
					oup.companyName = oup.companyName + " " + dpc.BlacklistController.GetItem(list, ExpMap[4]).Value;
				}
				if (ExpMap[5] != "" && !String.IsNullOrEmpty(dpc.BlacklistController.GetItem(list, ExpMap[5]).Value)) oup.postalCode = dpc.BlacklistController.GetItem(list, ExpMap[5]).Value;
				if (ExpMap[6] != "" && !String.IsNullOrEmpty(dpc.BlacklistController.GetItem(list, ExpMap[6]).Value)) oup.place = dpc.BlacklistController.GetItem(list, ExpMap[6]).Value;
				if (ExpMap[7] != "" && !String.IsNullOrEmpty(dpc.BlacklistController.GetItem(list, ExpMap[7]).Value)) oup.street = dpc.BlacklistController.GetItem(list, ExpMap[7]).Value;
				if (ExpMap[8] != "" && !String.IsNullOrEmpty(dpc.BlacklistController.GetItem(list, ExpMap[8]).Value)) oup.houseNumber = dpc.BlacklistController.GetItem(list, ExpMap[8]).Value;

				osup.Add(oup);

				// Same three-record limit for a "Test" licence as for own addresses.
				if (LicType == "Test" && osup.Count == 3)
				{
					break;
				}

			}

		}

		public string BuildExport(string ExportID)
		{
			string jsondoc;

			// Without a leading "api/", unlike the other endpoints. With method "Post", this call
			// sends an empty body.
			jsondoc = HttpRequest("Post", "exports/build/" + ExportID, Encoding.ASCII.GetBytes(""));

			return jsondoc;
		}

		/// <summary>
		/// The token is JSON encoded as base64url without padding. It holds the company key and the
		/// creation time in Unix milliseconds.
		/// </summary>
		public void GenerateToken()
		{
			long ct = JavascriptGetTime();

			string tokenString = "{ \"app\":\"cobra\", \"bid\": \"" + CompanyKey + "\", \"con\": true, \"cdt\": " + ct.ToString() + " }";

			AppToken = Base64UrlEncode(tokenString);
		}

		private static string Base64UrlEncode(string input)
		{
			var inputBytes = Encoding.UTF8.GetBytes(input);
			return Convert.ToBase64String(inputBytes)
									.Replace('+', '-')
									.Replace('/', '_')
									.Replace("=", "");
		}

		/// <summary>
		/// Milliseconds since 1970-01-01 UTC, the same value as JavaScript's Date.getTime().
		/// </summary>
		private long JavascriptGetTime()
		{
			return (long) (DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
		}

		/// <summary>
		/// Every objector ID from the service becomes a row with change type "2", Check 0 and the
		/// local time. The table is empty when CobraOSID is not set or the request fails.
		/// </summary>
		public DataTable GetBlock()
		{
			string jsondoc = string.Empty;
			IList<OSBlock> osBL = new List<OSBlock>();

			if (!string.IsNullOrEmpty(CobraOSID))
			{
				jsondoc = HttpRequest("Get", "api/advertising-objectors", Encoding.ASCII.GetBytes(""));

				if (jsondoc != "" && !jsondoc.StartsWith("ERR"))
				{
					List<string> lContent = JsonConvert.DeserializeObject<List<string>>(jsondoc);


					foreach (var item in lContent)
					{
						OSBlock b = new OSBlock
						{
							ID = item,
							ChangeType = "2",
							Check = 0,
							CreateDate = DateTime.Now
						};
						osBL.Add(b);
					}
				}
			}

			return FormOSDataImport.CreateDataTable<OSBlock>(osBL);
		}

		/// <summary>
		/// Never throws: failures come back as "ERR1: " for web errors, "ERR2: " for cancellation
		/// and "ERR3: " for any other error, followed by the message.
		/// </summary>
		private string HttpRequest(string method, string func, byte[] content)
		{
			try
			{
				Uri uri = new Uri(ApiHost + "/" + func);
				WebRequest webrequest = WebRequest.Create(uri);

				webrequest.ContentType = "application/json";

				// The string comparison is case-sensitive, so only "Post" sends the body. Any
				// method other than "Post" or "Get" starts a body-less POST without waiting and
				// returns "" at once.
				if (method == "Post")
				{
					webrequest.Method = "Post";
					webrequest.ContentLength = content.Length;
					webrequest.Headers.Add("Authorization: Bearer " + ApiToken);

					using (Stream reqStream = webrequest.GetRequestStream())
					{
						reqStream.Write(content, 0, content.Length);
						reqStream.Close();
					}

					// Disposing the response frees its connection for the next request.
					using HttpWebResponse webresponse = (HttpWebResponse) webrequest.GetResponse();
					Stream respStream = webresponse.GetResponseStream();
					StreamReader reader = new StreamReader(respStream, Encoding.UTF8);
					return reader.ReadToEnd();
				}
				else
				{
					webrequest.Headers.Add("Authorization: Bearer " + ApiToken);
					webrequest.ContentLength = 0;

					if (method == "Get")
					{
						webrequest.Method = "Get";
						using HttpWebResponse webresponse = (HttpWebResponse) webrequest.GetResponse();
						Stream respStream = webresponse.GetResponseStream();
						StreamReader reader = new StreamReader(respStream, Encoding.UTF8);
						return reader.ReadToEnd();
					}
					else 
					{
						webrequest.Method = "Post";
						// The task is not awaited, so errors from this request never reach the
						// catch blocks.
						webrequest.GetResponseAsync();
						return "";
					}
				}
			}
			
			catch (WebException e)
			{
				e.Response?.Close();
				return "ERR1: " + e.Message;
			}
			catch (TaskCanceledException)
			{
				return "ERR2: Request canceled.";
			}
			catch (Exception ex)
			{
				return "ERR3: " + ex.Message;
			}

		}

		public bool OptiUpdateCheck()
		{
			bool bUpdAvail = false;
			WebClient wc = new WebClient();
			string vAvailable;

			try
			{
				if (Environment.Is64BitProcess)
					vAvailable = wc.DownloadString(UpdateHost + "/current_V3_64bit").Replace("\n", string.Empty);
				else
					vAvailable = wc.DownloadString(UpdateHost + "/current_V3").Replace("\n", string.Empty);
			}
			catch (WebException)
			{
				vAvailable = CurrentVersion;

			}

			// The parts compare as numbers, so "3.10.0" is newer than "3.9.0". When the check
			// fails, the current version is assumed and no dialog appears.
			if (new Version(CurrentVersion) < new Version(vAvailable))
			{
				bUpdAvail = true;

				var version = new FormOSUpdateCheck
				{
					NewVersion = vAvailable,
					CobraVersion = CobraVersion
				};

				version.ShowDialog();

			}

			return bUpdAvail;

		}

		private string GenerateID()
		{
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// Disables read buffering so events arrive as they are sent. Reading starts in the
		/// background before the stream is returned.
		/// </summary>
		public Stream OpenSSEStream(string url)
		{
			Uri uri = new Uri(url);
			var request = WebRequest.Create(uri);
			((HttpWebRequest) request).AllowReadStreamBuffering = false;
			request.ContentType = "application/json";
			request.Headers.Add("Authorization: Bearer " + ApiToken);
			request.ContentLength = 0;

			var response = request.GetResponse();

			var stream = response.GetResponseStream();

			ReadStreamForever(stream);

			return stream;
		}

		/// <summary>
		/// Runs until SSEsource is cancelled, which closes the stream. All other read errors are
		/// swallowed and the loop retries. SSEsource must be set before the first call.
		/// </summary>
		public async void ReadStreamForever(Stream stream)
		{
			var encoder = new System.Text.UTF8Encoding();
			var decoder = encoder.GetDecoder();
			var buffer = new byte[2048];
			var chars = new char[encoder.GetMaxCharCount(buffer.Length)];
			string rest = "";
			while (true)
			{
				try
				{
					if (stream.CanRead)
					{
						SSEsource.Token.ThrowIfCancellationRequested();

						int len = await stream.ReadAsync(buffer, 0, buffer.Length, SSEsource.Token);
						if (len > 0)
						{
							// A 2048-byte chunk can end inside a line or inside a multi-byte
							// character. The decoder keeps a cut character for the next chunk,
							// and a cut line waits in rest until its end arrives.
							var text = rest + new string(chars, 0, decoder.GetChars(buffer, 0, len, chars, 0));
							rest = text.Substring(text.LastIndexOf('\n') + 1);
							SSEPush(text.Substring(0, text.Length - rest.Length));
						}
					}
				}
				catch (Exception ex)
				{
					if (ex is OperationCanceledException)
					{
						stream.Close();
						break;
					}
				}
			}
		}

		public void SSEPush(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return;

			var entries = text.Trim().Split('\n');
			Queue.AddRange(entries);

			// Parsing runs only when this chunk contains "data:", because only a data line
			// completes an event.
			if (text.Contains("data:"))
			{
				ProcessLines();
			}
		}

		/// <summary>
		/// Walks the buffered lines. "event:" starts a new event, "id:" and "data:" fill it, and
		/// each data line raises SSE_OnMessage. Lines that come before any "event:" line are
		/// ignored.
		/// </summary>
		public void ProcessLines()
		{
			var lines = Queue;
			SSEvent sse = null;
			int lastDataLine = -1;

			for (int i = 0; i < lines.Count; i++)
			{
				var line = lines[i];
				if (string.IsNullOrWhiteSpace(line))
					continue;
				line = line.Trim();
				if (line.StartsWith("event:"))
				{
					sse = new SSEvent
					{
						Name = line.Replace("event:", string.Empty)
					};
				}
				else if (line.StartsWith("id:"))
				{
					if (sse == null)
						continue;
					// int.Parse throws on an ID that is not numeric.
					sse.ID = int.Parse(line.Replace("id:", string.Empty));
				}
				else if (line.StartsWith("data:"))
				{
					if (sse == null)
						continue;
					sse.Data = line.Replace("data:", string.Empty);
					if (sse.Name == "export-ready")
					{
						JObject jsonExport;
						try
						{
							jsonExport = JObject.Parse(sse.Data);
						}
						catch (JsonReaderException)
						{
							// Data that is no JSON raises no event. The lines handled before it
							// are still removed below.
							continue;
						}
						// ExportId is set only when "export_id" is the first property of the data
						// object.
						if (jsonExport.First.Path == "export_id")
							sse.ExportId = jsonExport.SelectToken(jsonExport.First.Path).ToString();
					}

					// Raised without a null check, so a handler must be attached before events
					// arrive.
					SSE_OnMessage(sse);
					lastDataLine = i;

				}
			}

			if (lastDataLine >= 0)
			{
				// Removes the lines before the last processed data line; that data line itself
				// stays in the queue.
				lines.RemoveRange(0, lastDataLine);
			}
		}


		public bool AcceptValidCertificates(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
		{
			// Accepts a server certificate only when there is no SSL policy error.
			return errors == SslPolicyErrors.None;
		}


	}
}
