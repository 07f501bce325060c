/*
 * Backs a panel that lays out one tab's gauges. It copies the tab's gauges into a bindable
 * collection, sizes the panel from gauge positions, and exposes commands to add a gauge, lock or
 * unlock all gauges, and open tab properties. The constructor subscribes to static gauge and tab
 * events: added and removed gauges rebuild the collection, and moved gauges refresh the size.
 * Dispose has to be called to unsubscribe, because static events keep subscribers reachable. All
 * four commands, and RemoveGauge, return without effect while the tab's layout is locked.
 */
using CyreZa.Core;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace CyreZa
{
    public class GaugesPanelViewModel : BindableBase, IDisposable
    {
        private IDialogs _dialogs;
        private ObservableCollection<IGauge> _gauges;
        /// <summary>
        /// The tab shown by this panel, set once in the constructor; its LayoutIsLocked flag gates
        /// every editing action.
        /// </summary>
        private IGaugeTab TabConfig { get; set; }

        public ObservableCollection<IGauge> Gauges
        {
            get { return _gauges; }
            set { SetProperty(ref _gauges, value); }
        }

        /// <summary>
        /// The inverse of the tab's layout lock.
        /// </summary>
        public bool LayoutIsEditable
        {
            get { return !TabConfig.LayoutIsLocked; }
        }

        /// <summary>
        /// Height reaches the lowest bottom edge of any gauge, and at least the lowest-starting gauge
        /// plus its own height, with 100 used when no gauge is below the top; e.g. gauges at Top 0
        /// and Top 300 with height 150 give 450.
        /// </summary>
        public double PanelHeight
        {
            get
            {
                double maxBottom = 0;
                double correspondingHeight = 100;
                double maxExtent = 0;
                // Gauges has to be filled by ShowGauges before this is read.
                foreach (IGauge item in Gauges)
                {
                    maxExtent = Math.Max(maxExtent, item.Top + item.Height);
                    if (item.Top > maxBottom)
                    {
                        maxBottom = item.Top;
                        correspondingHeight = item.Height;
                    }
                }
                return Math.Max(maxBottom + correspondingHeight +0, maxExtent);
            }
        }

        /// <summary>
        /// Mirrors PanelHeight horizontally: gauges at Left 0 width 400 and Left 200 width 100 give
        /// max(200 + 100, 400) = 400, and an empty collection gives 100.
        /// </summary>
        public double PanelWidth
        {
            get
            {
                double rightPosition = 0;
                double correspondingWidth = 100;
                double maxExtent = 0;
                foreach (IGauge item in Gauges)
                {
                    maxExtent = Math.Max(maxExtent, item.Left + item.Width);
                    if (item.Left > rightPosition)
                    {
                        rightPosition = item.Left;
                        correspondingWidth = item.Width;
                    }
                }
                return Math.Max(rightPosition + correspondingWidth + 0, maxExtent);
            }
        }

        public DelegateCommand<object> CommandAddGauge
        { get; }

        public DelegateCommand CommandLockAllGauges
        { get; }

        public DelegateCommand CommandUnlockAllGauges
        { get; }

        public DelegateCommand CommandShowTabProperties
        { get; }

        public GaugesPanelViewModel(IGaugeTab tabConfig)
        {
            _dialogs = Factory.Dialogs;
            CommandAddGauge = new DelegateCommand<object>(AddGauge);
            CommandLockAllGauges = new DelegateCommand(LockAllGauges);
            CommandUnlockAllGauges = new DelegateCommand(UnlockAllGauges);
            CommandShowTabProperties = new DelegateCommand(ShowTabProperties);
            TabConfig = tabConfig;

            // These events are static, so this panel is notified about gauges and tabs everywhere,
            // not only its own.
            GaugeBase.GaugePositionChanged += GaugeBase_GaugePositionChanged;
            GaugeTab.GaugeAdded += GaugeTab_GaugeAdded;
            GaugeTab.GaugeRemoved += GaugeTab_GaugeRemoved;
        }

        public void ShowGauges()
        {
            // The collection is a snapshot of the tab's list, so later tab changes need another
            // ShowGauges call, which the add and remove handlers make.
            Gauges = new ObservableCollection<IGauge>(TabConfig.Gauges);

            RaisePropertyChanged("PanelHeight");
            RaisePropertyChanged("PanelWidth");
        }

        private void UnlockAllGauges()
        {
            // Lock and unlock are both refused while the whole layout is locked, so per-gauge
            // locks cannot be changed then.
            if (TabConfig.LayoutIsLocked)
            { return; }

            foreach (IGauge gauge in TabConfig.Gauges)
            {
                gauge.IsLocked = false;
            }
        }

        private void LockAllGauges()
        {
            if (TabConfig.LayoutIsLocked)
            { return; }

            foreach (IGauge gauge in TabConfig.Gauges)
            {
                gauge.IsLocked = true;
            }
        }

        private void GaugeBase_GaugePositionChanged(object sender, GaugeEventArgs e)
        {
            // The sender is not checked, so a gauge moving on any tab recalculates this panel's
            // size.
            RaisePropertyChanged(nameof(PanelHeight));
            RaisePropertyChanged(nameof(PanelWidth));
        }

        private void AddGauge(object gaugeType)
        {
            if (TabConfig == null) { return; }

            if (TabConfig.LayoutIsLocked)
            { return; }

            if (TabConfig.TabPanel == null)
            { return; }

            // The command parameter has to be exactly a GaugeTypes value; anything else is logged
            // and ignored.
            if (gaugeType.GetType() != typeof(GaugeTypes))
            {
                Factory.Logger.Log("Can't cast object of type " + gaugeType.GetType() + " to GaugeTypes.", LogLevel.Informative);
                return;
            }

            // The mouse position relative to the tab panel gives the new gauge's placement, with Y
            // and X passed in that order.
            Point pos = Mouse.GetPosition(TabConfig.TabPanel as UIElement);

            IGauge newGauge = Factory.CreateGauge(TabConfig, (GaugeTypes)gaugeType, "New " + gaugeType, pos.Y, pos.X);

            if (newGauge == null)
            {
                Factory.Logger.Log("New gauge returned as null.", LogLevel.Informative);
                return;
            }

            // New gauges start unlocked.
            newGauge.IsLocked = false;

            // The gauge is added to the tab only when the properties dialog returns true;
            // otherwise it is dropped.
            if (_dialogs.ShowGaugeProperties(newGauge))
            {
                TabConfig.AddGauge(newGauge);
                Factory.Logger.Log("New " + newGauge.GaugeType + " gauge created.", LogLevel.Informative);
                ShowGauges();
                // The layout is flagged as unsaved only after the gauge has been added.
                TabConfig?.ParentLayout?.MarkAsUnsaved();

                newGauge.RaiseGaugePropertiesChangedEvent();
            }
        }

        /// <summary>
        /// Removes the gauge from this panel's collection only, not from the tab, so a later
        /// ShowGauges brings it back.
        /// </summary>
        public void RemoveGauge(IGauge gaugeToRemove)
        {
            if (TabConfig.LayoutIsLocked)
            { return; }

            Gauges.Remove(gaugeToRemove);
            RaisePropertyChanged("Gauges");
        }

        private void ShowTabProperties()
        {
            if (TabConfig.LayoutIsLocked)
            { return; }

            // GaugesViewModel.Layout is read statically when the dialog opens.
            _dialogs.ShowGaugeTabProperties(TabConfig, GaugesViewModel.Layout);
        }

        /// <summary>
        /// Any tab's add or remove event rebuilds this panel from its own tab.
        /// </summary>
        private void GaugeTab_GaugeRemoved(object sender, GaugeEventArgs e)
        {
            ShowGauges();
        }

        private void GaugeTab_GaugeAdded(object sender, GaugeEventArgs e)
        {
            ShowGauges();
        }

        /// <summary>
        /// Only the static event subscriptions are released; the commands and collection are left
        /// as they are.
        /// </summary>
        public void Dispose()
        {
            GaugeBase.GaugePositionChanged -= GaugeBase_GaugePositionChanged;
            GaugeTab.GaugeAdded -= GaugeTab_GaugeAdded;
            GaugeTab.GaugeRemoved -= GaugeTab_GaugeRemoved;
        }
    }
}
