using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// Asks which list goes to the service (the own list = the current query's addresses, or from
    /// host version 19 on the blacklist), under which name, and which host field fills each of
    /// SetUpload's nine slots. An empty row is left out of the mapping.
    /// </summary>
    public class FormOSDataExport : Form
    {
        public OptiServerLib OSLib { get; set; }
        public string ListName { get; set; }
        public string ListType { get; set; }
        /// <summary>
        /// Set only when OK closes the dialog; after Cancel it and the list fields stay null.
        /// </summary>
        public OSSettings GetOSSettings { get; set; }

        public class OSSettings
        {
            public List<OSExpMappingData> Mapping { get; set; }
        }

        public class OSExpMappingData
        {
            /// <summary>
            /// The SetUpload slot, 0 to 8, in the order of slots.
            /// </summary>
            public int F_ID { get; set; }
            public string F_cobraLog { get; set; }
        }

        // In the order of SetUpload's slots 0 to 8.
        private static readonly string[] slots = { "Firmen-ID", "Name 1", "Name 2", "Name 3", "Name 4", "PLZ", "Ort", "Straße", "Hausnummer" };

        private readonly ComboBox cbList = new ComboBox();
        private readonly TextBox tbName = new TextBox();
        /// <summary>
        /// One box per slot, at the same index as in slots.
        /// </summary>
        private readonly ComboBox[] cbFields = new ComboBox[slots.Length];
        /// <summary>
        /// Stays null unless the host has an active blacklist; only then is the blacklist entry
        /// offered, so FillFields reads it only in that case.
        /// </summary>
        private IEnumerable<string> blackListFields;

        public FormOSDataExport()
        {
            Text = "Liste abgleichen";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            Label lbList = new Label { Text = "Liste:", AutoSize = true };
            Label lbName = new Label { Text = "Name der Liste:", AutoSize = true };
            Label lbFields = new Label { Text = "Zu sendendes Feld je Angabe (leer = nicht senden):", AutoSize = true };
            lbList.SetBounds(12, 15, 150, 13);
            cbList.SetBounds(170, 12, 230, 21);
            cbList.DropDownStyle = ComboBoxStyle.DropDownList;
            lbName.SetBounds(12, 42, 150, 13);
            tbName.SetBounds(170, 39, 230, 20);
            lbFields.SetBounds(12, 75, 388, 13);
            Controls.AddRange(new Control[] { lbList, cbList, lbName, tbName, lbFields });

            for (int i = 0; i < slots.Length; i++)
            {
                Label lb = new Label { Text = slots[i] + ":", AutoSize = true };
                lb.SetBounds(12, 100 + i * 27, 150, 13);
                cbFields[i] = new ComboBox();
                cbFields[i].SetBounds(170, 97 + i * 27, 230, 21);
                Controls.Add(lb);
                Controls.Add(cbFields[i]);
            }

            // OK has no DialogResult, so a missing name can keep the dialog open; BtOk_Click sets
            // the result itself.
            Button btOk = new Button { Text = "OK" };
            Button btCancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            Button btHelp = new Button { Text = "Hilfe" };
            btHelp.SetBounds(12, 352, 75, 23);
            btOk.SetBounds(244, 352, 75, 23);
            btCancel.SetBounds(325, 352, 75, 23);
            btOk.Click += BtOk_Click;
            btHelp.Click += (s, e) => Help.ShowHelp(this, OSRibbonExtension.HelpFile, HelpConstants.Export);
            Controls.AddRange(new Control[] { btOk, btCancel, btHelp });

            ClientSize = new Size(412, 387);
            AcceptButton = btOk;
            CancelButton = btCancel;
            // Setting SelectedIndex in OnLoad raises this, so the slot boxes are filled once on
            // opening.
            cbList.SelectedIndexChanged += (s, e) => FillFields();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            cbList.Items.Add("Eigenliste (aktuelle Recherche)");
            // The blacklist is offered from host version 19 on, when the host has one active.
            if (OSLib != null && OSLib.CobraVersion >= 19)
            {
                // Returns the blacklist's fields, or null when none is active.
                blackListFields = OSLib.GetBlackListActive();
                if (blackListFields != null)
                    cbList.Items.Add("Sperrliste");
            }
            // Raises SelectedIndexChanged and so fills the slot boxes.
            cbList.SelectedIndex = 0;
        }

        /// <summary>
        /// Own list: the address field's logical name is typed in. Blacklist: one of its fields is
        /// chosen, or the empty entry.
        /// </summary>
        private void FillFields()
        {
            bool own = cbList.SelectedIndex == 0;
            foreach (ComboBox cb in cbFields)
            {
                cb.Items.Clear();
                // Cleared so a name typed for the own list does not carry over when the blacklist
                // is chosen.
                cb.Text = "";
                cb.DropDownStyle = own ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
                if (!own)
                {
                    // The empty first entry, selected by default, means the slot is not sent.
                    cb.Items.Add("");
                    foreach (string field in blackListFields)
                        cb.Items.Add(field);
                    cb.SelectedIndex = 0;
                }
            }
        }

        private void BtOk_Click(object sender, EventArgs e)
        {
            // A name of only spaces counts as empty.
            if (tbName.Text.Trim() == "")
            {
                MessageBox.Show("Bitte geben Sie einen Namen für die Liste an!", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ListName = tbName.Text.Trim();
            // Index 0 is always the own list, because it is added first in OnLoad.
            ListType = cbList.SelectedIndex == 0 ? "Eigen" : "Sperr";
            GetOSSettings = new OSSettings { Mapping = new List<OSExpMappingData>() };
            for (int i = 0; i < cbFields.Length; i++)
            {
                // Empty slots are skipped, so F_ID keeps the slot position with gaps: only PLZ and
                // Ort filled gives F_ID 5 and 6.
                string field = cbFields[i].Text.Trim();
                if (field != "")
                    GetOSSettings.Mapping.Add(new OSExpMappingData { F_ID = i, F_cobraLog = field });
            }
            DialogResult = DialogResult.OK;
        }
    }
}
