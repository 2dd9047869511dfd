// Stand-in for the CRM host's services behind its SDK: settings and folders, the current user,
// the address table with its DUPIDENT formula, the current query, keywords, the duplicates plugin
// and the personal-data blacklist, all from one JSON data file (host-data.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cobra.Common.Database.BusinessObjects.Data;
using Cobra.Common.Database.Data;
using Cobra.Common.Database.Interfaces;
using Cobra.Common.Database.Interfaces.Data;
using Cobra.Common.Duplicates.Classes;
using Cobra.Common.Duplicates.Interfaces;
using Cobra.Common.ParkedQueries.Interfaces;
using Cobra.Common.PersonalData.Interfaces;
using Cobra.Common.Settings.Interfaces;
using Cobra.Common.SystemInfo;
using Cobra.Common.UserManagement;
using Newtonsoft.Json;

namespace Cobra.Common
{
    public class HostData
    {
        public int VersionMajor { get; set; }
        public string User { get; set; }
        public bool PbdActive { get; set; }
        public bool PbdBlacklistActive { get; set; }
        public Dictionary<string, int> Fields { get; set; }
        public string DupidentFormula { get; set; }
        public List<string> DuplicateFields { get; set; }
        public List<string> BlacklistFields { get; set; }
        public List<Dictionary<string, string>> BlacklistedPersons { get; set; }
        public List<Dictionary<string, string>> Addresses { get; set; }
    }

    public static class HostStandIn
    {
        /// <summary>
        /// Reads the data file, creates the system and user folders below folder, registers the
        /// host's services and fills the address table; the current query holds every address.
        /// </summary>
        public static HostData Start(string dataFile, string folder, Form mainForm)
        {
            HostData data = JsonConvert.DeserializeObject<HostData>(File.ReadAllText(dataFile));
            var settings = new HostSettings(data, Path.GetFullPath(folder));
            var table = new AddressTable(data);
            var query = new AddressQuery();
            var blacklist = new Blacklist(data);

            CobraMain.MainForm = mainForm;
            CobraMain.CobraStatusInfo.DatabaseOpen = true;
            CobraMain.CobraStatusInfo.PbdActive = data.PbdActive;
            CobraMain.CobraStatusInfo.PbdBlacklistActive = data.PbdBlacklistActive;
            CobraMain.UnitOfWorkProvider.DefaultUnitOfWork = new CobraUnitOfWork
            {
                SQLConnectionString = Environment.GetEnvironmentVariable("HOST_SQL_CONNECTION") ?? ""
            };
            CobraMain.Container.Register<ISettings>(settings);
            CobraMain.Container.Register<IUserManagement>(settings);
            CobraMain.Container.Register<ICobraSystemInfo>(settings);
            CobraMain.Container.Register<IDatabaseSchema>(table);
            CobraMain.Container.Register<IDuplicatesController>(table);
            CobraMain.Container.Register<IQueryInfo>(query);
            CobraMain.Container.Register<IQueryController>(query);
            CobraMain.Container.Register<IKeywordManager>(new KeywordManager());
            CobraMain.Container.Register<IPersonalDataController>(blacklist);

            var uow = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork;
            foreach (var row in data.Addresses)
            {
                var address = new Address(uow) { AddressGuid = Guid.NewGuid() };
                foreach (var field in row) address.SetMemberValue(field.Key, field.Value);
            }
            uow.CommitChanges();
            query.AddressIds.AddRange(new DevExpress.Xpo.XPCollection<Address>(uow, null).Select(a => a.ID));
            return data;
        }
    }

    public class HostSettings : ISettings, IUserManagement, ICobraSystemInfo
    {
        private readonly string settingsFile;
        private readonly HostData data;

        public HostSettings(HostData data, string folder)
        {
            this.data = data;
            SystemDirectory = Path.Combine(folder, "system") + Path.DirectorySeparatorChar;
            UserDirctory = Path.Combine(folder, "users") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(SystemDirectory);
            Directory.CreateDirectory(UserDirctory + data.User);
            settingsFile = SystemDirectory + "settings.json";
        }

        public string UserDirctory { get; }
        public string SystemDirectory { get; }
        public CobraUser CurrentUser => new CobraUser { Shortname = data.User };
        public int VersionMajor => data.VersionMajor;

        private Dictionary<string, string> Values() => File.Exists(settingsFile)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settingsFile))
            : new Dictionary<string, string>();

        public void ReadValueApSettings(SettingsScope scope, string key, ref string value)
        {
            if (Values().TryGetValue(scope + "/" + key, out string stored)) value = stored;
        }

        public void WriteValueApSettings(SettingsScope scope, string key, string value)
        {
            var values = Values();
            values[scope + "/" + key] = value;
            File.WriteAllText(settingsFile, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }

    /// <summary>Schema and duplicates plugin of the address table ADDRESSES.</summary>
    public class AddressTable : IDatabaseSchema, IDuplicatesController, IDuplicatesPlugin
    {
        private readonly HostData data;

        public AddressTable(HostData data) => this.data = data;

        public DatabaseField GetFieldByLogicalName(string tableName, string fieldName)
        {
            if (tableName != "ADDRESSES" || !data.Fields.ContainsKey(fieldName)) return null;
            return new DatabaseField
            {
                LogicalName = fieldName,
                Size = data.Fields[fieldName],
                AutoValue = fieldName == "DUPIDENT" ? data.DupidentFormula : null
            };
        }

        public IDuplicatesPlugin ActiveDuplicatesPlugin => this;

        public Dictionary<string, List<DuplicatesFieldDefinition>> GetConfiguration()
        {
            return new Dictionary<string, List<DuplicatesFieldDefinition>>
            {
                ["ADDRESSES"] = data.DuplicateFields
                    .Select(f => new DuplicatesFieldDefinition { TableLogicalName = "ADDRESSES", FieldLogicalName = f }).ToList()
            };
        }

        /// <summary>IDs of the addresses whose values equal all given ones (case-insensitive).</summary>
        public Task<List<int>> GetDuplicatesAsync(int maxCount, Dictionary<string, object> values)
        {
            var uow = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork;
            return Task.FromResult(new DevExpress.Xpo.XPCollection<Address>(uow, null)
                .Where(a => values.Count > 0 && values.All(v => Same(a.GetMemberValue(v.Key), v.Value)))
                .Select(a => a.ID).Take(maxCount).ToList());
        }

        internal static bool Same(object a, object b) =>
            string.Equals(Convert.ToString(a)?.Trim(), Convert.ToString(b)?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The current query: the addresses the host shows.</summary>
    public class AddressQuery : IQueryInfo, IQueryManager, IQueryController
    {
        public List<int> AddressIds { get; } = new List<int>();
        public string QueryTableName => "QUERY_ADDRESSES";
        public IQueryManager QueryManager => this;
        public event EventHandler QueryTurnedOn;

        public IEnumerable<int> GetQueriedAddressIds() => AddressIds.ToList();
        public int GetQueryAddressCount() => AddressIds.Count;

        public void ResetCount()
        {
        }

        public void TurnQueryOn(QueryViewFlags flags) => QueryTurnedOn?.Invoke(this, EventArgs.Empty);
    }

    public class KeywordManager : IKeywordManager
    {
        private int boundId;

        public Dictionary<int, List<string>> Keywords { get; } = new Dictionary<int, List<string>>();

        public void Bind(int addressId) => boundId = addressId;

        public void AddKeyword(string keyword, AddressScope scope)
        {
            if (!Keywords.ContainsKey(boundId)) Keywords[boundId] = new List<string>();
            Keywords[boundId].Add(keyword);
        }
    }

    /// <summary>The personal-data blacklist: its fields and blacklisted persons.</summary>
    public class Blacklist : IPersonalDataController, IBlacklistController
    {
        private readonly HostData data;

        public Blacklist(HostData data) => this.data = data;

        public IBlacklistController BlacklistController => this;
        public IEnumerable<string> BlackListFields => data.BlacklistFields;
        public IEnumerable<Dictionary<string, string>> BlacklistedPersons => data.BlacklistedPersons;

        public BlacklistItem GetItem(Dictionary<string, string> person, string field)
        {
            return new BlacklistItem { Value = person.TryGetValue(field ?? "", out string value) ? value : null };
        }

        /// <summary>True when one blacklisted person holds every given value.</summary>
        public bool IsBlacklisted(Dictionary<string, object> values)
        {
            return values.Count > 0 && data.BlacklistedPersons.Any(p =>
                values.All(v => AddressTable.Same(GetItem(p, v.Key).Value, v.Value)));
        }
    }
}
