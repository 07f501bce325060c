/*
 * Displays one numeric gauge as a movable, resizable tile whose text and colour come from a view
 * model built from the gauge configuration. On each rendering frame, OnRendering compares the view
 * model's runtime string and colour with cached copies and touches the TextBlock only when one of
 * them changed, turning the colour string into a brush. Loaded and Unloaded toggle the base
 * class's _loaded flag, which gates rendering, and forward to the view model. OnDispose releases
 * the view model and the configuration.
 */
using Valvario.Common;
using Valvario.CAN;
using CyreZa.Core;
using Valvario.Wpf;
using System;
using System.Windows;
using System.Windows.Media;

namespace CyreZa
{
    /// <summary>
    /// Interaction logic for GaugeNumericView.xaml
    /// </summary>
    public partial class GaugeNumericView : RealtimeUserControl, IGaugeContent
    {
        ApplicationController _appController;

		NumericGauge _gaugeConfig;
		public NumericGauge GaugeConfig { get => _gaugeConfig; set => _gaugeConfig = value; }
        GaugeNumericViewModel _viewModel;
        public GaugeBaseViewModel ViewModel => _viewModel;

        // React to RuntimeValue changes, rather than update repetitively at 60FPS from OnRendering.
        string _currentValue = "";
        string _currentColour = "";

		public GaugeNumericView(NumericGauge gaugeConfig)
        {
            InitializeComponent();

			GaugeConfig = gaugeConfig;
            _viewModel = new GaugeNumericViewModel(gaugeConfig);
            DataContext = _viewModel;
            _appController = ApplicationController.GetInstance();
        }

        public void ForceRefreshContent()
        {
            _viewModel?.Refresh();
        }
        public void UpdateLiveData() { }

        protected override void OnRendering(object? sender, EventArgs e)
        {
            // Frames are skipped while the control is not loaded, as tracked by OnLoaded and
            // OnUnloaded.
            if (!_loaded)
                return;

            var newValue = _viewModel.RuntimeValueString;
            var newColour = _viewModel.RuntimeValueColour;
            // The text is rewritten when either value changed, so a colour-only change also
            // reassigns the same text.
            if (newValue != _currentValue || newColour != _currentColour)
            {
                _currentValue = newValue;
                tbRuntimeValue.Text = newValue;
            }
            // The colour cache is updated before the conversion is tried, so an unparseable colour
            // string is logged once and not retried every frame until the string changes.
            if (newColour != _currentColour)
            {
                _currentColour = newColour;
                try
                {
                    // ColorConverter accepts named colours and hex forms such as #FF0000; any
                    // other string throws and lands in the catch, which leaves the previous
                    // foreground in place.
                    var c = new SolidColorBrush((Color)ColorConverter.ConvertFromString(newColour));
                    tbRuntimeValue.Foreground = c;
                }
                catch
                {
                    Factory.Logger.Log("Failed to set Runtime colour from string: " + newColour, Valvario.Common.LogLevel.Error);
                }
            }
        }

        public override void OnDispose()
        {
            _viewModel?.Dispose();
            _viewModel = null;
            _gaugeConfig = null;
        }

        private void thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The drag delta is added to the current position, snapped with RoundUp to
            // AppConfig.GridSnapSize, and then limited to 0 to 10000.
            double newTop = (_viewModel.Top + e.VerticalChange).RoundUp(AppConfig.GridSnapSize);
            double newLeft = (_viewModel.Left + e.HorizontalChange).RoundUp(AppConfig.GridSnapSize);
            _viewModel.Top = newTop.LimitToRange(0, 10000);
            _viewModel.Left = newLeft.LimitToRange(0, 10000);
        }

        private void resizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newWidth = (_viewModel.Width + e.HorizontalChange).RoundUp(AppConfig.GridSnapSize);
            double newHeight = (_viewModel.Height + e.VerticalChange).RoundUp(AppConfig.GridSnapSize);
            // Size uses the same snapping as position, but with a lower bound of 50 instead of 0.
            _viewModel.Width = newWidth.LimitToRange(50, 10000);
            _viewModel.Height = newHeight.LimitToRange(50, 10000);
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            _viewModel?.OnLoaded();
            // _loaded is set only after the view model's OnLoaded, and OnUnloaded clears it before
            // the view model is told, so rendering starts after that preparation and stops before
            // it is undone.
            _loaded = true;
        }
        protected override void OnUnloaded(object sender, RoutedEventArgs e)
        {
            base.OnUnloaded(sender, e);
            _loaded = false;
            _viewModel?.OnUnloaded();
        }
    }
}
