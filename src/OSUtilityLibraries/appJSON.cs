/*
 * Defines JSON-bound data types for user data, token claims, websocket messages, export history
 * and full company records with nested address, coordinate, administrative, communication,
 * key-figure, industry-code and person parts. It also defines a flat record, OSCompSimpleData,
 * that is checked for duplicates and blacklisting and then imported as address records. Newtonsoft
 * attributes bind JSON keys to members, and most types hold no logic. OSCompSimpleData resolves
 * the active duplicates plugin when it is constructed. FillDubCount then sets AdrID and DubCount,
 * IsAddressBlackListed may set AdrID to -1, and Import creates a company address, with optional
 * linked person addresses, only while AdrID is still 0. All three read values by property name,
 * through reflection or GetFieldByName, using names held in the settings' mapping, which pairs
 * each name with a target field.
 */
using Cobra.Common;
using evbeTia;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OSUtilityLibraries
{
    #region Server-Client-Objekte (JSON-Import)

    /// <summary>
    /// Object ermöglicht Deserialisierung der Benutzer-Informationanen aus der JWT-Token.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// JsonProperty ties each member to its JSON key. The key string, not the property name,
        /// must match the incoming JSON, so a property can be renamed safely but its key cannot.
        /// </summary>
        [JsonProperty("id")]
        public string UserID { get; set; }

        [JsonProperty("email")]
        public string Email{ get; set; }

        [JsonProperty("firstName")]
        public string Firstname{ get; set; }

        [JsonProperty("language")]
        public string Language{ get; set; }

        [JsonProperty("lastName")]
        public string Lastname{ get; set; }

        /// <summary>
        /// Filled from a JSON array of strings; it stays null when the key is absent.
        /// </summary>
        [JsonProperty("scopes")]
        public List<string> Scopes{ get; set; }
    }

    /// <summary>
    /// Object ermöglicht Deserialisierung der JWT Daten.
    /// </summary>
    public class JWTInfo
    {
        [JsonProperty("aud")]
        public string Aud { get; set; }

        /// <summary>
        /// The "sub" claim is read into a property named UserID, so code that needs the subject
        /// uses this name.
        /// </summary>
        [JsonProperty("sub")]
        public string UserID { get; set; }

        [JsonProperty("iss")]
        public string Iss { get; set; }

        [JsonProperty("jti")]
        public string JTI { get; set; }

        /// <summary>
        /// The "exb" key lands in ExternalID, while WSPayload reads its ExternalID from the key
        /// "externalID".
        /// </summary>
        [JsonProperty("exb")]
        public string ExternalID { get; set; }
    }

    /// <summary>
    /// Object ermöglicht Deserialisierung der Websocket Payload Nachricht.
    /// </summary>
    public class WSPayload
    {
        [JsonProperty("exportId")]
        public string ExportId { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("externalID")]
        public string ExternalID { get; set; }

    }

    /// <summary>
    /// Object ermöglicht Deserialisierung der Websocket Nachricht.
    /// </summary>
    public class WSMessage
    {
        [JsonProperty("destination")]
        public string Destination { get; set; }

        /// <summary>
        /// Payload is a public field, not a property; Newtonsoft still fills it because the
        /// attribute marks it.
        /// </summary>
        [JsonProperty("payload")]
        public WSPayload Payload;
    }

    #endregion

    #region Client-Objekte (JSON-Kommunikation)

    /// <summary>
    /// Block.
    /// </summary>
    public class OSBlock
    {
        [JsonProperty("ID")]
        public string ID { get; set; }

        [JsonProperty("changeType")]
        public string ChangeType { get; set; }

        /// <summary>
        /// Check and CreateDate carry no attribute, so Newtonsoft binds them by their member names,
        /// which it matches case-insensitively when reading.
        /// </summary>
        public int Check { get; set; }
        public DateTime CreateDate { get; set; }
    }

    /// <summary>
    /// Exporthistorie.
    /// </summary>
    public class OSExports
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// The JSON key "count" is read into Exported.
        /// </summary>
        [JsonProperty("count")]
        public int Exported { get; set; }

        /// <summary>
        /// The nested user and price objects stay null when their keys are missing, so readers must
        /// check before dereferencing.
        /// </summary>
        [JsonProperty("user")]
        public OSExportUser user { get; set; }

        [JsonProperty("price")]
        public OSExportPrice price { get; set; }

        /// <summary>
        /// The date is kept as text; nothing here parses it.
        /// </summary>
        [JsonProperty("date")]
        public string CreateDate { get; set; }
    }

    /// <summary>
    ///  User für Exports.
    /// </summary>
    public class OSExportUser
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    ///  Preis des Exports.
    /// </summary>
    public class OSExportPrice
    {
        [JsonProperty("netto")]
        public double NettoPrice { get; set; }
    }

    /// <summary>
    /// Komplettes Unternehmen-Daten-Object.
    /// </summary>
    public class OSCompData
    {
        [JsonProperty("company_id")]
        public int ID { get; set; }

        [JsonProperty("company_name")]
        public string CompanyNameFull { get; set; }

        /// <summary>
        /// The postal name arrives as a list of strings, separate from the single full name in
        /// CompanyNameFull.
        /// </summary>
        [JsonProperty("postal_company_name")]
        public List<string> CompanyNameFormat { get; set; }

        /// <summary>
        /// The nested parts are public fields. Each one is null when the JSON lacks its key.
        /// </summary>
        [JsonProperty("address")]
        public OSCompAddress Address;

        [JsonProperty("coordinate")]
        public OSCompCoordinate Coordinate;

        [JsonProperty("geo_political_admin")]
        public OSCompAdmin Admin;

        [JsonProperty("communication")]
        public OSCompComm Communication;

        [JsonProperty("key_figures")]
        public OSCompKeyFigures KeyFigures;

        /// <summary>
        /// The JSON array "industry_codes" becomes the OperationMode list, each item holding a code
        /// and a text.
        /// </summary>
        [JsonProperty("industry_codes")]
        public List<OSCompOperationMode> OperationMode;

        [JsonProperty("persons")]
        public List<OSPersData> Person;
    }

    /// <summary>
    /// Rückgabeobject für Cobra-Upload-Service.
    /// </summary>
    public class OSUploadData
    {
        /// <summary>
        /// Property names equal their JSON keys here, so the attributes only pin the spelling.
        /// </summary>
        [JsonProperty("optiCompanyId")]
        public string optiCompanyId { get; set; }

        [JsonProperty("companyName")]
        public string companyName { get; set; }

        [JsonProperty("postalCode")]
        public string postalCode { get; set; }

        [JsonProperty("place")]
        public string place { get; set; }

        [JsonProperty("street")]
        public string street { get; set; }

        [JsonProperty("houseNumber")]
        public string houseNumber { get; set; }

    }

    #region Unterobjekte OSCompData-Complete

    public class OSCompAddress
    {
        [JsonProperty("postal_code")]
        public string ZipCode { get; set; }

        [JsonProperty("place")]
        public string City { get; set; }

        [JsonProperty("street")]
        public string Street { get; set; }

        [JsonProperty("house_number")]
        public string HouseNo { get; set; }

        [JsonProperty("district")]
        public string District { get; set; }
    }

    public class OSCompCoordinate
    {
        /// <summary>
        /// Coordinates are stored as strings, not numbers.
        /// </summary>
        [JsonProperty("latitude")]
        public string Latitude { get; set; }

        [JsonProperty("longitude")]
        public string Longitude { get; set; }
    }

    public class OSCompAdmin
    {
        [JsonProperty("municipality_key")]
        public string MunicipalityKey { get; set; }

        [JsonProperty("federal_state_name")]
        public string FederalStateName { get; set; }

        [JsonProperty("district_name")]
        public string DistrictName { get; set; }

        [JsonProperty("municipality_name")]
        public string MunicipalityName { get; set; }
    }

    public class OSCompComm
    {
        /// <summary>
        /// The key "phone" maps to LandlineNo and "domain" maps to Url, so the names differ from
        /// the JSON.
        /// </summary>
        [JsonProperty("phone")]
        public string LandlineNo { get; set; }

        [JsonProperty("mobile")]
        public string MobilePhoneNo { get; set; }

        [JsonProperty("fax")]
        public string FaxNo { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("domain")]
        public string Url { get; set; }
    }

    public class OSCompOperationMode
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class OSCompKeyFigures
    {
        /// <summary>
        /// All key figures, including the founding date, are kept as raw strings.
        /// </summary>
        [JsonProperty("founding_date")]
        public string FoundingDate { get; set; }

        [JsonProperty("legal_form")]
        public string LegalForm { get; set; }

        [JsonProperty("sales_tax_id")]
        public string SalesTaxID { get; set; }

        /// <summary>
        /// The keys "sales" and "employees" land in SalesClass and EmployeesClass.
        /// </summary>
        [JsonProperty("sales")]
        public string SalesClass { get; set; }

        [JsonProperty("employees")]
        public string EmployeesClass { get; set; }
    }

    /// <summary>
    /// Unterobject - Personen des Unternehmes.
    /// </summary>
    public class OSPersData
    {
        /// <summary>
        /// The JSON "salutation" is read into Gender. Import writes it to whichever field is mapped
        /// for "Anrede".
        /// </summary>
        [JsonProperty("salutation")]
        public string Gender { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("first_name")]
        public string Firstname { get; set; }

        [JsonProperty("last_name")]
        public string Lastname { get; set; }

        [JsonProperty("position")]
        public string Position { get; set; }
    }

    #endregion

    #endregion

    #region Cobra-Objecte

    #region Sidebar-Events

    /// <summary>
    /// Plain value holder with no JSON attributes.
    /// </summary>
    public class SSEvent
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        public string ExportId { get; set; }
    }

    #endregion

    #region Simpler-Datensatz für Duplikatprüfung und Datenimport

    /// <summary>
    /// OS-Simple-Set, übergibt die Datensätze 
    /// 1. bei der Konvertierung der OSCompData aus der Suchergebnisliste an den Filter "Komplette Unternehmensdaten"
    /// 2. bei der Konvertierung der OSCompData bei den Import-Buttons für Kopier- und Autobenklemmungsfilter
    /// </summary>
    public class OSCompSimpleData
    {
        /// <summary>
        /// Each property holds one mapped value. Mapping entries refer to these properties by name,
        /// both through reflection and through GetFieldByName, so renaming a property breaks every
        /// mapping entry that names it.
        /// </summary>
        public int ID { get; set; }
        public string CompanyNameFull { get; set; }
        public string CompanyName1 { get; set; }
        public string CompanyName2 { get; set; }
        public string CompanyName3 { get; set; }
        public string CompanyName4 { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string Street { get; set; }
        public string HouseNo { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string MunicipalityKey { get; set; }
        public string FederalStateName { get; set; }
        public string DistrictName { get; set; }
        public string MunicipalityName { get; set; }
        public string LandlineNo { get; set; }
        public string MobilePhoneNo { get; set; }
        public string FaxNo { get; set; }
        public string Email { get; set; }
        public string Url { get; set; }
        public string BrancheCode { get; set; }
        public string BrancheText { get; set; }
        public string FoundationDate { get; set; }
        public string LegalForm { get; set; }
        public string SalesTaxID { get; set; }
        public string EmployeesClass { get; set; }
        public string SalesClass { get; set; }
        /// <summary>
        /// Person is a field, so GetProperty cannot find it and GetFieldByName does not return it.
        /// Import reads Person[0] through Person[PersCount-1], so the list must hold at least
        /// PersCount items when persons are imported.
        /// </summary>
        public List<OSPersData> Person;
        public int PersCount { get; set; }
        public string PersGender { get; set; }
        public string PersTitle { get; set; }
        public string PersFirstname { get; set; }
        public string PersLastname { get; set; }
        /// <summary>
        /// Import overwrites this value for each person whose Position is not null, and then writes
        /// it to the field mapped for "Position".
        /// </summary>
        public string PersPositions{ get; set; }
        /// <summary>
        /// After FillDubCount this holds "Dublette" or "keine Dublette"; before that call it is
        /// null.
        /// </summary>
        public string DubCount { get; set; }
        /// <summary>
        /// A value of 0 means no duplicate was found and the record may be imported. A positive
        /// value is the ID of the first matching address, and -1 is set by IsAddressBlackListed.
        /// Import creates records only while the value is 0.
        /// </summary>
        public int AdrID { get; set; }
        /// <summary>
        /// Holds the IDs of the records Import created, the company first and then each person. It
        /// is replaced with a new list only when a company is created.
        /// </summary>
        public List<int> CobraID { get; set; }

        /// <summary>
        /// These three fields are set once per instance by the constructor. dupConfig maps table
        /// names to duplicate field definitions and is read only in mode 2 of FillDubCount.
        /// </summary>
        private Cobra.Common.Duplicates.Interfaces.IDuplicatesController duplicatesController;
        private Cobra.Common.Duplicates.Interfaces.IDuplicatesPlugin dupPlugin;
        private Dictionary<string, List<Cobra.Common.Duplicates.Classes.DuplicatesFieldDefinition>> dupConfig;

        public OSCompSimpleData()
        {
            // Every construction resolves the controller from the container and calls
            // GetConfiguration, so the container must be ready before any instance is created.
            duplicatesController = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.Duplicates.Interfaces.IDuplicatesController>();
            dupPlugin = duplicatesController.ActiveDuplicatesPlugin;
            dupConfig = dupPlugin.GetConfiguration();
        }

        /// <summary>
        /// Getter da Person-Daten als Kollektion vorhanden sind, spezieller Getter für jede Person.
        /// </summary>
        /// <param name="FieldName"></param>
        /// <returns></returns>
        public string GetFieldByName(string FieldName)
        {
            // An exact, case-sensitive chain of comparisons; ID is converted with ToString.
            // Unknown or null names, and members not listed here such as DubCount, AdrID,
            // PersCount, Person and CobraID, return null. Import treats a null result as empty and
            // skips that mapping.
            if      (FieldName == "ID") return ID.ToString();
            else if (FieldName == "CompanyNameFull") return CompanyNameFull;
            else if (FieldName == "CompanyName1") return CompanyName1;
            else if (FieldName == "CompanyName2") return CompanyName2;
            else if (FieldName == "CompanyName3") return CompanyName3;
            else if (FieldName == "CompanyName4") return CompanyName4;
            else if (FieldName == "ZipCode") return ZipCode;
            else if (FieldName == "City") return City;
            else if (FieldName == "Street") return Street;
            else if (FieldName == "HouseNo") return HouseNo;
            else if (FieldName == "Latitude") return Latitude;
            else if (FieldName == "Longitude") return Longitude;
            else if (FieldName == "MunicipalityKey") return MunicipalityKey;
            else if (FieldName == "FederalStateName") return FederalStateName;
            else if (FieldName == "DistrictName") return DistrictName;
            else if (FieldName == "MunicipalityName") return MunicipalityName;
            else if (FieldName == "LandlineNo") return LandlineNo;
            else if (FieldName == "MobilePhoneNo") return MobilePhoneNo;
            else if (FieldName == "FaxNo") return FaxNo;
            else if (FieldName == "Email") return Email;
            else if (FieldName == "Url") return Url;
            else if (FieldName == "BrancheCode") return BrancheCode;
            else if (FieldName == "BrancheText") return BrancheText;
            else if (FieldName == "FoundationDate") return FoundationDate;
            else if (FieldName == "LegalForm") return LegalForm;
            else if (FieldName == "SalesTaxID") return SalesTaxID;
            else if (FieldName == "EmployeesClass") return EmployeesClass;
            else if (FieldName == "SalesClass") return SalesClass;
            else if (FieldName == "PersGender") return PersGender;
            else if (FieldName == "PersTitle") return PersTitle;
            else if (FieldName == "PersFirstname") return PersFirstname;
            else if (FieldName == "PersLastname") return PersLastname;
            else if (FieldName == "PersPositions") return PersPositions;
            else return null;
        }

        /// <summary>
        /// Prüfung auf in Cobra existierendes Unternehmen (laut Mapping der Duplikatfelder).
        /// </summary>
        /// <param name="dubCheck"></param>
        public void FillDubCount(FormOSDataImport.OSSettings osSettings, int DubCheck)
        {
            // The unit of work is used only to run the address query in modes 0 and 3.
            var uow = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork;
            // Filter holds the parameter values in the same order as the '?' placeholders in
            // ConFilter.
            var Filter = new List<string>();
            var ConFilter = "";
            var HouseNoCache = "";
            string PropVal;

            // Mode 0 turns the DUPIDENT auto-value into one wildcard pattern for DUPIDENT LIKE ?.
            // Its parts are split by '/' and each part is "FIELD,length". For example,
            // "NAME1,5/ZIP,3" with name "Müller GmbH" and zip "12345" gives "%Mülle%123".
            if (DubCheck == 0)
            {
                var dbSchema = CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IDatabaseSchema>();
                var fieldInfo = dbSchema.GetFieldByLogicalName("ADDRESSES", "DUPIDENT");
                // The auto-value of the DUPIDENT field in ADDRESSES defines which fields, and how
                // many characters of each, make up the pattern.
                var elements = fieldInfo.AutoValue.Split('/');

                ConFilter = "DUPIDENT LIKE ?";
                for (int i = 0; i < elements.Length; i++)
                {
                    var subelements = elements[i].Split(',');
                    // Person-name parts add only '%' and no value, so any name matches at that
                    // position.
                    if (subelements[0] == "FIRSTNAME0" || subelements[0] == "LASTNAME0")
                    {
                        // Every part is appended to Filter[0], which yields exactly one parameter
                        // for the single placeholder.
                        if (Filter.Count == 0) Filter.Add("%");
                        else Filter[0] += "%";
                    } 
                    else
                    {
                        // The search takes the first mapping whose target field equals the part's
                        // field name. A part with no such mapping adds nothing to the pattern.
                        foreach(FormOSDataImport.OSImpMappingData map in osSettings.Mapping)
                        {
                            if (map.F_cobraLog is not null)
                            {
                                if (subelements[0] == map.F_cobraLog)
                                {
                                    // F_OSLog must name a property of this class. Its value is
                                    // read by reflection, and null becomes "".
                                    var p = typeof(OSCompSimpleData).GetProperty(map.F_OSLog);
                                    PropVal = (p.GetValue(this) == null) ? "" : p.GetValue(this).ToString();
                                    // The value is cut to the part's length: with length 3,
                                    // "Berlin" becomes "Ber". Shorter values are kept whole.
                                    if (PropVal.Length > Convert.ToInt32(subelements[1]))
                                    {
                                        PropVal = PropVal.Substring(0, Convert.ToInt32(subelements[1]));
                                    }
                                    if (Filter.Count == 0) Filter.Add("%" + PropVal);
                                    else Filter[0] += "%" + PropVal;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else if (DubCheck == 3)
            {
                // Mode 3 adds one condition for each mapping flagged F_cobraDub whose source value
                // is not empty.
                foreach (FormOSDataImport.OSImpMappingData map in osSettings.Mapping)
                {
                    if (map.F_OSLog is not null)
                    {
                        if (map.F_cobraDub == true)
                        {
                            var p = typeof(OSCompSimpleData).GetProperty(map.F_OSLog);
                            PropVal = (p.GetValue(this) == null) ? "" : p.GetValue(this).ToString();
                            
                            if (PropVal != "")
                            {
                                // Remembers which target field the street was mapped to, so that a
                                // house number mapped to the same field can be recognised.
                                if (map.F_OSLog == "Street") HouseNoCache = map.F_cobraLog;
                            
                                // A house number mapped to the street's field extends the last
                                // collected parameter instead of adding a condition. For example,
                                // street "Hauptstr." gives "Hauptstr.%", and house number "5" then
                                // turns it into "Hauptstr.%5%".
                                if (map.F_OSLog == "HouseNo" && HouseNoCache == map.F_cobraLog)
                                {
                                    Filter[Filter.Count-1] += PropVal + "%";
                                } else {
                                    // ID values must match exactly, while every other value is
                                    // matched as a prefix.
                                    if (map.F_OSLog == "ID")
                                    {
                                        Filter.Add(PropVal);
                                        // Conditions are joined with "AND ". For example, a name
                                        // mapping and an ID mapping give "NAME1 LIKE ? AND OSID =
                                        // ? " with Filter ["Müller%", "42"].
                                        if (ConFilter != "") ConFilter += "AND ";
                                        ConFilter += map.F_cobraLog + " = ? ";
                                    } else {
                                        Filter.Add(PropVal + "%");
                                        if (ConFilter != "") ConFilter += "AND ";
                                        ConFilter += map.F_cobraLog + " LIKE ? ";
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (DubCheck == 2)
            {
                // Mode 2 hands the plugin a dictionary from target field to value instead of
                // building a query itself.
                var dupInput = new Dictionary<string, object>();
                foreach (KeyValuePair<string, List<Cobra.Common.Duplicates.Classes.DuplicatesFieldDefinition>> table in dupConfig)
                {
                    var tableId = table.Key;
                    // Only ADDRESSES definitions are used. Each definition is matched against
                    // every mapping that has the same target field, and empty values are left out.
                    if (tableId == "ADDRESSES")
                    {
                        var fieldDefs = table.Value;
                        foreach (Cobra.Common.Duplicates.Classes.DuplicatesFieldDefinition definition in fieldDefs)
                        {
                            foreach (FormOSDataImport.OSImpMappingData map in osSettings.Mapping)
                            {
                                if (definition.TableLogicalName == "ADDRESSES" && definition.FieldLogicalName == map.F_cobraLog)
                                {
                                    var p = typeof(OSCompSimpleData).GetProperty(map.F_OSLog);
                                    PropVal = (p.GetValue(this) == null) ? "" : p.GetValue(this).ToString();
                                    if (PropVal != "")
                                    {
                                        dupInput.Add(map.F_cobraLog, PropVal);
                                    }
                                }
                            }
                        }
                    }
                }
                // The call passes 2 together with the collected input, and Result blocks until the
                // lookup finishes. The first returned ID is parsed into AdrID.
                var dupIDs = dupPlugin.GetDuplicatesAsync(2, dupInput);
                if (dupIDs.Result.Count > 0)
                {
                    AdrID = int.Parse(dupIDs.Result[0].ToString());
                    DubCount = "Dublette";
                } else
                {
                    AdrID = 0;
                    DubCount = "keine Dublette";
                }
            }
            else if ((DubCheck == 0 || DubCheck == 3) && ConFilter != "")
            {
                // Modes 0 and 3 run the criteria they built against the address table.
                var criteria = DevExpress.Data.Filtering.CriteriaOperator.Parse(ConFilter, Filter.ToArray());
                // The collection loads the Address records that match the built criteria, and the
                // first match supplies AdrID.
                var duplicates = new DevExpress.Xpo.XPCollection<Cobra.Common.Database.Data.Address>(uow, criteria);
                if (duplicates.Count > 0)
                {
                    AdrID = duplicates[0].ID;
                    DubCount = "Dublette";
                } else
                {
                    AdrID = 0;
                    DubCount = "keine Dublette";
                }
            }
            else
            {
                // Any other DubCheck value, or mode 0 or 3 without a built condition, counts as no
                // duplicate.
                AdrID = 0;
                DubCount = "keine Dublette";
            }
        }

        /// <summary>
        /// Prüfung auf Vorhandensein in der globalen PDB-Sperrdatei (laut Mapping der Felder der PDB-Sperrdatei).
        /// </summary>
        /// <returns></returns>
        public bool IsAddressBlackListed(FormOSDataImport.OSSettings osSettings)
        {
            var uow = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork;
            var Filter = new List<string>();
            var ConFilter = "";
            var HouseNoCache = "";
            string PropVal;
            bool BlackListed = false;

            // Both flags must be set. Otherwise the method returns false and leaves AdrID
            // unchanged.
            if (CobraMain.CobraStatusInfo.PbdActive && CobraMain.CobraStatusInfo.PbdBlacklistActive)
            {
                var pbdController = CobraMain.Container.ResolveType<Cobra.Common.PersonalData.Interfaces.IPersonalDataController>();
                // The blacklist fields are target field names. For each one, the matching mappings
                // with a non-empty source value supply its value.
                var pbdFields = pbdController.BlacklistController.BlackListFields;

                var pbdValue = new Dictionary<string, object>();
                foreach (String field in pbdFields)
                {
                    foreach (FormOSDataImport.OSImpMappingData map in osSettings.Mapping)
                    {
                        if (map.F_OSLog is not null)
                        {
                            if (field == map.F_cobraLog)
                            {
                                var p = typeof(OSCompSimpleData).GetProperty(map.F_OSLog);
                                PropVal = (p.GetValue(this) == null) ? "" : p.GetValue(this).ToString();

                                if (PropVal != "")
                                 {
                                    // The street branch stores the value and its target field
                                    // without breaking the loop, so a later house-number mapping
                                    // to the same field in this pass can append to it. For
                                    // example, "Hauptstr." and "5" become "Hauptstr. 5".
                                    if (map.F_OSLog == "Street")
                                    {
                                        HouseNoCache = map.F_cobraLog;
                                        ConFilter = PropVal;
                                    } else {
                                        if (map.F_OSLog == "HouseNo" && HouseNoCache == map.F_cobraLog)
                                        {
                                            ConFilter = ConFilter + " " + PropVal;
                                            break;
                                        } else {
                                            pbdValue.Add(field, PropVal);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The combined street value is added once, after all fields, under the street's
                // target field.
                if (ConFilter != "") pbdValue.Add(HouseNoCache, ConFilter);
                BlackListed = pbdController.BlacklistController.IsBlacklisted(pbdValue);
            }

            // Setting -1 makes Import skip this record, because Import only creates records while
            // AdrID is 0.
            if (BlackListed) AdrID = -1;
            return BlackListed;
        }

        /// <summary>
        /// Überführung aus OSSimpleData-Model in Cobra Core Address. Unternehmen-Import 1:1 mit Feldmappings
        /// </summary>
        /// <param name="uow"></param>
        /// <param name="Source"></param>
        public void Import(FormOSDataImport.OSSettings osSettings, string Source, string Keyword)
        {
            // Company and person records are created in the shared default unit of work and saved
            // with its CommitChanges.
            var uow = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork;
            string HouseNoCache = "";

            // Unternehmen
            if (AdrID == 0)
            {
                // Each new company gets a fresh GUID when it is created.
                var newCompany = new Cobra.Common.Database.Data.Address(uow) { AddressGuid = Guid.NewGuid() };
                newCompany.Reload();

                CobraID = new List<int>();

                // The source text is written only when a source field is configured; the same step
                // is repeated for each person.
                if (!string.IsNullOrEmpty(osSettings.SourceLogical)) newCompany.SetMemberValue(osSettings.SourceLogical, Source);
                
                foreach(FormOSDataImport.OSImpMappingData map in osSettings.Mapping)
                {
                    // The "Straße" mapping writes the street and remembers its field. A "Haus-Nr."
                    // mapping to that same field then overwrites it with "street housenumber", and
                    // otherwise writes the number alone. This only combines the two if the street
                    // mapping comes earlier in Mapping.
                    if (map.F_OS == "Straße")
                    {
                        HouseNoCache = map.F_cobraLog;
                        newCompany.SetMemberValue(map.F_cobraLog, Street);
                    }
                    else if (map.F_OS == "Haus-Nr.")
                    {
                        if (map.F_cobraLog == HouseNoCache) newCompany.SetMemberValue(map.F_cobraLog, Street + " " + HouseNo);
                        else newCompany.SetMemberValue(map.F_cobraLog, HouseNo);
                    }
                    else if (!string.IsNullOrEmpty(GetFieldByName(map.F_OSLog)) && map.F_OS != "Anrede" && map.F_OS != "Titel" && map.F_OS != "Vorname" && map.F_OS != "Nachname" && map.F_OS != "Position")
                    {
                        // Person mappings are excluded from the company. When F_cobraLogLen is
                        // positive, the value is cut to that length, so a limit of 30 keeps the
                        // first 30 characters of a 45-character name. FoundationDate goes through
                        // DateTime.Parse only when no limit is set, and other values are written
                        // as they are.
                        if (map.F_cobraLogLen > 0)
                            newCompany.SetMemberValue(map.F_cobraLog, (GetFieldByName(map.F_OSLog).Length > map.F_cobraLogLen) ? GetFieldByName(map.F_OSLog).Substring(0, map.F_cobraLogLen) : GetFieldByName(map.F_OSLog));
                        else if(map.F_OSLog == "FoundationDate")
                            newCompany.SetMemberValue(map.F_cobraLog, DateTime.Parse(GetFieldByName(map.F_OSLog)));
                        else 
                            newCompany.SetMemberValue(map.F_cobraLog, GetFieldByName(map.F_OSLog));
                    }
                }

                

                try
                {
                    // The commit assigns the company's ID. Keyword binding needs that ID, so
                    // keywords are added only after the commit.
                    uow.CommitChanges();
                    CobraID.Add(newCompany.ID);
                    if (!string.IsNullOrEmpty(Keyword))
                    {
                        var keywordManager = CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IKeywordManager>();
                        // Bind selects the address, and AddKeyword then attaches the keyword to
                        // it, so the order of these two calls matters.
                        keywordManager.Bind(newCompany.ID);
                        keywordManager.AddKeyword(Keyword, Cobra.Common.Database.BusinessObjects.Data.AddressScope.Address);
                    }
                }
                catch (Exception)
                {
                    // A failed keyword step is swallowed. A failed commit ends this record's
                    // import, so no person is linked to an unsaved company.
                    if (CobraID.Count == 0) return;
                }

                // Person/en
                if (PersCount > 0 && osSettings.withPersons)
                {
                    // The company's MAINID is set to its own ID. Because the unit of work is
                    // shared, this change is saved by the first person commit.
                    newCompany.SetMemberValue("MAINID", newCompany.ID);

                    for (int i = 0; i < PersCount; i++)
                    {
                        if (Person[i].Position is not null)
                        {
                            PersPositions = Person[i].Position;
                        }

                        var newPerson = new Cobra.Common.Database.Data.Address(uow);

                        // Each person is linked to the company through MAINID, gets MAINSUBMARK
                        // "N" and receives its own GUID.
                        newPerson.SetMemberValue("MAINID", newCompany.ID);
                        newPerson.SetMemberValue("MAINSUBMARK", "N");
                        newPerson.AddressGuid = Guid.NewGuid();
                        if (!string.IsNullOrEmpty(osSettings.SourceLogical)) newPerson.SetMemberValue(osSettings.SourceLogical, Source);

                        // The same mapping is applied as for the company, so persons also receive
                        // the company's address and other non-person fields. The person-specific
                        // mappings take their values from Person[i].
                        foreach (FormOSDataImport.OSImpMappingData map in osSettings.Mapping)
                        {
                            if (map.F_OS == "Straße")
                            {
                                HouseNoCache = map.F_cobraLog;
                                newPerson.SetMemberValue(map.F_cobraLog, Street);
                            }
                            else if (map.F_OS == "Haus-Nr.")
                            {
                                if (map.F_cobraLog == HouseNoCache) newPerson.SetMemberValue(map.F_cobraLog, Street + " " + HouseNo);
                                else newPerson.SetMemberValue(map.F_cobraLog, HouseNo);
                            }
                            else if (map.F_OS == "Anrede")
                            {
                                newPerson.SetMemberValue(map.F_cobraLog, Person[i].Gender);
                            }
                            else if (map.F_OS == "Titel") newPerson.SetMemberValue(map.F_cobraLog, Person[i].Title);
                            else if (map.F_OS == "Vorname") newPerson.SetMemberValue(map.F_cobraLog, Person[i].Firstname);
                            else if (map.F_OS == "Nachname") newPerson.SetMemberValue(map.F_cobraLog, Person[i].Lastname);
                            else if (map.F_OS == "Position") newPerson.SetMemberValue(map.F_cobraLog, PersPositions);
                            else if (!string.IsNullOrEmpty(GetFieldByName(map.F_OSLog)))
                            {
                                if (map.F_cobraLogLen > 0)
                                    newPerson.SetMemberValue(map.F_cobraLog, (GetFieldByName(map.F_OSLog).Length > map.F_cobraLogLen) ? GetFieldByName(map.F_OSLog).Substring(0, map.F_cobraLogLen) : GetFieldByName(map.F_OSLog));
                                else if (map.F_OSLog == "FoundationDate")
                                    newPerson.SetMemberValue(map.F_cobraLog, DateTime.Parse(GetFieldByName(map.F_OSLog)));
                                else 
                                    newPerson.SetMemberValue(map.F_cobraLog, GetFieldByName(map.F_OSLog));
                            }
                        }

                        // Each person is committed separately to get the ID needed for CobraID and
                        // for keyword binding. Unlike the company commit, this one is not wrapped
                        // in a try, so an exception here ends the import and propagates to the
                        // caller.
                        uow.CommitChanges();
                        CobraID.Add(newPerson.ID);
                        if (!string.IsNullOrEmpty(Keyword))
                        {
                            var keywordManager = CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IKeywordManager>();
                            keywordManager.Bind(newPerson.ID);
                            keywordManager.AddKeyword(Keyword, Cobra.Common.Database.BusinessObjects.Data.AddressScope.Address);
                        }

                        // A second commit follows the keyword step for each person.
                        uow.CommitChanges();
                    }
                }
            }
            else if (AdrID != 0)
            {
                // A positive AdrID, meaning a matched duplicate, or -1, meaning blacklisted, leads
                // to no import, and CobraID is left unchanged.
                return;
            }
        }
        #endregion

    }
    #endregion
}
