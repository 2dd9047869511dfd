using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace evbeTia
{
    /// <summary>
    /// Modal notice that a newer version of the add-in is available: the new version, the
    /// installed one and the host version it is meant for. Built in code like
    /// OSRibbonExtension.InputBox.
    /// </summary>
    public class FormOSUpdateCheck : Form
    {
        public string NewVersion { get; set; }
        public int CobraVersion { get; set; }

        private readonly Label label = new Label();

        public FormOSUpdateCheck()
        {
            Button buttonOk = new Button();
            Button buttonHelp = new Button();

            Text = "Update verfügbar";
            buttonOk.Text = "OK";
            buttonHelp.Text = "Hilfe";
            buttonOk.DialogResult = DialogResult.OK;
            buttonHelp.Click += (s, e) => Help.ShowHelp(this, OSRibbonExtension.HelpFile, HelpConstants.UpdateCheck);

            label.SetBounds(12, 16, 372, 60);
            buttonOk.SetBounds(228, 88, 75, 23);
            buttonHelp.SetBounds(309, 88, 75, 23);

            ClientSize = new Size(396, 123);
            Controls.AddRange(new Control[] { label, buttonOk, buttonHelp });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            AcceptButton = buttonOk;
            CancelButton = buttonOk;
        }

        protected override void OnLoad(EventArgs e)
        {
            // The installed version is read like OptiServerLib.CurrentVersion: major.minor.build
            // of the add-in's assembly.
            Version installed = Assembly.GetExecutingAssembly().GetName().Version;
            label.Text = "Die Version " + NewVersion + " des Add-ins ist verfügbar.\n\n"
                + "Installierte Version: " + installed.Major + "." + installed.Minor + "." + installed.Build + "\n"
                + "Für die CRM-Version: " + CobraVersion;
            base.OnLoad(e);
        }
    }
}
