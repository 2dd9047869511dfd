using System;
using System.Drawing;
using System.Windows.Forms;

namespace evbeTia
{
    /// <summary>
    /// Shows how many stored addresses are advertising objectors, and how many of them are new.
    /// Yes loads all of them into the current query, No only the new ones, Cancel none.
    /// </summary>
    public class FormOSBlock : Form
    {
        /// <summary>
        /// Header and the counts are read only in OnLoad, so they must be set before the dialog is
        /// shown; later changes are not displayed.
        /// </summary>
        public string Header { get; set; }
        public int CountAll { get; set; }
        public int CountNew { get; set; }

        private readonly Label lbHeader = new Label();
        private readonly Label lbCounts = new Label();

        public FormOSBlock()
        {
            Text = "Werbeverweigerer";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            lbHeader.Font = new Font(Font, FontStyle.Bold);
            lbHeader.SetBounds(12, 12, 396, 20);
            lbCounts.SetBounds(12, 40, 396, 40);

            // These buttons carry a DialogResult, so a click closes the dialog with Yes, No or
            // Cancel.
            Button btAll = new Button { Text = "alle laden", DialogResult = DialogResult.Yes };
            Button btNew = new Button { Text = "nur neue laden", DialogResult = DialogResult.No };
            Button btCancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            // No DialogResult here: Help opens the help file and the dialog stays open.
            Button btHelp = new Button { Text = "Hilfe" };
            btHelp.SetBounds(12, 92, 75, 23);
            btAll.SetBounds(136, 92, 90, 23);
            btNew.SetBounds(232, 92, 95, 23);
            btCancel.SetBounds(333, 92, 75, 23);
            btHelp.Click += (s, e) => Help.ShowHelp(this, OSRibbonExtension.HelpFile, HelpConstants.Block);

            Controls.AddRange(new Control[] { lbHeader, lbCounts, btAll, btNew, btCancel, btHelp });
            ClientSize = new Size(420, 127);
            // Escape and the close box also give Cancel.
            CancelButton = btCancel;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            lbHeader.Text = Header;
            // The line break puts the two counts on two lines of the 40-pixel-high label.
            lbCounts.Text = "Werbeverweigerer in Ihrem Bestand: " + CountAll + "\ndavon neu (noch nicht geladen): " + CountNew;
        }
    }
}
