using System.Drawing;
using System.Windows.Forms;

namespace evbeTia
{
    /// <summary>
    /// Asks for the company key. OK puts the trimmed key into ReturnUserID; Cancel, or OK on an
    /// empty box, leaves it "" so ExecOptiReg keeps the existing activation.
    /// </summary>
    public class FormOSRegister : Form
    {
        /// <summary>
        /// Read after ShowDialog; stays "" unless OK was clicked with text in the box.
        /// </summary>
        public string ReturnUserID = "";

        public FormOSRegister()
        {
            Label label = new Label();
            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();
            Button buttonHelp = new Button();

            Text = "Registrierung";
            label.Text = "Bitte geben Sie Ihren Firmenschlüssel ein:";
            buttonOk.Text = "OK";
            buttonCancel.Text = "Abbrechen";
            buttonHelp.Text = "Hilfe";
            buttonCancel.DialogResult = DialogResult.Cancel;

            // OK has no DialogResult, so the handler takes the text first and then closes with OK.
            buttonOk.Click += (s, e) =>
            {
                // A key of only spaces becomes "", like Cancel.
                ReturnUserID = textBox.Text.Trim();
                DialogResult = DialogResult.OK;
            };
            buttonHelp.Click += (s, e) => Help.ShowHelp(this, OSRibbonExtension.HelpFile, HelpConstants.Register);

            label.SetBounds(9, 20, 460, 13);
            label.AutoSize = true;
            textBox.SetBounds(12, 40, 460, 20);
            buttonHelp.SetBounds(12, 76, 75, 23);
            buttonOk.SetBounds(316, 76, 75, 23);
            buttonCancel.SetBounds(397, 76, 75, 23);

            ClientSize = new Size(484, 111);
            Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel, buttonHelp });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            // Enter clicks OK and Escape clicks Abbrechen, which leaves ReturnUserID at "".
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }
    }
}
