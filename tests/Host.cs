// Shared test helpers: the example host window on its own UI thread over a fresh host folder,
// the company-data service stand-in on a free port (OS_SERVICE_URL points the add-in at it),
// and answers to the dialogs the add-in opens.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CompanyDataService;
using evbeTia;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class Host : IDisposable
    {
        public const string CompanyKey = "K-4711-DEMO";
        public const string UserEmail = "erika.mustermann@beispiel.example";
        public const string OtherUserEmail = "max.muster@andere.example";

        private static ServiceStandIn service;
        private readonly Thread ui;

        public static string ServiceUrl { get; private set; }
        public static ServiceStandIn Service
        {
            get
            {
                if (service == null)
                {
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    ServiceUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    service = new ServiceStandIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-data.json"));
                    service.Start(ServiceUrl + "/");
                    Environment.SetEnvironmentVariable("OS_SERVICE_URL", ServiceUrl);
                }
                return service;
            }
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        public HostWindow Window { get; private set; }
        public OSRibbonExtension AddIn => (OSRibbonExtension)Window.Modules.Single();
        public string LicenceFile => Path.Combine(Folder, "users", "demo", "OptiServer.lic");

        /// <summary>Starts the example host (and with it the add-in) over a fresh or the given host folder.</summary>
        public Host(string folder = null)
        {
            if (folder != null) Folder = folder;
            _ = Service;
            var ready = new ManualResetEventSlim();
            Exception failure = null;
            ui = new Thread(() =>
            {
                try
                {
                    Window = new HostWindow(Folder);
                    Window.Shown += (s, e) => ready.Set();
                    Application.Run(Window);
                }
                catch (Exception e)
                {
                    failure = e;
                    ready.Set();
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ready.Wait(60000), "the host did not start");
            if (failure != null) throw failure;
        }

        public T OnUi<T>(Func<T> func) => (T)Window.Invoke(func);

        public void OnUi(Action action) => Window.Invoke(action);

        /// <summary>Runs the action on the UI thread; the task ends when the action returns.</summary>
        public Task Run(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            Window.BeginInvoke((Action)(() =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }));
            return done.Task;
        }

        /// <summary>Clicks the ribbon command's button, as the user does.</summary>
        public Task Press(string commandName) => Run(() => Window.Buttons[commandName].PerformClick());

        public static void Finish(Task task)
        {
            Assert.True(task.Wait(30000), "the command did not finish");
        }

        /// <summary>
        /// Waits for the newest modal dialog (a form or a message box) of this host, other than
        /// the ones given (e.g. the one just closed).
        /// </summary>
        public Form Dialog(params Form[] except)
        {
            for (int i = 0; i < 300; i++)
            {
                Form dialog = OnUi(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Window && f.Modal && f.Visible && !f.InvokeRequired && !except.Contains(f)));
                if (dialog != null) return dialog;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no dialog opened");
        }

        /// <summary>The text of a message box, the caption of any other form.</summary>
        public static string Message(Form dialog)
        {
            return dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as string ?? dialog.Text;
        }

        public void Answer(Form dialog, DialogResult result) => OnUi(() => dialog.DialogResult = result);

        /// <summary>Fills the dialog's text boxes in order.</summary>
        public void Fill(Form dialog, params string[] texts)
        {
            OnUi(() =>
            {
                var boxes = All<TextBox>(dialog).ToList();
                for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
            });
        }

        public void Click(Form dialog, string buttonText)
        {
            OnUi(() => All<Button>(dialog).First(b => b.Text == buttonText).PerformClick());
        }

        public static System.Collections.Generic.IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T t) yield return t;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        /// <summary>Registers the company key through the registration dialog.</summary>
        public void Register(string companyKey = CompanyKey)
        {
            Task done = Press("RegCommand");
            Form dialog = Dialog();
            Fill(dialog, companyKey);
            Click(dialog, "OK");
            Finish(done);
        }

        /// <summary>Personalises the access with the user's connector key from the clipboard.</summary>
        public void Personalise(string email = UserEmail)
        {
            OnUi(() => Clipboard.SetText(Service.ConnectorKey(email)));
            Task done = Press("ActCommand");
            Answer(Dialog(), DialogResult.OK);
            Finish(done);
        }

        public Cobra.Common.Commands.Extern.Interfaces.IExternalCommand Command(string name)
        {
            return Window.Modules.Single().Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Commands).Single(c => c.CommandName == name);
        }

        /// <summary>Closes the host; its add-in's log file is released as when the host process ends.</summary>
        public void Dispose()
        {
            OnUi(() => Window.Close());
            ui.Join(30000);
            ((IDisposable)typeof(OSRibbonExtension).GetField("sw_log", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AddIn)).Dispose();
        }
    }
}
