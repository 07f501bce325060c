using CyreZa.Core;
using Prism.Commands;
using Prism.Mvvm;

namespace CyreZa
{
    /// <summary>
    /// View model of the CAN Studio trace pane: starts, stops, clears and filters the CAN logger
    /// whose frames the trace view shows.
    /// </summary>
    public class CanTraceViewModel : BindableBase
    {
        private bool _autoScroll = true;

        /// <summary>
        /// When set, the trace keeps scrolling to the newest frame.
        /// </summary>
        public bool AutoScroll
        {
            get => _autoScroll;
            set => SetProperty(ref _autoScroll, value);
        }

        /// <summary>
        /// Message IDs to show (hex with 0x, decimal, comma separated); empty shows all.
        /// </summary>
        public string FilterText
        {
            get => Factory.CanStudio.Logger.FilterText;
            set
            {
                Factory.CanStudio.Logger.FilterText = value;
                RaisePropertyChanged();
            }
        }

        public DelegateCommand CommandStart { get; }
        public DelegateCommand CommandStop { get; }
        public DelegateCommand CommandClear { get; }

        public CanTraceViewModel()
        {
            CommandStart = new DelegateCommand(() => Factory.CanStudio.Logger.Start());
            CommandStop = new DelegateCommand(() => Factory.CanStudio.Logger.Stop());
            CommandClear = new DelegateCommand(() => Factory.CanStudio.Logger.Reset());
        }

        public void OnLoaded()
        {
            RaisePropertyChanged(nameof(FilterText));
        }

        public void OnUnloaded()
        {
        }
    }
}
