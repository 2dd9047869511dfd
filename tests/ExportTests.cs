using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.Database.Interfaces.Data;
using Cobra.Common.Settings.Interfaces;
using evbeTia;
using Newtonsoft.Json;
using OSUtilityLibraries;
using Xunit;

namespace Tests
{
    public class ExportTests
    {
        /// <summary>
        /// The tests choose which addresses go out by changing this query's AddressIds. Originally
        /// it holds three: Nordlicht, Bäckerei Sonnenschein and Kranich.
        /// </summary>
        private static AddressQuery Query => (AddressQuery)CobraMain.Container.ResolveType<IQueryInfo>();

        /// <summary>
        /// Every export test starts from a host with the company key registered and the access
        /// personalised.
        /// </summary>
        private static Host Start()
        {
            var host = new Host();
            host.Register();
            host.Personalise();
            return host;
        }

        /// <summary>Answers FormOSDataExport: list (0 own, 1 blacklist), name, the host field per slot.</summary>
        private static Form Send(Host host, Task done, int list, string name, params string[] fields)
        {
            // The export dialog is modal, so the command's task stays open until the message box
            // after it is answered.
            Form dialog = host.Dialog();
            host.OnUi(() =>
            {
                // Combo box 0 picks the list, and combo box 1 + i takes the host field for slot i.
                var boxes = Host.All<ComboBox>(dialog).ToList();
                boxes[0].SelectedIndex = list;
                for (int i = 0; i < fields.Length; i++) boxes[1 + i].Text = fields[i];
            });
            host.Fill(dialog, name);
            host.Click(dialog, "OK");
            // The export dialog is excluded, because it can still be listed as open while its
            // result message is showing.
            Form message = host.Dialog(dialog);
            host.Answer(message, DialogResult.OK);
            Host.Finish(done);
            return message;
        }

        /// <summary>
        /// Each uploaded item becomes six fields joined by "|", with missing ones empty. Whole rows
        /// can then be compared, as in "100002|Nordlicht Software GmbH|20457|Hamburg|Hafenstraße
        /// 12|".
        /// </summary>
        private static string[] Sent(string name) =>
            Host.Service.Uploads[Host.CompanyKey][name].Select(item => string.Join("|",
                new[] { "optiCompanyId", "companyName", "postalCode", "place", "street", "houseNumber" }.Select(f => (string)item[f]))).ToArray();

        /// <summary>
        /// F_ID is the position in the arguments, and empty entries are dropped. Mapping("",
        /// "NAME1", "PHONE", "", "CITY") keeps slots 1, 2 and 4.
        /// </summary>
        private static FormOSDataExport.OSSettings Mapping(params string[] fields) => new FormOSDataExport.OSSettings
        {
            Mapping = fields.Select((f, i) => new FormOSDataExport.OSExpMappingData { F_ID = i, F_cobraLog = f }).Where(m => m.F_cobraLog != "").ToList()
        };

        [Fact]
        public void OwnListSendsTheQueriedAddressesAndATakenNameIsRefused()
        {
            using var host = Start();
            string name = "Eigen " + Guid.NewGuid();
            // Removing index 1 drops Bäckerei Sonnenschein, leaving two addresses to send.
            Query.AddressIds.RemoveAt(1);

            // Kranich has no OSID, so its first field comes back empty.
            Form message = Send(host, host.Press("OSExport"), 0, name, "OSID", "NAME1", "", "", "", "ZIP", "CITY", "STREET");

            Assert.Contains("erfolgreich", Host.Message(message));
            Assert.Equal(new[]
            {
                "100002|Nordlicht Software GmbH|20457|Hamburg|Hafenstraße 12|",
                "|Kranich Logistik AG|28199|Bremen|Flughafenallee 7|"
            }, Sent(name));

            // The same name is sent again. The upload count staying at 2 shows nothing was
            // appended.
            message = Send(host, host.Press("OSExport"), 0, name, "", "NAME1");
            Assert.Contains("bereits vergeben", Host.Message(message));
            Assert.Equal(2, Sent(name).Length);
        }

        [Fact]
        public void BlacklistSendsTheBlacklistedPersons()
        {
            using var host = Start();
            string name = "Sperr " + Guid.NewGuid();

            // List 1 is the blacklist. Place is unmapped here, so it stays empty.
            Form message = Send(host, host.Press("OSExport"), 1, name, "", "NAME1", "", "", "", "ZIP", "", "STREET");

            Assert.Contains("Sperrliste", Host.Message(message));
            Assert.Equal(new[]
            {
                "|Werbefrei Vertrieb KG|50667||Domplatz 3|",
                "|Ruhe & Frieden GbR|80331||Marienplatz 1|"
            }, Sent(name));
        }

        /// <summary>
        /// Both conditions are needed. Version 18 with an active blacklist and version 19 without
        /// one each offer only the own list.
        /// </summary>
        [Theory]
        [InlineData(18, true)]
        [InlineData(19, false)]
        public void BlacklistIsOfferedOnlyFromVersion19WithAnActiveBlacklist(int version, bool pbd)
        {
            using var host = Start();
            host.AddIn.OSLib.CobraVersion = version;
            CobraMain.CobraStatusInfo.PbdActive = pbd;

            Task done = host.Press("OSExport");
            Form dialog = host.Dialog();
            Assert.Equal(1, host.OnUi(() => Host.All<ComboBox>(dialog).First().Items.Count));
            host.Answer(dialog, DialogResult.Cancel);
            Host.Finish(done);
        }

        [Fact]
        public void NothingToSendShowsAMessage()
        {
            using var host = Start();
            // The query is emptied so that only the blacklist is left to send.
            Query.AddressIds.Clear();

            // An empty query with a filled blacklist still opens the dialog.
            Task done = host.Press("OSExport");
            Form dialog = host.Dialog();
            Assert.IsType<FormOSDataExport>(dialog);
            host.Answer(dialog, DialogResult.Cancel);
            Host.Finish(done);

            // With neither addresses nor an active blacklist, a message box opens instead of the
            // dialog.
            CobraMain.CobraStatusInfo.PbdActive = false;
            done = host.Press("OSExport");
            dialog = host.Dialog();
            Assert.Contains("keine Adressen", Host.Message(dialog));
            host.Answer(dialog, DialogResult.OK);
            Host.Finish(done);
        }

        [Fact]
        public void SetUploadJoinsNamePartsAndATestLicenceSendsThree()
        {
            using var host = Start();
            OptiServerLib lib = host.AddIn.OSLib;
            string name = "Namen " + Guid.NewGuid();

            // Slots 2 and 4 are appended to the name with spaces. Kranich has no phone, so it gets
            // no extra gap: "Kranich Logistik AG Bremen".
            Assert.Equal(0, lib.SetUpload(name, Mapping("", "NAME1", "PHONE", "", "CITY"), "Eigen"));
            Assert.Equal(new[]
            {
                "|Nordlicht Software GmbH 040 123456 Hamburg||||",
                "|Bäckerei Sonnenschein 0341 98765 Leipzig||||",
                "|Kranich Logistik AG Bremen||||"
            }, Sent(name));

            // This doubles the query to six addresses. The test licence still sends only three.
            Query.AddressIds.AddRange(Query.AddressIds.ToList());
            lib.LicType = "Test";
            Assert.Equal(0, lib.SetUpload(name + " Test", Mapping("", "NAME1"), "Eigen"));
            Assert.Equal(3, Sent(name + " Test").Length);
        }

        [Fact]
        public void GetBlockFetchesTheObjectorsOnlyWithAnIdMapping()
        {
            using var host = Start();
            OptiServerLib lib = host.AddIn.OSLib;

            // Without an import mapping onto OSID, GetBlock returns no rows.
            lib.SetCobraOSIDMapping();
            Assert.Equal(0, lib.GetBlock().Rows.Count);

            var settings = new FormOSDataImport.OSSettings
            {
                Mapping = new List<FormOSDataImport.OSImpMappingData>
                {
                    new FormOSDataImport.OSImpMappingData { F_OS = "Name", F_OSLog = "CompanyNameFull", F_cobraLog = "NAME1" },
                    new FormOSDataImport.OSImpMappingData { F_OS = "ID", F_OSLog = "ID", F_cobraLog = "OSID" }
                }
            };
            // The ID → OSID entry in the saved import mapping is what makes CobraOSID "OSID".
            CobraMain.Container.ResolveType<ISettings>().WriteValueApSettings(SettingsScope.Workstation, OSData.cfgKeys.F_IMPMAPPING, JsonConvert.SerializeObject(settings));
            lib.SetCobraOSIDMapping();
            Assert.Equal("OSID", lib.CobraOSID);

            // In the column order of the staging table: osc_osid, osc_change, osc_check, osc_create_date.
            DataTable table = lib.GetBlock();
            Assert.Equal(new[] { "ID", "ChangeType", "Check", "CreateDate" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "100002|2|0", "100004|2|0", "999999|2|0" }, table.Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1] + "|" + r[2]));
        }

        [Fact]
        public void BlockDialogShowsTheCountsAndAnswersAllNewOrCancel()
        {
            // FormOSBlock needs only the UI thread, so this host is neither registered nor
            // personalised.
            using var host = new Host();
            foreach (var answer in new[] { ("alle laden", DialogResult.Yes), ("nur neue laden", DialogResult.No), ("Abbrechen", DialogResult.Cancel) })
            {
                DialogResult result = DialogResult.None;
                // Run is used because ShowDialog blocks until the form is answered.
                Task done = host.Run(() => result = new FormOSBlock { Header = "Werbeverweigerer gefunden", CountAll = 5, CountNew = 2 }.ShowDialog());
                Form dialog = host.Dialog();
                string shown = host.OnUi(() => string.Join("\n", Host.All<Label>(dialog).Select(l => l.Text)));
                Assert.Contains("Werbeverweigerer gefunden", shown);
                Assert.Contains(": 5", shown);
                Assert.Contains(": 2", shown);
                host.Click(dialog, answer.Item1);
                Host.Finish(done);
                Assert.Equal(answer.Item2, result);
            }
        }
    }
}
