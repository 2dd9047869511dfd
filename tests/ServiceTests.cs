using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using evbeTia;
using Newtonsoft.Json.Linq;
using OSUtilityLibraries;
using Xunit;

namespace Tests
{
    /// <summary>The jobs that talk to the company-data service: the ribbon with a token,
    /// personalising, the portal login, the update check and the event stream.</summary>
    public class ServiceTests
    {
        private static readonly string[] Personal = { "OSImport", "OSExport", "OSBlacklist" };

        private static string Ask(Host host, string clipboard, DialogResult answer = DialogResult.OK)
        {
            // ActCommand reads the connector key from the clipboard; null leaves the clipboard as
            // it is.
            if (clipboard != null) host.OnUi(() => Clipboard.SetText(clipboard));
            Task done = host.Press("ActCommand");
            Form dialog = host.Dialog();
            string text = Host.Message(dialog);
            host.Answer(dialog, answer);
            Host.Finish(done);
            return text;
        }

        /// <summary>
        /// API and HTTP requests both go to the test service, under the registered company key.
        /// </summary>
        internal static OptiServerLib Lib(string token) =>
            new OptiServerLib { ApiHost = Host.ServiceUrl, HttpHost = Host.ServiceUrl, CompanyKey = Host.CompanyKey, ApiToken = token };

        [Fact]
        public void PersonaliseAndUnlinkThroughTheClipboard()
        {
            using (var host = new Host())
            {
                host.Register();

                // A key made for another user's email is rejected and the access stays
                // unpersonalised.
                Assert.Contains("gehört nicht zu dem in cobra registriertem Unternehmen", Ask(host, Host.Service.ConnectorKey(Host.OtherUserEmail)));
                Assert.Contains("noch nicht personalisiert", Ask(host, "nur Text"));
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", host.Command("ActCommand").Caption);

                Assert.Contains("auf 'Erika Mustermann' personalisiert", Ask(host, Host.Service.ConnectorKey(Host.UserEmail)));
                Assert.Equal("Zugang aktiviert (Erika Mustermann)", host.Command("ActCommand").Caption);
                Assert.All(Personal, n => Assert.True(host.Command(n).Enabled && host.Command(n).Visible, n));

                // With nothing new on the clipboard, answering Yes unlinks the user and hides the
                // personal commands again.
                Assert.Contains("Verbindung zum OptiServer aufheben", Ask(host, null, DialogResult.Yes));
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", host.Command("ActCommand").Caption);
                Assert.All(Personal, n => Assert.False(host.Command(n).Visible, n));
            }
        }

        [Fact]
        public void LoadWithATokenFollowsTheService()
        {
            string folder;
            using (var host = new Host())
            {
                folder = host.Folder;
                host.Register();
                host.Personalise();
            }
            using (var host = new Host(folder))
            {
                Assert.Equal("Zugang aktiviert (Erika Mustermann)", host.Command("ActCommand").Caption);
                Assert.All(Personal, n => Assert.True(host.Command(n).Enabled, n));
                Assert.Equal("Standard", host.AddIn.OSLib.LicType);
                // Each line is encrypted on its own; the second holds a connector key with a bad
                // signature, so the next load must drop the token and fall back to "Test".
                File.WriteAllLines(host.LicenceFile, new[] { Host.CompanyKey, Forged() }.Select(l => Encrypt.EncryptString(l, "LICENCE_KEY_PLACEHOLDER")));
            }
            using (var host = new Host(folder))
            {
                Assert.Equal("Zugang aktiviert (nicht personalisiert)", host.Command("ActCommand").Caption);
                Assert.All(Personal, n => Assert.False(host.Command(n).Enabled, n));
                Assert.Equal("Test", host.AddIn.OSLib.LicType);
            }
        }

        /// <summary>Erika's connector key with a signature the stand-in did not make.</summary>
        private static string Forged()
        {
            string key = Host.Service.ConnectorKey(Host.UserEmail);
            // Everything up to and including the last '.' is kept; only the final segment is
            // replaced.
            return key.Substring(0, key.LastIndexOf('.') + 1) + "c2lnbmF0dXJl";
        }

        [Fact]
        public void PortalLoginTakesAppTokenAndOneTimePassword()
        {
            // Host.Service is touched first so the service is running before any request.
            _ = Host.Service;
            OptiServerLib lib = Lib(Host.Service.ConnectorKey(Host.UserEmail));
            lib.GenerateToken();
            // base64url to base64: '-' becomes '+', '_' becomes '/', then pad to a multiple of
            // four, e.g. a length of 10 gets (4 − 2) % 4 = 2 '=' and a length of 8 gets none.
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(lib.AppToken.Replace('-', '+').Replace('_', '/') + new string('=', (4 - lib.AppToken.Length % 4) % 4)));
            Assert.Equal(Host.CompanyKey, (string)JObject.Parse(json)["bid"]);

            string url = lib.HttpHost + "/login?connector=" + lib.AppToken + "&otp=" + lib.GetOTP();
            string page = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(url);
            Assert.Contains("Beispiel Handels GmbH", page);
            Assert.Contains("Erika Mustermann", page);
            // Requesting the same URL again is refused: the one-time password works once.
            Assert.Contains("ungültig", new WebClient { Encoding = Encoding.UTF8 }.DownloadString(url));
        }

        [Fact]
        public void UpdateCheckShowsOnlyANewerVersion()
        {
            using (var host = new Host())
            {
                OptiServerLib lib = host.AddIn.OSLib;
                // Starting at true means a false result proves the check ran and returned false.
                bool shown = true;
                Host.Finish(host.Run(() => shown = lib.OptiUpdateCheck()));
                Assert.False(shown);

                // 2.9.0 is older than the served 3.0.0, so the dialog appears and the check
                // returns true.
                lib.CurrentVersion = "2.9.0";
                Task done = host.Run(() => shown = lib.OptiUpdateCheck());
                var form = Assert.IsType<FormOSUpdateCheck>(host.Dialog());
                Assert.Equal("3.0.0", form.NewVersion);
                Assert.Contains("CRM-Version: 19", host.OnUi(() => string.Join(" ", Host.All<Label>(form).Select(l => l.Text))));
                host.Click(form, "OK");
                Host.Finish(done);
                Assert.True(shown);

                // An installed 10.0.0 is newer than the served 3.0.0: versions compare by number.
                lib.CurrentVersion = "10.0.0";
                Host.Finish(host.Run(() => shown = lib.OptiUpdateCheck()));
                Assert.False(shown);

                // Nothing listens on port 1: a failed check shows no dialog and returns false.
                lib.UpdateHost = "http://127.0.0.1:1";
                Host.Finish(host.Run(() => shown = lib.OptiUpdateCheck()));
                Assert.False(shown);
            }
        }

        [Fact]
        public void EventStreamLinesBecomeEvents()
        {
            var lib = new OptiServerLib();
            var events = new List<SSEvent>();
            lib.SSE_OnMessage += events.Add;

            // The data line before the first event line yields nothing, the later id 7 replaces id
            // 9, and the trailing "event:offen" waits for its data.
            lib.SSEPush("data:vorher\nid:9\nevent:export-ready\nid:7\ndata:{\"export_id\":\"e-1001\",\"count\":4}\n\nevent:ping\ndata:hallo\nevent:offen\n");
            Assert.Equal(new[] { "export-ready|7|e-1001", "ping|0|" }, events.Select(e => e.Name + "|" + e.ID + "|" + e.ExportId));
            Assert.Equal("hallo", events[1].Data);
            // Queue is static, so its contents carry over between instances.
            Assert.Equal(new[] { "data:hallo", "event:offen" }, OptiServerLib.Queue);

            lib.SSEPush("data:später");
            Assert.Equal("offen|später", events.Last().Name + "|" + events.Last().Data);
            // The queued "data:hallo" does not raise the ping event a second time.
            Assert.Equal(3, events.Count);

            // Data that is no JSON raises no event and keeps the events before it from coming again.
            lib.SSEPush("event:export-ready\ndata:{\"export_id\":\"e-10\n");
            lib.SSEPush("event:ping\ndata:weiter\n");
            Assert.Equal(new[] { "offen|später", "ping|weiter" }, events.Skip(2).Select(e => e.Name + "|" + e.Data));
        }

        [Fact]
        public void EventStreamReadsLinesAcrossChunks()
        {
            // The token cancels after 2000 ms, so a read that never returns cannot hang the test.
            var lib = new OptiServerLib { SSEsource = new CancellationTokenSource(2000) };
            var events = new List<SSEvent>();
            lib.SSE_OnMessage += events.Add;
            // The line and a four-byte character cross the end of the first 2048 bytes read; the
            // next read then decodes into 2049 characters.
            string name = new string('x', 2045 - 54) + "\U0001F600" + new string('y', 2047) + "Müller";
            string text = "event:export-ready\ndata:{\"export_id\":\"e-1001\",\"name\":\"" + name + "\"}\n";

            lib.ReadStreamForever(new MemoryStream(Encoding.UTF8.GetBytes(text)));

            Assert.Equal("e-1001", events.Single().ExportId);
            Assert.EndsWith(name + "\"}", events.Single().Data);
        }

        [Fact]
        public void FailedRequestsGiveNoUserAndNoExports()
        {
            _ = Host.Service;
            OptiServerLib good = Lib(Host.Service.ConnectorKey(Host.UserEmail));
            Assert.Equal("Erika", good.GetUserInfo().Firstname);
            Assert.Equal(new[] { "Hamburg Handel", "Leipzig Gastro" }, good.GetExports().Select(e => e.Name));

            // A forged signature, an empty token and an unreachable host must each give null
            // rather than throw.
            foreach (OptiServerLib bad in new[] { Lib(Forged()), Lib(""), new OptiServerLib { ApiHost = "http://127.0.0.1:1", ApiToken = good.ApiToken } })
            {
                Assert.Null(bad.GetUserInfo());
                Assert.Null(bad.GetExports());
            }
        }
    }
}
