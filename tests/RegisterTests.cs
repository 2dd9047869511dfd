// Registration, product info and help, run through the example host as a user runs them.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using evbeTia;
using Xunit;

namespace Tests
{
    public class RegisterTests
    {
        private static readonly string[] Unregistered = { "OSProdHelp", "OSProdInfo", "RegCommand" };
        private static readonly string[] Registered = { "ActCommand", "OSCommand", "OSProdHelp", "OSProdInfo" };

        [Fact]
        public void RegisteringKeepsTheKeyEncryptedAndChangesTheRibbonAtOnceAndAfterRestart()
        {
            string folder;
            using (var host = new Host())
            {
                folder = host.Folder;
                Assert.Equal(Unregistered, Shown(host));
                // The key is padded with spaces, yet the activation read back below equals the
                // bare key, so input is trimmed before it is stored.
                host.Register("  " + Host.CompanyKey + " ");
                // The licence file must not hold the key as plain text.
                Assert.DoesNotContain(Host.CompanyKey, File.ReadAllText(host.LicenceFile));
                Assert.Equal(new[] { Host.CompanyKey }, host.OnUi(() => host.AddIn.GetOSActivation()));
                Assert.Equal(Registered, Shown(host));
            }
            // A new host over the same folder: the ribbon must come from the licence file alone.
            using var restarted = new Host(folder);
            Assert.Equal(Registered, Shown(restarted));
            Assert.Equal(new[] { Host.CompanyKey }, restarted.OnUi(() => restarted.AddIn.GetOSActivation()));
        }

        [Fact]
        public void CancelOrAnEmptyKeyKeepsTheOldState()
        {
            using var host = new Host();
            // Cancel with a valid key, and OK with a blank key, must both leave no licence file
            // behind.
            foreach (var (text, button) in new[] { (Host.CompanyKey, "Abbrechen"), ("   ", "OK") })
            {
                // Press returns while the modal dialog is still open, so the dialog is answered
                // before Finish waits for the command.
                Task done = host.Press("RegCommand");
                Form dialog = host.Dialog();
                host.Fill(dialog, text);
                host.Click(dialog, button);
                Host.Finish(done);
                Assert.False(File.Exists(host.LicenceFile));
                Assert.Equal(Unregistered, Shown(host));
            }
        }

        [Fact]
        public void ProductInfoShowsTheKeyAndRegistrierenOpensTheRegistration()
        {
            using var host = new Host();
            Task done = host.Press("OSProdInfo");
            Form info = host.Dialog();
            Assert.Contains("nicht registriert", Labels(host, info));
            host.Click(info, "Registrieren");
            Form register = host.Dialog(info);
            host.Fill(register, Host.CompanyKey);
            host.Click(register, "OK");
            Host.Finish(done);
            Assert.Equal(Registered, Shown(host));

            done = host.Press("OSProdInfo");
            info = host.Dialog();
            Assert.Contains(Host.CompanyKey, Labels(host, info));
            Assert.Contains(host.AddIn.OSLib.CurrentVersion, Labels(host, info));
            host.Click(info, "Schließen");
            Host.Finish(done);
        }

        [Fact]
        public void HelpCommandAndHelpButtonsOpenTheHelpFileAtTheirTopics()
        {
            string log = Path.GetTempFileName();
            string viewer = log + ".sh";
            // The viewer script appends its first argument as one line, so the log records each
            // help request in order.
            File.WriteAllText(viewer, "#!/bin/sh\nprintf '%s\\n' \"$1\" >> " + log + "\n");
            Process.Start("chmod", "+x " + viewer).WaitForExit();
            // Saved here and restored in finally, so later tests see the variable as it was.
            string before = Environment.GetEnvironmentVariable("MONO_HELP_VIEWER");
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            try
            {
                using var host = new Host();
                Host.Finish(host.Press("OSProdHelp"));

                Task done = host.Press("RegCommand");
                Form register = host.Dialog();
                host.Click(register, "Hilfe");
                host.Click(register, "Abbrechen");
                Host.Finish(done);

                done = host.Press("OSProdInfo");
                Form info = host.Dialog();
                host.Click(info, "Hilfe");
                host.Click(info, "Schließen");
                Host.Finish(done);

                // HelpFile is written with backslashes; the viewer receives a forward-slash path.
                string file = OSRibbonExtension.HelpFile.Replace('\\', '/');
                // The help command opens the file without a topic; each dialog's help button
                // appends "::/" and its topic.
                string[] expected = { file, file + "::/" + Topic("Register"), file + "::/" + Topic("Produktinfo") };
                // The viewer runs as a separate process, so the log is polled for up to 100 × 100
                // ms = 10 s.
                for (int i = 0; i < 100 && File.ReadAllLines(log).Length < expected.Length; i++)
                    Thread.Sleep(100);
                Assert.Equal(expected, File.ReadAllLines(log));
                Assert.True(File.Exists(file), file);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", before);
                File.Delete(log);
                File.Delete(viewer);
            }
        }

        [Fact]
        public void HelpFileWhereTheAddInOpensItHoldsEveryPageAndAnchor()
        {
            string file = OSRibbonExtension.HelpFile.Replace('\\', '/');
            Assert.True(File.Exists(file), file);
            IntPtr chm = chm_open(file);
            Assert.NotEqual(IntPtr.Zero, chm);
            try
            {
                // Every field of HelpConstants is read as "page#anchor"; a value without '#' makes
                // topic[1] throw.
                foreach (var field in typeof(OSRibbonExtension).Assembly.GetType("HelpConstants").GetFields())
                {
                    string[] topic = ((string)field.GetValue(null)).Split('#');
                    Assert.Contains("<a name=\"" + topic[1] + "\">", Page(chm, topic[0]));
                }
            }
            finally
            {
                chm_close(chm);
            }
        }

        /// <summary>The ribbon commands the host shows, by name.</summary>
        private static string[] Shown(Host host)
        {
            // Sorted ordinally, so the expected arrays above must be listed in that order too.
            return host.OnUi(() => host.Window.Buttons.Where(b => b.Value.Visible).Select(b => b.Key).OrderBy(n => n, StringComparer.Ordinal).ToArray());
        }

        private static string Labels(Host host, Form form)
        {
            return host.OnUi(() => string.Join("\n", Host.All<Label>(form).Select(l => l.Text)));
        }

        private static string Topic(string name)
        {
            return (string)typeof(OSRibbonExtension).Assembly.GetType("HelpConstants").GetField(name).GetValue(null);
        }

        // The compiled help file's pages, read through libchm (Debian's libchm1, which xchm uses).
        [DllImport("libchm.so.1")] private static extern IntPtr chm_open(string path);
        [DllImport("libchm.so.1")] private static extern void chm_close(IntPtr chm);
        [DllImport("libchm.so.1")] private static extern int chm_resolve_object(IntPtr chm, string path, byte[] unit);
        [DllImport("libchm.so.1")] private static extern long chm_retrieve_object(IntPtr chm, byte[] unit, byte[] buffer, long address, long length);

        private static string Page(IntPtr chm, string name)
        {
            // 1024 bytes is more than the struct needs.
            var unit = new byte[1024]; // struct chmUnitInfo: start, length (64 bits each), space, flags, path
            Assert.True(chm_resolve_object(chm, "/" + name, unit) == 0, name + " is not in the help file");
            // The object's length is the second 64-bit field, at byte offset 8.
            var content = new byte[BitConverter.ToInt64(unit, 8)];
            // The call returns the number of bytes read, so a short read fails here.
            Assert.Equal(content.Length, chm_retrieve_object(chm, unit, content, 0, content.Length));
            return Encoding.UTF8.GetString(content);
        }
    }
}
