using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.Database.Data;
using DevExpress.Xpo;
using evbeTia;
using OSUtilityLibraries;
using Xunit;

namespace Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Null criteria gives every saved address of the default unit of work.
        /// </summary>
        private static List<Address> Addresses() =>
            new XPCollection<Address>(CobraMain.UnitOfWorkProvider.DefaultUnitOfWork, null).ToList();

        private static string Value(Address a, string field) => Convert.ToString(a.GetMemberValue(field));

        /// <summary>
        /// Single throws unless exactly one import form is open.
        /// </summary>
        private static FormOSDataImport ImportForm(Host host) =>
            host.OnUi(() => Application.OpenForms.OfType<FormOSDataImport>().Single());

        private static DataGridView Grid(Form form, string name) => Host.All<DataGridView>(form).Single(g => g.Name == name);

        private static string[] Column(Host host, Form form, string grid, string column) =>
            host.OnUi(() => Grid(form, grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray());

        /// <summary>
        /// Run is used because the button opens modal prompts that block the UI thread.
        /// </summary>
        private static Task PressImport(Host host, Form form) =>
            host.Run(() => Host.All<Button>(form).First(b => b.Text == "Importieren").PerformClick());

        /// <summary>Imports with the keyword and returns the report's text.</summary>
        private static string Import(Host host, Form form, string keyword)
        {
            Task done = PressImport(host, form);
            Form prompt = host.Dialog();
            host.Fill(prompt, keyword);
            host.Click(prompt, "OK");
            // The prompt is excluded, because it can still be listed while the report opens.
            Form report = host.Dialog(prompt);
            string text = Host.Message(report);
            host.Answer(report, DialogResult.OK);
            Host.Finish(done);
            return text;
        }

        [Fact]
        public void ImportsAnExportThroughTheForm()
        {
            using var host = new Host();
            host.Register();
            host.Personalise();
            Host.Finish(host.Press("OSImport"));
            FormOSDataImport form = ImportForm(host);
            Assert.Equal(new[] { "Hamburg Handel", "Leipzig Gastro" }, Column(host, form, "dgExports", "Name"));

            // The user maps the fields, chooses the host's duplicates plugin and the source field.
            var mapping = new Dictionary<string, string>
            {
                ["Firmen-ID"] = "OSID", ["Name 1"] = "name1", ["Name 2"] = "NAME2", ["PLZ"] = "ZIP", ["Ort"] = "CITY",
                ["Straße"] = "STREET", ["Haus-Nr."] = "STREET", ["Anrede"] = "SALUTATION", ["Titel"] = "TITLE",
                ["Vorname"] = "FIRSTNAME0", ["Nachname"] = "LASTNAME0", ["Position"] = "POSITION"
            };
            host.OnUi(() =>
            {
                foreach (DataGridViewRow row in Grid(form, "dgMapping").Rows)
                    if (mapping.TryGetValue((string)row.Cells["F_OS"].Value, out string field)) row.Cells["F_cobraLog"].Value = field;
                Host.All<ComboBox>(form).Single(c => c.Name == "cbDubCheck").SelectedIndex = 1;
                Host.All<TextBox>(form).Single(t => t.Name == "tbSource").Text = "SOURCE";
                DataGridView exports = Grid(form, "dgExports");
                // The first export, Hamburg Handel, must be current before Laden loads its
                // records.
                exports.CurrentCell = exports.Rows[0].Cells[0];
            });
            host.Click(form, "Laden");
            Assert.Equal(new[] { "keine Dublette", "Dublette", "gesperrt", "keine Dublette" }, Column(host, form, "dgRecords", "DubCount"));

            // Cancel at the keyword prompt imports nothing.
            Task cancelled = PressImport(host, form);
            host.Answer(host.Dialog(), DialogResult.Cancel);
            Host.Finish(cancelled);
            // Three is the host's starting number of addresses.
            Assert.Equal(3, host.OnUi(() => Addresses().Count));

            // The duplicate and the blocked record are skipped. The two other records bring 2
            // companies and 3 persons, so 3 + 5 = 8 addresses.
            Assert.Equal("2 Firmen und 3 Personen wurden in das CRM importiert.", Import(host, form, "Messe Hamburg"));
            Assert.Equal(new[] { "importiert", "Dublette", "gesperrt", "importiert" }, Column(host, form, "dgRecords", "DubCount"));
            host.OnUi(() =>
            {
                Assert.Equal(8, Addresses().Count);
                List<Address> added = Addresses().Where(a => Value(a, "SOURCE") == "Hamburg Handel").ToList();
                var keywords = ((KeywordManager)CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.IKeywordManager>()).Keywords;
                Assert.All(added, a => Assert.Equal(new[] { "Messe Hamburg" }, keywords[a.ID]));

                // Companies have no MAINSUBMARK and point MAINID at themselves. Persons carry "N"
                // and their company's ID.
                List<Address> companies = added.Where(a => a.GetMemberValue("MAINSUBMARK") == null).ToList();
                Assert.Equal(new[] { "Hanse Kontor|Import Export|Speicherstadt 5|20457|100001", "Elbe Werft Service OHG||Am Kai 8|21129|100004" },
                    companies.Select(c => string.Join("|", new[] { "NAME1", "NAME2", "STREET", "ZIP", "OSID" }.Select(f => Value(c, f)))));
                Assert.All(companies, c => Assert.Equal(c.ID, Convert.ToInt32(c.GetMemberValue("MAINID"))));

                int hanse = companies[0].ID, elbe = companies[1].ID;
                List<Address> persons = added.Except(companies).ToList();
                Assert.Equal(new[] { $"N|{hanse}|Herr|Dr.|Jan|Petersen", $"N|{hanse}|Frau||Anna|Lange", $"N|{elbe}|Frau|Dr.|Maria|Schulz" },
                    persons.Select(p => string.Join("|", new[] { "MAINSUBMARK", "MAINID", "SALUTATION", "TITLE", "FIRSTNAME0", "LASTNAME0" }.Select(f => Value(p, f)))));
                Assert.Equal("Geschäftsführer", Value(persons[0], "POSITION"));
            });

            // Imported records are marked: a second import adds nothing.
            Assert.Equal("0 Firmen und 0 Personen wurden in das CRM importiert.", Import(host, form, ""));
            Assert.Equal(8, host.OnUi(() => Addresses().Count));

            // The mapping stays in the host's settings; opened again for an export, the form uses it.
            host.OnUi(() => form.Close());
            host.AddIn.OSLib.SetCobraOSIDMapping();
            Assert.Equal("OSID", host.AddIn.OSLib.CobraOSID);
            // With sExportID set, the reopened form loads e-1001 directly. Its imported records
            // now count as duplicates, and the third stays blocked.
            host.AddIn.sExportID = "e-1001";
            Host.Finish(host.Press("OSImport"));
            form = ImportForm(host);
            Assert.Equal(new[] { "Dublette", "Dublette", "gesperrt", "Dublette" }, Column(host, form, "dgRecords", "DubCount"));
            Assert.Equal("NAME1", Column(host, form, "dgMapping", "F_cobraLog")[2]);
        }

        private static FormOSDataImport.OSSettings Settings(params (string os, string host, int len, bool dub)[] maps) =>
            new FormOSDataImport.OSSettings
            {
                Mapping = maps.Select(m => new FormOSDataImport.OSImpMappingData { F_OS = m.os, F_OSLog = m.os, F_cobraLog = m.host, F_cobraLogLen = m.len, F_cobraDub = m.dub }).ToList()
            };

        private static OSCompSimpleData Record(string name, string zip, string street, string houseNo) =>
            new OSCompSimpleData { CompanyNameFull = name, CompanyName1 = name, ZipCode = zip, Street = street, HouseNo = houseNo };

        [Theory]
        [InlineData(0, "20459", "12")]
        [InlineData(2, "20459", "12")]
        [InlineData(3, "20457", "14")]
        public void FillDubCountFindsTheHostsAddress(int mode, string otherZip, string otherHouseNo)
        {
            using var host = new Host();
            // Modes 0 and 2 compare name and postal code, mode 3 name and street + house number.
            var settings = Settings(("CompanyName1", "NAME1", 0, true), ("ZipCode", "ZIP", 0, false), ("Street", "STREET", 0, true), ("HouseNo", "STREET", 0, true));
            OSCompSimpleData same = Record("Nordlicht Software GmbH", "20457", "Hafenstraße", "12");
            OSCompSimpleData other = Record("Nordlicht Software GmbH", otherZip, "Hafenstraße", otherHouseNo);

            same.FillDubCount(settings, mode);
            other.FillDubCount(settings, mode);

            int nordlicht = Addresses().Single(a => Value(a, "NAME1") == "Nordlicht Software GmbH").ID;
            // AdrID takes the found address's ID, or 0 when none is found.
            Assert.Equal(("Dublette", nordlicht), (same.DubCount, same.AdrID));
            Assert.Equal(("keine Dublette", 0), (other.DubCount, other.AdrID));
        }

        [Fact]
        public void FillDubCountJoinsTheIdToTheOtherFields()
        {
            using var host = new Host();
            // The name alone matches Nordlicht. A mapped ID must match its OSID too, so ID 100003
            // makes no duplicate.
            var settings = Settings(("CompanyName1", "NAME1", 0, true), ("ID", "OSID", 0, true));
            OSCompSimpleData same = Record("Nordlicht Software GmbH", "20457", "Hafenstraße", "12");
            OSCompSimpleData other = Record("Nordlicht Software GmbH", "20457", "Hafenstraße", "12");
            same.ID = 100002;
            other.ID = 100003;

            same.FillDubCount(settings, 3);
            other.FillDubCount(settings, 3);

            Assert.Equal(("Dublette", "keine Dublette"), (same.DubCount, other.DubCount));
        }

        [Fact]
        public void IsAddressBlackListedComparesStreetWithHouseNumber()
        {
            using var host = new Host();
            var settings = Settings(("CompanyName1", "NAME1", 0, false), ("ZipCode", "ZIP", 0, false), ("Street", "STREET", 0, false), ("HouseNo", "STREET", 0, false));
            OSCompSimpleData blocked = Record("Werbefrei Vertrieb KG", "50667", "Domplatz", "3");
            OSCompSimpleData other = Record("Werbefrei Vertrieb KG", "50667", "Domplatz", "4");

            Assert.True(blocked.IsAddressBlackListed(settings));
            Assert.False(other.IsAddressBlackListed(settings));
            // A blacklisted record gets AdrID -1. An address that is not blacklisted keeps 0.
            Assert.Equal((-1, 0), (blocked.AdrID, other.AdrID));
        }

        [Fact]
        public void ImportCutsToTheLengthLimitAndReadsTheFoundationDate()
        {
            using var host = new Host();
            // A length of 9 cuts "Elbe Werft Service OHG" to "Elbe Werf".
            var settings = Settings(("CompanyNameFull", "NAME1", 9, false), ("FoundationDate", "FOUNDED", 0, false));
            OSCompSimpleData record = Record("Elbe Werft Service OHG", "21129", "Am Kai", "8");
            // The ISO date string is stored as a DateTime.
            record.FoundationDate = "1987-06-30";

            record.Import(settings, "Test", "");

            // The import creates exactly one address.
            Address address = CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.GetObjectByKey<Address>(record.CobraID.Single());
            Assert.Equal("Elbe Werf", address.GetMemberValue("NAME1"));
            Assert.Equal(new DateTime(1987, 6, 30), address.GetMemberValue("FOUNDED"));
        }

        [Fact]
        public void GetDownloadFlattensTheRecords()
        {
            using var host = new Host();
            host.Register();
            host.Personalise();

            IList<OSCompSimpleData> records = host.AddIn.OSLib.GetDownload("e-1001");

            Assert.Equal(new[] { 100001, 100002, 100003, 100004 }, records.Select(r => r.ID));
            OSCompSimpleData hanse = records[0];
            // Four of the five name lines, and the first of the two persons.
            Assert.Equal(new[] { "Hanse Kontor", "Import Export", "GmbH & Co. KG", "Niederlassung Hamburg" },
                new[] { hanse.CompanyName1, hanse.CompanyName2, hanse.CompanyName3, hanse.CompanyName4 });
            Assert.Equal((2, "Herr", "Dr.", "Jan", "Petersen", "Geschäftsführer"),
                (hanse.PersCount, hanse.PersGender, hanse.PersTitle, hanse.PersFirstname, hanse.PersLastname, hanse.PersPositions));
            Assert.Equal(("Speicherstadt", "5", "20457", "46.90"), (hanse.Street, hanse.HouseNo, hanse.ZipCode, hanse.BrancheCode));
            // The third record has no persons, so PersCount is 0 and the person fields are null.
            Assert.Equal((0, (string)null), (records[2].PersCount, records[2].PersLastname));

            // A record without key figures, and an export without records.
            OptiServerLib other = ServiceTests.Lib(Host.Service.ConnectorKey(Host.OtherUserEmail));
            Assert.Equal(("Rhein Dienstleistung GmbH", null, null), other.GetDownload("e-2001").Select(r => (r.CompanyNameFull, r.FoundationDate, r.LegalForm)).Single());
            Assert.Empty(other.GetDownload("e-2002"));
        }

        private class Row
        {
            public string Name { get; set; }
            /// <summary>
            /// Nullable, to show that int? becomes an int column with DBNull for null.
            /// </summary>
            public int? Count { get; set; }
            public DateTime When { get; set; }
        }

        [Fact]
        public void CreateDataTableHasOneTypedColumnPerProperty()
        {
            var when = new DateTime(2024, 5, 2);
            // The second row leaves Name and Count unset, which must give DBNull rather than an
            // empty string or 0.
            var table = FormOSDataImport.CreateDataTable(new List<Row> { new Row { Name = "a", Count = 3, When = when }, new Row { When = when } });

            var columns = table.Columns.Cast<System.Data.DataColumn>();
            Assert.Equal(new[] { "Name", "Count", "When" }, columns.Select(c => c.ColumnName));
            Assert.Equal(new[] { typeof(string), typeof(int), typeof(DateTime) }, columns.Select(c => c.DataType));
            Assert.Equal(new object[] { "a", 3, when }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, when }, table.Rows[1].ItemArray);
        }
    }
}
