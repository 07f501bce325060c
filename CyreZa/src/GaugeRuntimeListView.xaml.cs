/*
 * Shows a runtime-list gauge tile bound to a view model built from the gauge configuration, which
 * receives live data only when UpdateLiveData is called rather than on every frame. The tile is
 * dragged and resized with the same grid snapping as the other gauge views. Dispose, which the
 * finalizer also calls, releases the view model once.
 */
using Valvario.Common;
using CyreZa.Core;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CyreZa
{
	public partial class GaugeRuntimeListView : UserControl, IGaugeContent, IDisposable
	{
		public bool disposed = false;

		GaugeRuntimeListViewModel _viewModel;
        public GaugeBaseViewModel ViewModel => _viewModel;

		public GaugeRuntimeListView(RuntimeListGauge gaugeConfig)
		{
			InitializeComponent();
			_viewModel = new GaugeRuntimeListViewModel(gaugeConfig);
			DataContext = _viewModel;
		}

        ~GaugeRuntimeListView()
		{
			// The finalizer reuses Dispose, and the disposed flag stops a second disposal if
			// Dispose already ran.
			Dispose();
		}

		public void ForceRefreshContent()
		{
			_viewModel?.Refresh();
		}
		public void UpdateLiveData()
		{
			_viewModel?.UpdateLiveData();
		}

		public void Dispose()
		{
			if (!disposed)
			{
				_viewModel?.Dispose();
				// Clearing the field makes later null-conditional calls such as Refresh,
				// UpdateLiveData and OnLoaded do nothing.
				_viewModel = null;
				disposed = true;
			}
		}

		private void RuntimeList_Loaded(object sender, RoutedEventArgs e)
		{
			_viewModel?.OnLoaded();
		}
		private void RuntimeList_Unloaded(object sender, RoutedEventArgs e)
		{
			_viewModel?.OnUnloaded();
		}

		private void thumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			double newTop = (_viewModel.Top + e.VerticalChange).RoundUp(AppConfig.GridSnapSize);
			double newLeft = (_viewModel.Left + e.HorizontalChange).RoundUp(AppConfig.GridSnapSize);
			_viewModel.Top = newTop.LimitToRange(0, 10000);
			_viewModel.Left = newLeft.LimitToRange(0, 10000);
		}

		private void resizeGrip_DragDelta(object sender, DragDeltaEventArgs e)
		{
			double newWidth = (_viewModel.Width + e.HorizontalChange).RoundUp(AppConfig.GridSnapSize);
			double newHeight = (_viewModel.Height + e.VerticalChange).RoundUp(AppConfig.GridSnapSize);
			_viewModel.Width = newWidth.LimitToRange(50, 10000);
			_viewModel.Height = newHeight.LimitToRange(50, 10000);
		}
	}
}
