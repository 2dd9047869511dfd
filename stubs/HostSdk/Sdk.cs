// Stand-in for the CRM host's SDK (namespaces Cobra.Common.*): the declarations the add-in, its
// forms and the example call. HostStandIn.cs holds the plain implementations behind them.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cobra.Common.Commands.Classes;
using Cobra.Common.Commands.Extern.Interfaces;
using Cobra.Common.Database.BusinessObjects.Data;
using Cobra.Common.Database.Interfaces.Data;
using Cobra.Common.Duplicates.Classes;
using Cobra.Common.GridControls.Classes;
using Cobra.Common.Settings.Interfaces;
using DevExpress.Xpo;

namespace Cobra.Common
{
    public static class CobraMain
    {
        public static DependencyContainer Container { get; } = new DependencyContainer();
        public static Form MainForm { get; set; }
        public static CobraStatusInfo CobraStatusInfo { get; } = new CobraStatusInfo();
        public static UnitOfWorkProvider UnitOfWorkProvider { get; } = new UnitOfWorkProvider();
    }

    public class DependencyContainer
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Register<T>(T service) => services[typeof(T)] = service;

        public T ResolveType<T>()
        {
            if (services.TryGetValue(typeof(T), out object service)) return (T)service;
            throw new InvalidOperationException("No service registered for " + typeof(T).FullName);
        }
    }

    public class CobraStatusInfo
    {
        public bool DatabaseOpen { get; set; }
        public bool PbdActive { get; set; }
        public bool PbdBlacklistActive { get; set; }
    }

    public class UnitOfWorkProvider
    {
        public CobraUnitOfWork DefaultUnitOfWork { get; set; }
    }

    public class CobraUnitOfWork : UnitOfWork
    {
        public string SQLConnectionString { get; set; }
    }
}

namespace Cobra.Common.Commands.Classes
{
    [Flags]
    public enum CommandStates
    {
        None = 0,
        CobraLoaded = 1,
        Locked = 2
    }

    public class CobraCommand
    {
        public bool Enabled { get; set; }

        public class CobraChangedEvent : EventArgs
        {
            public CommandStates NewState { get; set; }
        }
    }
}

namespace Cobra.Common.Commands.Extern.Interfaces
{
    public enum RibbonCommandStyle
    {
        Large
    }

    public interface IExternalCommand
    {
        string CommandName { get; }
        string Caption { get; }
        string Tooltip { get; }
        bool Visible { get; }
        bool Enabled { get; }
        void Execute();
        void StateChanged(CommandStates states, TaskScheduler context);
    }

    public interface IExternalModule
    {
        string Name { get; }
        List<Cobra.Common.Commands.Extern.Classes.RibbonTab> Tabs { get; }
    }
}

namespace Cobra.Common.Commands.Extern.Classes
{
    public class RibbonTab
    {
        public RibbonTab(string caption) => Caption = caption;
        public string Caption { get; }
        public List<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    public class RibbonGroup
    {
        public RibbonGroup(string caption) => Caption = caption;
        public string Caption { get; }
        public List<IExternalCommand> Commands { get; } = new List<IExternalCommand>();
    }
}

namespace Cobra.Common.Commands.Interfaces
{
    public interface IRibbonContextController
    {
        object Current { get; }
    }
}

namespace Cobra.Common.GridControls.Classes
{
    public class DataSourceInfo
    {
    }
}

namespace Cobra.Common.GridControls.Interfaces
{
    public interface IGridController
    {
        DataSourceInfo GetDefaultDataSourceInfo(string tableName);
    }
}

namespace Cobra.Common.SystemInfo
{
    public interface ICobraSystemInfo
    {
        int VersionMajor { get; }
    }
}

namespace Cobra.Common.Settings.Interfaces
{
    public enum SettingsScope
    {
        Workstation
    }

    public interface ISettings
    {
        string UserDirctory { get; }
        string SystemDirectory { get; }
        void ReadValueApSettings(SettingsScope scope, string key, ref string value);
        void WriteValueApSettings(SettingsScope scope, string key, string value);
    }
}

namespace Cobra.Common.UserManagement
{
    public class CobraUser
    {
        public string Shortname { get; set; }
    }

    public interface IUserManagement
    {
        CobraUser CurrentUser { get; }
    }
}

namespace Cobra.Common.Database.Data
{
    /// <summary>A row of the host's address table; on saving, DUPIDENT follows its formula.</summary>
    public class Address : XPBaseObject
    {
        public Address(Session session) : base(session)
        {
        }

        public int ID => Convert.ToInt32(GetMemberValue("ID"));

        public Guid AddressGuid
        {
            get => (Guid)(GetMemberValue("ADDRESSGUID") ?? Guid.Empty);
            set => SetMemberValue("ADDRESSGUID", value);
        }

        protected override void OnSaving()
        {
            var schema = CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IDatabaseSchema>();
            string dupident = "";
            // The formula lists "FIELD,length" parts split by '/'.
            foreach (string part in schema.GetFieldByLogicalName("ADDRESSES", "DUPIDENT").AutoValue.Split('/'))
            {
                string[] field = part.Split(',');
                string value = Convert.ToString(GetMemberValue(field[0])) ?? "";
                dupident += value.Length > int.Parse(field[1]) ? value.Substring(0, int.Parse(field[1])) : value;
            }
            SetMemberValue("DUPIDENT", dupident);
        }
    }
}

namespace Cobra.Common.Database.BusinessObjects.Data
{
    public enum AddressScope
    {
        Address
    }
}

namespace Cobra.Common.Database.Interfaces
{
    public enum QueryViewFlags
    {
        Default
    }

    public class DatabaseField
    {
        public string LogicalName { get; set; }
        public int Size { get; set; }
        public string AutoValue { get; set; }
    }

    public interface IDatabaseSchema
    {
        DatabaseField GetFieldByLogicalName(string tableName, string fieldName);
    }

    public interface IKeywordManager
    {
        void Bind(int addressId);
        void AddKeyword(string keyword, AddressScope scope);
    }
}

namespace Cobra.Common.Database.Interfaces.Data
{
    public interface IQueryManager
    {
        void ResetCount();
        void TurnQueryOn(Cobra.Common.Database.Interfaces.QueryViewFlags flags);
    }

    public interface IQueryInfo
    {
        string QueryTableName { get; }
        IQueryManager QueryManager { get; }
        IEnumerable<int> GetQueriedAddressIds();
    }
}

namespace Cobra.Common.ParkedQueries.Interfaces
{
    public interface IQueryController
    {
        int GetQueryAddressCount();
    }
}

namespace Cobra.Common.PersonalData.Interfaces
{
    public class BlacklistItem
    {
        public string Value { get; set; }
    }

    public interface IBlacklistController
    {
        IEnumerable<string> BlackListFields { get; }
        IEnumerable<Dictionary<string, string>> BlacklistedPersons { get; }
        BlacklistItem GetItem(Dictionary<string, string> person, string field);
        bool IsBlacklisted(Dictionary<string, object> values);
    }

    public interface IPersonalDataController
    {
        IBlacklistController BlacklistController { get; }
    }
}

namespace Cobra.Common.Duplicates.Classes
{
    public class DuplicatesFieldDefinition
    {
        public string TableLogicalName { get; set; }
        public string FieldLogicalName { get; set; }
    }
}

namespace Cobra.Common.Duplicates.Interfaces
{
    public interface IDuplicatesPlugin
    {
        Dictionary<string, List<DuplicatesFieldDefinition>> GetConfiguration();
        Task<List<int>> GetDuplicatesAsync(int maxCount, Dictionary<string, object> values);
    }

    public interface IDuplicatesController
    {
        IDuplicatesPlugin ActiveDuplicatesPlugin { get; }
    }
}
