using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Valvario.Common;
using Valvario.Wpf;
using CyreZa.Core;

namespace CyreZa
{
	/// <summary>
	/// To be used to wrap a DialGauge into a usercontrol that can be added to the window
	/// </summary>
	public partial class GaugeDialView : RealtimeUserControl, IGaugeContent
	{
		private ApplicationController _appController;

		#region Data ----------------------------------

		private DialGauge _gaugeConfig;
		private GaugeDialViewModel _viewModel;

		public DialGauge GaugeConfig
		{
			get { return _gaugeConfig; }
			set { _gaugeConfig = value; }
		}
		#endregion

		// Set the last values read so we don't keep updating the same values over and over
		// (none of these will =0, so we will always be different the 1st time)
		private double _currentNeedle = double.NaN;
		private double _currentPointer = double.NaN;
		private string _currentColour1 = "";
		private string _currentColour2 = "";

		/// <summary>
		/// Public constructor adding the device to the gauge view
		/// </summary>
		public GaugeDialView(DialGauge gaugeConfig)
        {
            InitializeComponent();

			GaugeConfig = gaugeConfig;
			_viewModel = new GaugeDialViewModel(gaugeConfig);
			this.DataContext = _viewModel;

			_appController = ApplicationController.GetInstance();
        }

		/// <summary>
		/// Responsible for updating the datacontext so that bindable properties can be updated
		/// </summary>
		public void ForceRefreshContent()
		{
			_viewModel?.Refresh();
		}

		public void UpdateLiveData()
        {
			/// <remarks> Not relevant for this gauge type; see GaugeBase.UpdateLiveData </remarks>
        }

		public override void OnDispose()
		{
            _viewModel?.Dispose();
            _gaugeConfig = null;
		}

		/// <summary>
		/// WPF callback that happens when we need to draw the user interface
		/// </summary>
		protected override void OnRendering(object sender, EventArgs e)
		{
			// Rendering is skipped until OnLoaded sets _loaded.
			if (!_loaded) return;

            // Queue the Value for update to the GaugeConfig
            _viewModel?.UpdateLiveData();
            string value1String = _viewModel.RuntimeValueString1;
            string value2String = _viewModel.RuntimeValueString2;
			double curValue1 = _viewModel.RuntimeValue1;
            double curValue2 = _viewModel.RuntimeValue2;
            string curColour1 = _viewModel.RuntimeValueColour1;
            string curColour2 = _viewModel.RuntimeValueColour2;

            // Update the Value only if it has changed
            if (curValue1 != _currentNeedle || curColour1 != _currentColour1)
			{
				_currentNeedle = curValue1;

				// update the txtbox and needle vals with the string value
				tbRuntime1Value.Text = value1String;
				needle.Value = curValue1;

				if (curColour1 != _currentColour1)
				{
					// Recorded before parsing, so a bad colour string is logged once rather than
					// on every frame.
					_currentColour1 = curColour1;  // don't keep updating with the same value over and over

					SolidColorBrush chart1;
					try
					{
						chart1 = new SolidColorBrush((Color)ColorConverter.ConvertFromString(curColour1));
					}
					catch
					{
						Factory.Logger.Log("Failed to get color from string: " + curColour1, LogLevel.Warning);
						chart1 = null; //if we can't do this, don't crash!
					}

					// The previous brush is kept when the string could not be converted.
					if (chart1 != null) tbRuntime1Value.Foreground = chart1;
				}
			}

			// The second value and colour drive the symbol pointer and the top text, independently
			// of the needle.
			if (curValue2 != _currentPointer || curColour2 != _currentColour2)
			{
				_currentPointer = curValue2;

				// update the txtbox and pointer vals with the gauge type number
				tbRuntime2Value.Text = value2String;
				pointer2.Value = curValue2;

				if (curColour2 != _currentColour2)
				{
					_currentColour2 = curColour2;  // don't keep updating with the same value over and over

					SolidColorBrush chart2;
					try
					{
						chart2 = new SolidColorBrush((Color)ColorConverter.ConvertFromString(curColour2));
					}
					catch
					{
						Factory.Logger.Log("Failed to get color from string: " + curColour2, LogLevel.Warning);
						chart2 = null; //if we can't do this, don't crash!
					}

					if (chart2 != null) tbRuntime2Value.Foreground = chart2;
				}
			}

		}

		#region Event Handlers -----------------------------

		private void thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			double tempTop = _viewModel.Top + e.VerticalChange;
			// Same grid snap and limits as the other gauges, so all gauges line up on the grid.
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

			// A minimum size of 50 in each direction keeps the dial drawable.
			_viewModel.Width = width.LimitToRange(50, 10000);
			_viewModel.Height = height.LimitToRange(50, 10000);
		}

		protected override void OnLoaded(object sender, RoutedEventArgs e)
		{
			base.OnLoaded(sender, e);
			// Set after the base handler runs, so rendering starts only once the control is in the
			// tree.
			_loaded = true;
			_viewModel?.OnLoaded();
		}

		protected override void OnUnloaded(object sender, RoutedEventArgs e)
		{
			base.OnUnloaded(sender, e);
			// Cleared on unload so render callbacks stop touching controls no longer shown.
			_loaded = false;
			_viewModel?.OnUnloaded();
		}

        #endregion

    }
}
