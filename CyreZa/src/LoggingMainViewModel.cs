/*
 * Backs the main logging page. Its tabs are rebuilt from the logging layout and filtered by the
 * device of the loaded log file or the connected device. Add, edit and delete open dialogs; when
 * one succeeds, the layout is flagged for saving and the tabs are rebuilt. Logging and device
 * events reset the slice cursor and the shared X range through the dispatcher. Loaded and unloaded
 * track visibility so that a rebuild requested while the page was hidden runs when it is shown
 * again.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using CyreZa.Core;
using CyreZa.Core.Languages;
using static CyreZa.Core.Factory;
using SciChart.Data.Model;
using SciChart.Data.Numerics;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using Valvario.Common;

namespace CyreZa
{
	public class LoggingMainViewModel : BaseLoggingViewModel, INavigationAware
	{
		//========================================================================
		// Props
		//========================================================================


		#region props ========================================================================

		private string _activeDeviceText;

		ObservableCollection<LoggingTab> _tabItems;
		public ObservableCollection<LoggingTab> TabItems
		{
			get => _tabItems;
			set
			{
				SetProperty(ref _tabItems, value);
			}
		}

		LoggingTab _currentTab;
		public LoggingTab CurrentTab
		{
			get => _currentTab;
			set
			{
				SetProperty(ref _currentTab, value);
			}
		}

		/// <summary>
		/// The setter writes straight into the logging config and rebuilds the tabs at once, so
		/// toggling it immediately changes which tabs are listed.
		/// </summary>
		public bool ShowAllTabs
		{
			get => _logging.Config.ShowAllTabs;
			set 
			{
				_logging.Config.ShowAllTabs = value;
                RaisePropertyChanged(nameof(ShowAllTabs));
                ShowTabs();
            }
		}

		public string ActiveDeviceText
		{
			get => _activeDeviceText;
			set
			{
				SetProperty(ref _activeDeviceText, value);
			}
		}

		public DoubleRange TotalDataRange
		{
			get => _totalDataRange;
			set
			{
				SetProperty(ref _totalDataRange, value);
			}
		}

		public DelegateCommand CommandAddTab { get; }
		public DelegateCommand CommandDeleteTab { get; }
		public DelegateCommand CommandEditTab { get; }
		#endregion

		/// <summary>
		/// Starts as true so the first OnLoaded builds the tabs; ShowTabs clears it again.
		/// </summary>
		private bool _loadRequired = true;
		/// <summary>
		/// Before any data arrives, the range covers the last LiveVisibleRange span, ending at 0.
		/// </summary>
		private DoubleRange _totalDataRange = new DoubleRange(-Factory.DataLogger.LiveVisibleRange, 0);

        //========================================================================
        // Constructor and Init
        //========================================================================

        public LoggingMainViewModel() : base()
		{
			CommandAddTab = new DelegateCommand(AddTab);
			CommandDeleteTab = new DelegateCommand(DeleteTab);
			CommandEditTab = new DelegateCommand(EditTab);
		}

		//============================================  
		// Tabs
		//============================================

		public void ShowTabs()
		{
			// A new collection is assigned on every call rather than the old one being cleared.
			TabItems = new ObservableCollection<LoggingTab>();
			DataLogger.LoadLoggingLayout(null);
			var layout = DataLogger.Layout;

			if (layout == null)
				return;

            // The loaded log file's device takes priority over the connected device.
            var deviceName = _logging.LoadedLogFile?.TargetDeviceName ?? _appController.CurrentDevice?.DeviceType.ToString();

            if (deviceName == null && Factory.AppController.CurrentAppState == ApplicationStates.CanStudioOpen)
                deviceName = "_CanStudio_";

            // A tab is listed when all tabs are requested, when no device name is available, or
            // when its Device matches. For example, a "_CanStudio_" tab appears only while
            // CanStudio is open or all tabs are shown.
            foreach (ILoggingTab tab in layout?.Tabs)
			{
				// Add only the tabs relevant for the reading/selected device.
				if (ShowAllTabs || !deviceName.HasData() || tab.Device == deviceName)
				{
					TabItems.Add(tab as LoggingTab);
					tab.Show(false);
				}
			}

			// When no single device filters the list, the label shows the All text.
			if (ShowAllTabs || !deviceName.HasData())
				deviceName = StringsGeneral.All;

            ActiveDeviceText = StringsGeneral.Device + ": " + deviceName;

            if (TabItems.Count > 0)
			{
				// The first remaining tab becomes current; with none, CurrentTab keeps its old
				// value.
				CurrentTab = TabItems.First();

			}
			_loadRequired = false;
		}


		private void DeleteTab()
		{
			if (CurrentTab == null)
				return;

			LoggingLayout layout = DataLogging.Instance().Layout;

			if (layout == null)
				return;

			// Removal needs the user's confirmation, and the tabs are rebuilt only when the tab
			// really was in the layout's list.
			if (Factory.Dialogs.AskQuestion("Delete Tab", $"{StringsGeneral.DeleteTab}: {CurrentTab.Name}?", "OK", "Cancel") == true)
			{
				if (layout != null && layout.Tabs?.Remove(CurrentTab) == true)
				{
					layout.SaveRequired = true;
					ShowTabs();
				}
			}
		}

		private void AddTab()
		{
			var layout = Factory.DataLogger.Layout;

			if (layout == null)
				return;

			// Passing null asks the dialog for a new tab. Only a true result marks the layout for
			// saving and rebuilds the tabs.
			if (Factory.Dialogs.ShowLoggingTabProperties(null, layout) == true)
			{
				layout.SaveRequired = true;
				ShowTabs();
			}
		}

		private void EditTab()
		{
			if (CurrentTab == null)
				return;

			var layout = Factory.DataLogger.Layout;

			if (layout == null)
				return;

			if (Factory.Dialogs.ShowLoggingTabProperties(CurrentTab, layout) == true)
			{
				layout.SaveRequired = true;
				ShowTabs();
			}
		}

		//============================================  
		// INavigationAware
		//============================================

		public void OnNavigatedTo(NavigationContext navigationContext)
        {
			ShowTabs();
		}

        public bool IsNavigationTarget(NavigationContext navigationContext)
		{
			return true;
		}

		public void OnNavigatedFrom(NavigationContext navigationContext)
		{
		}

		protected override void OnNewDeviceLoaded(object sender, DeviceEventArgs e)
		{
			if (e.Device != null)
			{
				_loadRequired = true;
				// May not be allowed to update gui since this event could come from a non-gui thread.
				Factory.RunDispatcherAction(ShowTabs);
			}
		}



		protected override void OnLoggingStarted(object sender, LoggingEventArgs e)
		{
			SlicePosition = 0;
		}

		/// <summary>
		/// The cursor is placed at posPercent of the way from tMin to tMax, where 0 to 100 spans
		/// the range. The shared view and the total range are both set to tMin..tMax on the
		/// dispatcher.
		/// </summary>
		public void ResetLoggingView(double posPercent, double tMin, double tMax)
		{
			Factory.RunDispatcherAction(() =>
			{
                var pos = Mapping.Interpolate1D(posPercent, 0, 100.0, tMin, tMax);

                SlicePosition = pos;
                SharedXVisibleRange = new DoubleRange(tMin, tMax);
                TotalDataRange = new DoubleRange(tMin, tMax);
            });

		}

		protected override void OnLoggingStopped(object sender, LoggingEventArgs e)
		{
			// After recording, the view covers 0 to the recorded length, with the cursor 5 percent
			// in.
			ResetLoggingView(5.0, 0, e.Seconds);
		}

		protected override void OnLoggingFileLoaded(object sender, LogFileEventArgs e)
		{
			//Prep for the view being loaded. 
			_loadRequired = true;

			//If this is loaded before logging view is loaded, everything will load by default - so don't get ahead of yourself here.
			//This could get a lot of island modes, because any strange order of operations could take this out of scope. 
			//Because the screen would otherwise load BEFORE the log file, however, it is better to have an edge case like this slip.
			//It will work like normal if the screen is also loaded.
			if (Factory.AppController.CurrentAppState != ApplicationStates.LogFileOpen)
			{
				// Runs synchronously on the dispatcher, so the tabs exist before the view range is
				// reset below.
				Factory.RunDispatcherActionAndWait(ShowTabs);
			}
			// With no log file, a 10-second range is used.
			double tMax = 10;

			if (e.LogFile != null)
            {
				tMax = e.LogFile.Duration;
			}
			
			ResetLoggingView(5.0, 0, tMax);
		}

		public override void OnLoaded()
		{
			_isLoaded = true;
			// Builds the tabs now if a rebuild was requested while the page was hidden.
			if (_loadRequired)
			{
				ShowTabs();
			}
		}

		public override void OnUnloaded()
		{
			_isLoaded = false;
		}
	}
}
