/*
 * Implements a ribbon command whose display state sits in properties that raise PropertyChanged,
 * so a bound UI can refresh when those values change. The command starts visible but disabled. Its
 * enabled state is recomputed only when the host calls StateChanged, which combines the
 * CobraLoaded flag with the Active switch. Execute runs the action passed to the constructor.
 * Caption, CommandName, OptiReg and Active store their values without raising PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using Cobra.Common.Commands.Classes;
using Cobra.Common.Commands.Extern.Interfaces;

namespace evbeTia
{
    internal class ExternalCommand : IExternalCommand, INotifyPropertyChanged
    {
        public string Caption { get; set; }

        private bool _enabled;
        private readonly Action _executeAction;
        private string _helpId;
        private Image _largeIcon;
        private Image _smallIcon;
        private string _tooltip;
        private bool _visible;

        /// <summary>
        /// Both flags default to true, and setting either raises no PropertyChanged event.
        /// </summary>
        private bool _optireg = true;
        private bool _active = true;

        private byte[] _svgIcon;

        public byte[] SvgIcon
        {
            get => _svgIcon;
            set
            {
                _svgIcon = value;
                OnPropertyChanged(nameof(SvgIcon));
            }
        }

        private RibbonCommandStyle _ribbonStyle;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigning through the property setters raises PropertyChanged, but no handler can be
        /// attached to the instance yet, so nothing observes these events. A null action is
        /// accepted and makes Execute do nothing.
        /// </summary>
        public ExternalCommand(
            string commandName, 
            string caption, 
            string toolTip, 
            byte[] svgIcon, 
            RibbonCommandStyle ribbonStyle, 
            Action action)
        {
            Visible = true;
            // The command stays disabled until the host reports its state through StateChanged.
            Enabled = false;
            Caption = caption;
            CommandName = commandName;
            Tooltip = toolTip;
            SvgIcon = svgIcon;
            Style = ribbonStyle;
            _executeAction = action;
        }

        public RibbonCommandStyle Style
        {
            get => _ribbonStyle;
            set
            {
                _ribbonStyle = value;
                OnPropertyChanged(nameof(Style));
            }
        }

        public string CommandName { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                OnPropertyChanged(nameof(Enabled));
            }
        }

        public string HelpId
        {
            get { return _helpId; }
            set
            {
                _helpId = value;
                OnPropertyChanged(nameof(HelpId));
            }
        }

        public Image LargeIcon
        {
            get { return _largeIcon; }
            private set
            {
                _largeIcon = value;
                OnPropertyChanged(nameof(LargeIcon));
            }
        }

        public Image SmallIcon
        {
            get { return _smallIcon; }
            private set
            {
                _smallIcon = value;
                OnPropertyChanged(nameof(SmallIcon));
            }
        }

        public string Tooltip
        {
            get { return _tooltip; }
            private set
            {
                _tooltip = value;
                OnPropertyChanged(nameof(Tooltip));
            }
        }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                OnPropertyChanged(nameof(Visible));
            }
        }

        public bool OptiReg
        {
            get { return _optireg; }
            set
            {
                _optireg = value;
            }
        }

        /// <summary>
        /// Setting Active does not change Enabled directly; the new value takes effect on the next
        /// StateChanged call.
        /// </summary>
        public bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
            }
        }

        public virtual void Execute()
        {
            _executeAction?.Invoke();
        }

        /// <summary>
        /// Recomputes Enabled from the host state. Without the CobraLoaded flag, the command is
        /// disabled whatever Active holds; with it, Enabled copies Active. For example, states that
        /// include CobraLoaded combined with Active set to false give Enabled false.
        /// </summary>
        public void StateChanged(CommandStates states, TaskScheduler context)
        {
            if (!states.HasFlag(CommandStates.CobraLoaded))
            {
                Enabled = false;
                return;
            }

            Enabled = Active;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
