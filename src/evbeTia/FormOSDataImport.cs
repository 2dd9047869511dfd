using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.Settings.Interfaces;
using Newtonsoft.Json;
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// Lists the service's exports, loads one (blacklist and duplicate check per record) and
    /// imports its records into the host's address table through the field mapping. The mapping
    /// and the options are kept in the host's settings as the JSON of OSSettings.
    /// </summary>
    public class FormOSDataImport : Form
    {
        public OptiServerLib OSLib { get; set; }
        public string ExportID { get; set; }

        public class OSSettings
        {
            public List<OSImpMappingData> Mapping { get; set; }
            public string SourceLogical { get; set; }
            public bool withPersons { get; set; }
        }

        public class OSImpMappingData
        {
            public string F_OS { get; set; }
            /// <summary>
            /// The property name from the row's Tag; ReadSettings matches saved rows by it, so
            /// renaming a label keeps a saved mapping, while renaming a property loses it.
            /// </summary>
            public string F_OSLog { get; set; }
            public string F_cobraLog { get; set; }
            /// <summary>
            /// Zero means no maximum length; the grid shows it as an empty cell.
            /// </summary>
            public int F_cobraLogLen { get; set; }
            public bool F_cobraDub { get; set; }
        }

        // The fields GetFieldByName knows: property name and German label. Import compares the
        // labels of street, house number and the person fields, and relies on the street coming
        // before the house number; the ID row comes first.
        private static readonly string[,] fields =
        {
            { "ID", "Firmen-ID" }, { "CompanyNameFull", "Firmenname" },
            { "CompanyName1", "Name 1" }, { "CompanyName2", "Name 2" }, { "CompanyName3", "Name 3" }, { "CompanyName4", "Name 4" },
            { "ZipCode", "PLZ" }, { "City", "Ort" }, { "Street", "Straße" }, { "HouseNo", "Haus-Nr." },
            { "Latitude", "Breitengrad" }, { "Longitude", "Längengrad" }, { "MunicipalityKey", "Gemeindeschlüssel" },
            { "FederalStateName", "Bundesland" }, { "DistrictName", "Kreis" }, { "MunicipalityName", "Gemeinde" },
            { "LandlineNo", "Telefon" }, { "MobilePhoneNo", "Mobiltelefon" }, { "FaxNo", "Fax" }, { "Email", "E-Mail" },
            { "Url", "Internet" }, { "BrancheCode", "Branchencode" }, { "BrancheText", "Branche" },
            { "FoundationDate", "Gründungsdatum" }, { "LegalForm", "Rechtsform" }, { "SalesTaxID", "USt-IdNr." },
            { "EmployeesClass", "Mitarbeiterklasse" }, { "SalesClass", "Umsatzklasse" },
            { "PersGender", "Anrede" }, { "PersTitle", "Titel" }, { "PersFirstname", "Vorname" },
            { "PersLastname", "Nachname" }, { "PersPositions", "Position" }
        };

        // FillDubCount's modes in the order of the choice: DUPIDENT, the host's duplicates
        // plugin, the mapped duplicate fields, none.
        private static readonly int[] dubModes = { 0, 2, 3, 1 };

        private readonly DataGridView dgExports = new DataGridView { Name = "dgExports", Dock = DockStyle.Top, Height = 170 };
        private readonly DataGridView dgRecords = new DataGridView { Name = "dgRecords", Dock = DockStyle.Fill };
        private readonly DataGridView dgMapping = new DataGridView { Name = "dgMapping", Dock = DockStyle.Fill };
        private readonly ComboBox cbDubCheck = new ComboBox { Name = "cbDubCheck", DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        private readonly CheckBox chkPersons = new CheckBox { Name = "chkPersons", Text = "mit Personen", AutoSize = true, Checked = true };
        private readonly TextBox tbSource = new TextBox { Name = "tbSource", Width = 120 };

        /// <summary>
        /// Empty until an export is loaded, so Import before that imports nothing.
        /// </summary>
        private IList<OSCompSimpleData> records = new List<OSCompSimpleData>();
        private string exportName = "";

        public FormOSDataImport()
        {
            Text = "Firmendaten importieren";
            StartPosition = FormStartPosition.Manual;

            foreach (DataGridView dg in new[] { dgExports, dgRecords, dgMapping })
            {
                dg.AllowUserToAddRows = false;
                dg.AllowUserToDeleteRows = false;
                dg.RowHeadersVisible = false;
                dg.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            }
            foreach (DataGridView dg in new[] { dgExports, dgRecords })
            {
                dg.ReadOnly = true;
                dg.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                dg.MultiSelect = false;
            }
            dgExports.Columns.Add("Name", "Export");
            dgExports.Columns.Add("Status", "Status");
            dgExports.Columns.Add("Count", "Anzahl");
            dgExports.Columns.Add("Date", "Datum");
            dgExports.Columns.Add("User", "Benutzer");
            dgExports.Columns.Add("Price", "Preis netto");
            // Row index -1 is the header; a double-click there loads nothing.
            dgExports.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) LoadSelected(); };

            dgRecords.Columns.Add("Name", "Firmenname");
            dgRecords.Columns.Add("ZipCode", "PLZ");
            dgRecords.Columns.Add("City", "Ort");
            dgRecords.Columns.Add("Street", "Straße");
            dgRecords.Columns.Add("HouseNo", "Haus-Nr.");
            dgRecords.Columns.Add("Persons", "Personen");
            dgRecords.Columns.Add("DubCount", "Dublette");

            dgMapping.Columns.Add("F_OS", "Feld");
            dgMapping.Columns.Add("F_cobraLog", "CRM-Feld");
            dgMapping.Columns.Add("F_cobraLogLen", "max. Länge");
            dgMapping.Columns.Add(new DataGridViewCheckBoxColumn { Name = "F_cobraDub", HeaderText = "Dublettenfeld" });
            // Only the field label is fixed; host field, length and duplicate flag are edited in
            // the grid.
            dgMapping.Columns["F_OS"].ReadOnly = true;
            for (int i = 0; i < fields.GetLength(0); i++)
                dgMapping.Rows[dgMapping.Rows.Add(fields[i, 1], "", "", false)].Tag = fields[i, 0];

            cbDubCheck.Items.AddRange(new object[] { "DUPIDENT-Feld", "Dublettenprüfung des CRM", "Dublettenfelder der Zuordnung", "keine" });
            // Index 0 maps to mode 0 through dubModes.
            cbDubCheck.SelectedIndex = 0;

            Button btLoad = new Button { Text = "Laden", AutoSize = true };
            Button btImport = new Button { Text = "Importieren", AutoSize = true };
            Button btHelp = new Button { Text = "Hilfe", AutoSize = true };
            Button btClose = new Button { Text = "Schließen", AutoSize = true };
            Button btMapHelp = new Button { Text = "Hilfe zur Zuordnung", AutoSize = true };
            btLoad.Click += (s, e) => LoadSelected();
            btImport.Click += (s, e) => ImportRecords();
            btHelp.Click += (s, e) => Help.ShowHelp(this, OSRibbonExtension.HelpFile, HelpConstants.Import);
            btMapHelp.Click += (s, e) => Help.ShowHelp(this, OSRibbonExtension.HelpFile, HelpConstants.CobraFeld);
            btClose.Click += (s, e) => Close();

            FlowLayoutPanel options = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            options.Controls.AddRange(new Control[]
            {
                new Label { Text = "Dublettenprüfung:", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, cbDubCheck,
                chkPersons,
                new Label { Text = "CRM-Feld für die Quelle:", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, tbSource,
                btMapHelp
            });
            Panel right = new Panel { Dock = DockStyle.Right, Width = 480 };
            right.Controls.Add(dgMapping);
            right.Controls.Add(options);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { btLoad, btImport, btHelp, btClose });

            // Docking runs from the last-added control: buttons take the bottom, exports the top,
            // then the right panel, the splitter just left of it, and the records fill the rest.
            Controls.Add(dgRecords);
            Controls.Add(new Splitter { Dock = DockStyle.Right });
            Controls.Add(right);
            Controls.Add(dgExports);
            Controls.Add(buttons);

            // Settings are kept on every close, by Schließen or by the close box.
            FormClosing += (s, e) => SaveSettings();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Read before any export loads: LoadExport calls SaveSettings, which would otherwise
            // store the still-empty controls.
            ReadSettings();

            // OSLib must be set before the form is shown. A null list counts as no exports.
            IList<OSExports> exports = OSLib.GetExports() ?? new List<OSExports>();
            foreach (OSExports export in exports)
                dgExports.Rows[dgExports.Rows.Add(export.Name, export.Status, export.Exported, export.CreateDate, export.user?.Name, export.price?.NettoPrice)].Tag = export;

            // An export named at opening (e.g. by the export-ready event) is loaded at once.
            if (!string.IsNullOrEmpty(ExportID))
            {
                OSExports export = OSLib.GetExport(ExportID);
                if (export != null)
                    LoadExport(export);
            }
        }

        /// <summary>
        /// Puts the saved settings into the controls; rows without a saved mapping stay empty.
        /// </summary>
        private void ReadSettings()
        {
            string json = "";
            CobraMain.Container.ResolveType<ISettings>().ReadValueApSettings(SettingsScope.Workstation, OSData.cfgKeys.F_IMPMAPPING, ref json);
            OSSettings settings = JsonConvert.DeserializeObject<OSSettings>(json);
            // Without saved settings the controls keep their defaults.
            if (settings == null)
                return;

            tbSource.Text = settings.SourceLogical;
            chkPersons.Checked = settings.withPersons;
            foreach (DataGridViewRow row in dgMapping.Rows)
            {
                // Mapping may be missing in saved JSON; rows are matched by property name.
                OSImpMappingData map = settings.Mapping?.FirstOrDefault(m => m.F_OSLog == (string)row.Tag);
                if (map == null)
                    continue;
                row.Cells["F_cobraLog"].Value = map.F_cobraLog;
                row.Cells["F_cobraLogLen"].Value = map.F_cobraLogLen > 0 ? map.F_cobraLogLen.ToString() : "";
                row.Cells["F_cobraDub"].Value = map.F_cobraDub;
            }
        }

        /// <summary>
        /// Reads the settings from the controls and keeps them in the host's settings. Host field
        /// names are upper-case logical names; a row without one stays out of the mapping.
        /// </summary>
        private OSSettings SaveSettings()
        {
            // Commits a cell still being edited, such as a checkbox just clicked, which would
            // otherwise be missed.
            dgMapping.EndEdit();
            OSSettings settings = new OSSettings
            {
                Mapping = new List<OSImpMappingData>(),
                SourceLogical = tbSource.Text.Trim().ToUpperInvariant(),
                withPersons = chkPersons.Checked
            };
            foreach (DataGridViewRow row in dgMapping.Rows)
            {
                // Convert.ToString gives "" for an empty cell, so such a row is skipped.
                string field = Convert.ToString(row.Cells["F_cobraLog"].Value).Trim().ToUpperInvariant();
                if (field == "")
                    continue;
                // An empty or non-numeric length becomes 0, no maximum.
                int.TryParse(Convert.ToString(row.Cells["F_cobraLogLen"].Value), out int len);
                settings.Mapping.Add(new OSImpMappingData
                {
                    F_OS = Convert.ToString(row.Cells["F_OS"].Value),
                    F_OSLog = (string)row.Tag,
                    F_cobraLog = field,
                    F_cobraLogLen = len,
                    F_cobraDub = Equals(row.Cells["F_cobraDub"].Value, true)
                });
            }

            CobraMain.Container.ResolveType<ISettings>().WriteValueApSettings(SettingsScope.Workstation, OSData.cfgKeys.F_IMPMAPPING, JsonConvert.SerializeObject(settings));
            return settings;
        }

        private void LoadSelected()
        {
            if (dgExports.CurrentRow?.Tag is OSExports export)
                LoadExport(export);
        }

        /// <summary>
        /// Downloads the export's records and checks each: a blacklisted one is blocked, any other
        /// gets the duplicate check of the chosen mode.
        /// </summary>
        private void LoadExport(OSExports export)
        {
            Cursor.Current = Cursors.WaitCursor;
            // Saved first, so the checks use the mapping as it stands in the grid now.
            OSSettings settings = SaveSettings();
            exportName = export.Name;
            // Replaces the previous records, including their import marks.
            records = OSLib.GetDownload(export.ID);
            foreach (OSCompSimpleData record in records)
            {
                if (record.IsAddressBlackListed(settings))
                    record.DubCount = "gesperrt";
                else
                    record.FillDubCount(settings, dubModes[cbDubCheck.SelectedIndex]);
            }
            Text = "Firmendaten importieren - " + exportName;
            ShowRecords();
            Cursor.Current = Cursors.Default;
        }

        private void ShowRecords()
        {
            dgRecords.Rows.Clear();
            foreach (OSCompSimpleData record in records)
                dgRecords.Rows.Add(record.CompanyNameFull, record.ZipCode, record.City, record.Street, record.HouseNo, record.PersCount, record.DubCount);
        }

        /// <summary>
        /// Imports every record that is neither a duplicate nor blocked nor imported already, with
        /// the export's name as source and the keyword asked for, and reports the counts.
        /// </summary>
        private void ImportRecords()
        {
            OSSettings settings = SaveSettings();
            string keyword = "";
            // Cancel ends here, before anything is imported.
            if (OSRibbonExtension.InputBox("Import", "Schlagwort für die importierten Adressen (leer = kein Schlagwort):", ref keyword) != DialogResult.OK)
                return;

            Cursor.Current = Cursors.WaitCursor;
            int companies = 0;
            int persons = 0;
            // AdrID 0 marks a record not yet imported; a successful one gets its ID below, so a
            // second run skips it.
            foreach (OSCompSimpleData record in records.Where(r => r.AdrID == 0))
            {
                record.Import(settings, exportName, keyword.Trim());
                // Import swallows a failed company commit; such a record stays importable.
                if (record.CobraID == null || record.CobraID.Count == 0)
                    continue;
                // The first ID is the company, the others its persons: three IDs count one company
                // and two persons.
                record.AdrID = record.CobraID[0];
                record.DubCount = "importiert";
                companies++;
                persons += record.CobraID.Count - 1;
            }
            ShowRecords();
            Cursor.Current = Cursors.Default;

            MessageBox.Show(this, companies + " Firmen und " + persons + " Personen wurden in das CRM importiert.", "Import", MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, 0, OSRibbonExtension.HelpFile, HelpConstants.AfterImport);
        }

        /// <summary>
        /// One column per public property of T in declaration order, typed by the property (the
        /// underlying type for a nullable one), and one row per item; null becomes DBNull.
        /// </summary>
        public static DataTable CreateDataTable<T>(IList<T> items)
        {
            DataTable table = new DataTable(typeof(T).Name);
            // Sorted by metadata token, since GetProperties does not promise declaration order.
            var props = typeof(T).GetProperties().OrderBy(p => p.MetadataToken).ToArray();
            foreach (var p in props)
                table.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
            foreach (T item in items)
                table.Rows.Add(props.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
            return table;
        }
    }
}
