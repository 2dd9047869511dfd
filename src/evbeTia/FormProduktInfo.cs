using System;
using System.Drawing;
using System.Windows.Forms;
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// Shows the add-in's version, the company key and the licence type. "Registrieren" returns
    /// DialogResult.Yes, so ExecProduktInfo opens the registration; "Schließen" returns OK.
    /// </summary>
    public class FormProduktInfo : Form
    {
        public string CompanyKey { get; set; }
        public OptiServerLib OSLib { get; set; }

        private readonly Label labelInfo = new Label();

        public FormProduktInfo()
        {
            Button buttonRegister = new Button();
            Button buttonUpdate = new Button();
            Button buttonClose = new Button();
            Button buttonHelp = new Button();

            Text = "Produktinfo";
            buttonRegister.Text = "Registrieren";
            buttonUpdate.Text = "Nach Updates suchen";
            buttonClose.Text = "Schließen";
            buttonHelp.Text = "Hilfe";
            buttonRegister.DialogResult = DialogResult.Yes;
            buttonClose.DialogResult = DialogResult.OK;

            // OptiUpdateCheck shows the update dialog itself when a newer version exists.
            buttonUpdate.Click += (s, e) =>
            {
                Cursor.Current = Cursors.WaitCursor;
                bool bUpdAvail = OSLib.OptiUpdateCheck();
                Cursor.Current = Cursors.Default;
                if (!bUpdAvail)
                    MessageBox.Show("Die installierte Version " + OSLib.CurrentVersion + " ist aktuell.", "Produktinfo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            buttonHelp.Click += (s, e) => Help.ShowHelp(this, OSRibbonExtension.HelpFile, HelpConstants.Produktinfo);

            labelInfo.SetBounds(12, 15, 460, 60);
            buttonHelp.SetBounds(12, 90, 75, 23);
            buttonRegister.SetBounds(146, 90, 95, 23);
            buttonUpdate.SetBounds(247, 90, 135, 23);
            buttonClose.SetBounds(388, 90, 84, 23);

            ClientSize = new Size(484, 125);
            Controls.AddRange(new Control[] { labelInfo, buttonRegister, buttonUpdate, buttonClose, buttonHelp });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            AcceptButton = buttonClose;
            CancelButton = buttonClose;
            ActiveControl = buttonClose;
        }

        protected override void OnLoad(EventArgs e)
        {
            labelInfo.Text = "Version des Add-ins: " + OSLib.CurrentVersion
                + "\nFirmenschlüssel: " + (string.IsNullOrEmpty(CompanyKey) ? "nicht registriert" : CompanyKey)
                + "\nLizenzart: " + (string.IsNullOrEmpty(OSLib.LicType) ? "-" : OSLib.LicType);
            base.OnLoad(e);
        }
    }
}
