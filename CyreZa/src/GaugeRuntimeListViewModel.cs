/*
 * Builds one RuntimeListItem per configured runtime reference for a list-style gauge. InitGauge
 * disposes and clears the current items under a lock. It stops if the current device has no
 * firmware runtime list; otherwise it builds a fresh collection carrying the ShowLoggedValues
 * setting and swaps it in through the property setter so bindings see the new collection.
 * UpdateLiveData does nothing here, and OnDispose disposes the items on the UI dispatcher thread.
 */
using CyreZa.Core;
using Valvario.Common;
using System.Collections.ObjectModel;

namespace CyreZa
{
    public class GaugeRuntimeListViewModel : GaugeBaseViewModel
    {
        protected ObservableCollection<RuntimeListItem> _visibleRuntimes;

        public ObservableCollection<RuntimeListItem> VisibleRuntimes
        {
            get { return _visibleRuntimes; }
            set { SetProperty(ref _visibleRuntimes, value); }
        }

        /// <summary>
        /// Serialises InitGauge rebuilds; only InitGauge takes it.
        /// </summary>
        private object runtimesLock = new object();

        public GaugeRuntimeListViewModel(RuntimeListGauge gaugeConfig) : base(gaugeConfig)
        {
            _visibleRuntimes = new ObservableCollection<RuntimeListItem>();
        }

        public override void InitGauge()
        {
            lock (runtimesLock)
            {
                if (VisibleRuntimes != null)
                {
                    // Items are disposed before the clear so that none stays live after leaving
                    // the list.
                    foreach (RuntimeListItem item in VisibleRuntimes)
                    {
                        item.Dispose();
                    }
                    VisibleRuntimes?.Clear();
                }

                // Returning here leaves the list empty, skips the TitleIsVisible notification and
                // leaves _initRequired unchanged.
                if (_appController.CurrentDevice?.Firmware?.Runtimes == null)
                { return; }

                int numDisplayedRuntimes = (_appController.CurrentDevice.Firmware.Runtimes.Count - 1).LimitToRange(0, int.MaxValue);

                ObservableCollection<RuntimeListItem> visibleRuntimes = new ObservableCollection<RuntimeListItem>();

                foreach (RuntimeReference rtRef in _gaugeConfig.Runtimes)
                {
                    var item = new RuntimeListItem(rtRef);
                    item.ShowLoggedValues = ShowLoggedValues;
                    visibleRuntimes.Add(item);
                }

                // Assigning through the setter replaces the collection object, so bound views get
                // a property change rather than item events.
                VisibleRuntimes = visibleRuntimes;
            }

            RaisePropertyChanged(nameof(TitleIsVisible));

            _initRequired = false;
        }

        public override void UpdateLiveData()
        {
        }
        
        public override void OnDispose()
        {
            Factory.Logger.Log("Disposing of GaugeRuntimeListViewModel", LogLevel.Debug);
            if (VisibleRuntimes != null)
            {
                // Dispatcher.Invoke runs the clean-up synchronously on the UI thread, where a
                // WPF-bound ObservableCollection has to be modified.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (RuntimeListItem item in VisibleRuntimes)
                    {
                        item.Dispose();
                    }
                    VisibleRuntimes?.Clear();
                });
            }
        }
    }
}
