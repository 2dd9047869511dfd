// The example host: does the CRM host's part for the add-in and no more. It starts the host
// stand-in, loads the add-in through MEF, shows its ribbon tab as buttons and the host's
// addresses in a grid.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cobra.Common;
using Cobra.Common.Commands.Classes;
using Cobra.Common.Commands.Extern.Interfaces;
using Cobra.Common.Database.Data;
using DevExpress.Xpo;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            // The add-in's host folder sits next to the executable, as does the host data file and
            // the module folder below.
            Application.Run(new HostWindow(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host")));
        }
    }

    public class HostWindow : Form
    {
        private readonly HostData data;
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };

        public List<IExternalModule> Modules { get; }
        public Dictionary<string, Button> Buttons { get; } = new Dictionary<string, Button>();

        public HostWindow(string hostFolder)
        {
            Text = "CRM-Host (Beispiel)";
            Width = 1200;
            Height = 700;
            // Started before the modules load and before ChangeState, because ShowAddresses reads
            // data.Fields.
            data = HostStandIn.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host-data.json"), hostFolder, this);
            Modules = LoadModules(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Module", "Extension", "AddIns", "OptiServer"));

            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            // Tabs of all modules are laid out in load order; each tab's caption is a bold label
            // before its groups.
            foreach (var tab in Modules.SelectMany(m => m.Tabs))
            {
                ribbon.Controls.Add(new Label { Text = tab.Caption, AutoSize = true, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) });
                foreach (var group in tab.Groups)
                {
                    var box = new GroupBox { Text = group.Caption, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    var buttons = new FlowLayoutPanel { Location = new System.Drawing.Point(6, 20), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
                    foreach (var command in group.Commands)
                        buttons.Controls.Add(CommandButton(command));
                    box.Controls.Add(buttons);
                    ribbon.Controls.Add(box);
                }
            }
            // The fill control is added before the docked one: docking runs from the last-added
            // control, so the ribbon takes the top first and the grid fills the rest.
            Controls.Add(grid);
            Controls.Add(ribbon);
            // First call, so the commands learn the host is loaded and the grid shows before the
            // window opens.
            ChangeState();
            // Refreshes the grid after every commit of the default unit of work, not only after a
            // command ran.
            CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.Committed += (s, e) => ShowAddresses();
        }

        /// <summary>Loads every IExternalModule that the assemblies in folder export.</summary>
        public static List<IExternalModule> LoadModules(string folder)
        {
            var container = new CompositionContainer(new DirectoryCatalog(folder));
            return container.GetExportedValues<IExternalModule>().ToList();
        }

        private Button CommandButton(IExternalCommand command)
        {
            var button = new Button { AutoSize = true, Tag = command };
            var tip = new ToolTip();
            // Reapplies every display property, so one handler covers any property change.
            void Show()
            {
                button.Text = command.Caption;
                button.Visible = command.Visible;
                button.Enabled = command.Enabled;
                tip.SetToolTip(button, command.Tooltip);
            }
            Show();
            if (command is INotifyPropertyChanged notify)
                notify.PropertyChanged += (s, e) => { if (IsHandleCreated && InvokeRequired) BeginInvoke((Action)Show); else Show(); };
            button.Click += (s, e) =>
            {
                try
                {
                    command.Execute();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Fehler in " + command.CommandName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                ChangeState();
            };
            // Keyed by CommandName: a second command with the same name replaces the entry, while
            // both buttons stay in the ribbon.
            Buttons[command.CommandName] = button;
            return button;
        }

        /// <summary>Tells every command that the host is loaded, and shows the address table anew.</summary>
        public void ChangeState()
        {
            // On a thread without a synchronization context the commands' continuations fall back
            // to the thread pool.
            var scheduler = SynchronizationContext.Current == null ? TaskScheduler.Default : TaskScheduler.FromCurrentSynchronizationContext();
            foreach (var command in Modules.SelectMany(m => m.Tabs).SelectMany(t => t.Groups).SelectMany(g => g.Commands))
                command.StateChanged(CommandStates.CobraLoaded, scheduler);
            ShowAddresses();
        }

        private void ShowAddresses()
        {
            var table = new DataTable();
            // Column names are field names, read back per address by GetMemberValue; ADDRESSGUID
            // is left out.
            foreach (string field in data.Fields.Keys.Where(f => f != "ADDRESSGUID"))
                table.Columns.Add(field);
            // No criteria, so every address of the default unit of work.
            foreach (Address address in new XPCollection<Address>(CobraMain.UnitOfWorkProvider.DefaultUnitOfWork, null))
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => address.GetMemberValue(c.ColumnName)).ToArray());
            // A new table each time replaces the whole grid content.
            grid.DataSource = table;
        }
    }
}
