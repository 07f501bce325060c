using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Valvario.Common;
using Valvario.Wpf;
using CyreZa.Core;

namespace CyreZa
{
    /// <summary>
    /// To be used to wrap a bar gauge (e.g. dip) into a usercontrol that can be added to the window
    /// </summary>
    public partial class GaugeBarView : RealtimeUserControl, IGaugeContent
    {

        #region Data ----------------------------------

        /// <summary>
        /// Set by drag, resize and gauge property changes; cleared at the end of every render pass.
        /// </summary>
        private bool _forceUpdate; //force a regular update in the OnRenderEvent (rather than just on change)

        private ApplicationController _appController;

        private BarGauge _gaugeConfig;
        private GaugeBarViewModel _viewModel;

        public GaugeBaseViewModel ViewModel
        {
            get { return _viewModel; }
        } 

        public BarGauge GaugeConfig
        {
            get { return _gaugeConfig; }
            set { _gaugeConfig = value; }
        }

        #endregion

        // Set the last values read so we don't keep updating the same values over and over
        // (note that NaN is never equal to anything, so we know we must update it the 1st time)
        private double _currentValue1 = double.NaN;
        /// <summary>
        /// Empty differs from any real colour string, so the first render sets the brush.
        /// </summary>
        private string _currentColour1 = "";

        /// <summary>
        /// Public constructor adding the device to the gauge view
        /// </summary>
        public GaugeBarView(BarGauge gaugeConfig)
        {
            InitializeComponent();

            GaugeConfig = gaugeConfig;
            _viewModel = new GaugeBarViewModel(gaugeConfig);
            this.DataContext = _viewModel;

            _appController = Factory.AppController;
            GaugeBase.GaugePropertiesChanged += GaugeBase_GaugePropertiesChanged;
        }

        /// <summary>
        /// Responsible for updating the datacontext so that bound properties can be updated
        /// </summary>
        public void ForceRefreshContent()
        {
            _viewModel.Refresh();
        }

        public void UpdateLiveData()
        {
            /// <remarks> Not relevant for this gauge type; see GaugeBase.UpdateLiveData </remarks>
        }

        /// <summary>
        /// WPF callback that happens when we need to draw the user interface
        /// </summary>
        protected override void OnRendering(object sender, EventArgs e)
        {
            // Nothing is drawn until the control has loaded, since GaugeOuter has no ActualHeight
            // before layout.
            if (!_loaded) return;

            double curValue1 = _viewModel.RuntimeValue1;
            string curColour1 = _viewModel.RuntimeValueColour1;

            // Update the Value only if it has changed or we are told to forceUpdate (e.g. the device re-connected)
            if (curValue1 != _currentValue1 || curColour1 != _currentColour1 || _forceUpdate)
            {
                _currentValue1 = curValue1;
                string strValue = _viewModel.RuntimeValueString1;
                tbRuntime1Value.Text = strValue;

                // Do math to convert value to gauge height
                double maxPixels = GaugeOuter.ActualHeight; //max allowed fill height
                // Maps the display range onto 0..maxPixels; with a scale of 0..100 and a 200 px
                // border, a value of 25 gives a 50 px fill.
                double pct = Mapping.Interpolate1D(curValue1, _viewModel.ScaleDisplayMin, _viewModel.ScaleDisplayMax, 0, maxPixels);
                // pass the height to the scale fill
                GaugeFill.Height = pct;
            }

            // _currentColour1 is updated only here, so the value check above still sees the colour
            // change in the same pass.
            if (curColour1 != _currentColour1 || _forceUpdate)
            {
                _currentColour1 = curColour1;  // don't keep updating with the same value over and over
                // A colour string that cannot be parsed is logged and leaves the previous
                // foreground in place.
                try
                {
                    var chart1 = new SolidColorBrush((Color)ColorConverter.ConvertFromString(curColour1));
                    tbRuntime1Value.Foreground = chart1;
                }
                catch
                {
                    Factory.Logger.Log("Failed to set Runtime colour from string: " + curColour1, LogLevel.Informative);
                }
            }

            // Cleared after both checks so a forced pass redraws value and colour once.
            _forceUpdate = false;
        }

        public override void OnDispose()
        {
            _gaugeConfig = null;
            _viewModel?.Dispose();
            _viewModel = null;
            // Unsubscribing from the static event stops it from keeping this disposed view alive.
            GaugeBase.GaugePropertiesChanged -= GaugeBase_GaugePropertiesChanged;
        }

        #region Event Handlers -----------------------------

        private void thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double tempTop = _viewModel.Top + e.VerticalChange;
            // Snaps the position to the grid before clamping; with a snap size of 10, a top of 23
            // becomes 30.
            tempTop = tempTop.RoundUp(AppConfig.GridSnapSize);

            double tempLeft = _viewModel.Left + e.HorizontalChange;
            tempLeft = tempLeft.RoundUp(AppConfig.GridSnapSize);

            // Position is kept within 0..10000 so a gauge cannot be dragged off the top or left
            // edge.
            _viewModel.Top = tempTop.LimitToRange(0, 10000);
            _viewModel.Left = tempLeft.LimitToRange(0, 10000);

            // Forces a redraw so the fill is recomputed for the new layout.
            _forceUpdate = true;
        }

        private void resizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double width = _viewModel.Width + e.HorizontalChange;
            width = width.RoundUp(AppConfig.GridSnapSize);

            double height = _viewModel.Height + e.VerticalChange;
            height = height.RoundUp(AppConfig.GridSnapSize);

            // A minimum of 50 keeps the resize grip and the gauge body usable.
            _viewModel.Width = width.LimitToRange(50, 10000);
            _viewModel.Height = height.LimitToRange(50, 10000);

            _forceUpdate = true;
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            _viewModel.OnLoaded();
        }

        protected override void OnUnloaded(object sender, RoutedEventArgs e)
        {
            base.OnUnloaded(sender, e);
            _viewModel.OnUnloaded();
        }

        // if the properties are changed (probably from a different gauge, such as applying DataConn), ensure we redraw them
        private void GaugeBase_GaugePropertiesChanged(object sender, GaugeEventArgs e)
        {
            _forceUpdate = true;
        }
        #endregion

    }
}
