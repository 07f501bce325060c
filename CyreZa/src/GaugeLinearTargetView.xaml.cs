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
	/// To be used to wrap a linear gauge into a user control that can be added to the window
	/// </summary>
	public partial class GaugeLinearTargetView : RealtimeUserControl, IGaugeContent   
	{
		private ApplicationController _appController;


		#region Data ----------------------------------

		private TargetGauge _gaugeConfig;
		private GaugeLinearTargetViewModel _viewModel;

		public GaugeBaseViewModel ViewModel
		{
			get { return _viewModel; }
		} 

		public TargetGauge GaugeConfig
		{
			get { return _gaugeConfig; }
			set { _gaugeConfig = value; }
		}
		#endregion

		// Set the last values read so we don't keep updating the same values over and over
		// (none of these will =0, so we will always be different the 1st time)
		private double _currentValue1 = double.NaN;
		private double _currentValue2 = double.NaN;
		private string _currentColour1 = "";
		private string _currentColour2 = "";

		/// <summary>
		/// Public constructor adding the device to the gauge view
		/// </summary>
		public GaugeLinearTargetView(TargetGauge gaugeConfig)
        {
            InitializeComponent();

			GaugeConfig = gaugeConfig;
			_viewModel = new GaugeLinearTargetViewModel(gaugeConfig);
			this.DataContext = _viewModel;

			_appController = ApplicationController.GetInstance();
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
        }

		/// <summary>
		/// WPF callback that happens when we need to draw the user interface
		/// </summary>
		protected override void OnRendering(object sender, EventArgs e)
		{
			if (!_loaded) return;

			double curValue1 = _viewModel.RuntimeValue1;
			string curColour1 = _viewModel.RuntimeValueColour1;

			double curValue2 = _viewModel.RuntimeValue2;
			string curColour2 = _viewModel.RuntimeValueColour2;

			// The bar spans from value 1 to value 2, so a change in either value redraws both
			// ends.
			bool valueChanged = curValue1 != _currentValue1 || curValue2 != _currentValue2;

			// Update the Value only if it has changed
			if (valueChanged || curColour1 != _currentColour1)
			{
				_currentValue1 = curValue1;

				// update the txtbox and pointer vals with the gauge type number
				string s = _viewModel.RuntimeValueString1;
				tbRuntime1Value.Text = s;				
				pointer1.Value = curValue1;

				// Value 1 is the bar start and value 2 below is its end.
				barPointer.BarPointerStart = curValue1;
			}
			
			if (curColour1 != _currentColour1)
			{
				// Recorded before parsing, so an invalid string is logged once and not on every
				// frame.
				_currentColour1 = curColour1; // don't keep updating with the same value over and over

				SolidColorBrush chart1;
				try
				{
					chart1 = new SolidColorBrush((Color)ColorConverter.ConvertFromString(curColour1));
				}
				catch
				{
					Factory.Logger.Log("Failed to set Runtime colour from string: " + curColour1, LogLevel.Informative);
					// The existing foreground stays when the string cannot be converted.
					chart1 = null; //if we can't do this, don't crash!
				}

				if (chart1 != null) tbRuntime1Value.Foreground = chart1;
			}
			
			if (valueChanged || curColour2 != _currentColour2)
			{
				_currentValue2 = curValue2;

				// update the txtbox and pointer vals with the gauge type number
				string s = _viewModel.RuntimeValueString2;
				tbRuntime2Value.Text = s;
				pointer2.Value = curValue2;

				// Set together with BarPointerStart from the same valueChanged test, so the bar
				// ends never get out of step.
				barPointer.Value = curValue2;
			}

			if (curColour2 != _currentColour2)
			{
				_currentColour2 = curColour2; // don't keep updating with the same value over and over

				SolidColorBrush chart2;
				try
				{
					chart2 = new SolidColorBrush((Color)ColorConverter.ConvertFromString(curColour2));
				}
				catch
				{
					Factory.Logger.Log("Failed to set Runtime colour from string: " + curColour2, LogLevel.Informative);
					chart2 = null; //if we can't do this, don't crash!
				}

				if (chart2 != null) tbRuntime2Value.Foreground = chart2;
			}
		}

		public override void OnDispose()
		{
            // Dropping the config and view model references after dispose; later render calls are
            // prevented only through _loaded.
            _gaugeConfig = null;
            _viewModel?.Dispose();
            _viewModel = null;
		}

		#region Event Handlers -----------------------------
		private void thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			double tempTop = _viewModel.Top + e.VerticalChange;
			// Rounds up to the grid snap size before clamping to 0..10000.
			tempTop = tempTop.RoundUp(AppConfig.GridSnapSize);

			double tempLeft = _viewModel.Left + e.HorizontalChange;
			tempLeft = tempLeft.RoundUp(AppConfig.GridSnapSize);

			_viewModel.Top = tempTop.LimitToRange(0, 10000);
			_viewModel.Left = tempLeft.LimitToRange(0, 10000);
		}

		private void resizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			double width = _viewModel.Width + e.HorizontalChange;
			width = width.RoundUp(AppConfig.GridSnapSize);

			double height = _viewModel.Height + e.VerticalChange;
			height = height.RoundUp(AppConfig.GridSnapSize);

			// Width and height never go below 50 or above 10000.
			_viewModel.Width = width.LimitToRange(50, 10000);
			_viewModel.Height = height.LimitToRange(50, 10000);
		}

		protected override void OnLoaded(object sender, RoutedEventArgs e)
		{
			base.OnLoaded(sender, e);
			_viewModel.OnLoaded();
			// Set after the view model's OnLoaded, so the first render sees a loaded view model.
			_loaded = true;
		}

		protected override void OnUnloaded(object sender, RoutedEventArgs e)
		{
			base.OnUnloaded(sender, e);
			// Cleared before the view model unloads, so no render pass reads it afterward.
			_loaded = false;
			_viewModel.OnUnloaded();
		}

        #endregion
    }
}
