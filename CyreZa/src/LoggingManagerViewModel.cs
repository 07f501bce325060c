/*
 * Keeps a bindable copy of the data logger's open log files and sends menu commands either to the
 * logger or to the selected file. The list is rebuilt on OnLoaded and each time the logger raises
 * LogFileListChanged, and every rebuild clears the selection. Changing the selection re-raises the
 * two enable flags the view reads, and each command that needs a file does nothing while none is
 * selected. The list-change handler is attached in the constructor and again on navigation to, and
 * detached on navigation away, so the list stops following the logger while the view is navigated
 * away.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using CyreZa.Core;
using static CyreZa.Core.Factory;
using System.Collections.ObjectModel;

namespace CyreZa
{
	/// <summary>
	/// Lists the open log files and runs the commands that act on the selected one.
	/// </summary>
	public class LoggingManagerViewModel : BindableBase, INavigationAware
	{
		#region props
		/// <summary>
		/// The logger is taken from Factory.DataLogger once in the constructor, and all commands
		/// and event subscriptions go through this one instance.
		/// </summary>
		private DataLogging _logging;

		ObservableCollection<LogFile> _logFiles;
		/// <summary>
		/// This is replaced as a whole by RefreshLogFileList and never edited in place here, so it
		/// is a snapshot of the logger's list as of the last refresh.
		/// </summary>
		public ObservableCollection<LogFile> LogFiles
		{
			get => _logFiles;
			set 
			{ 	
				SetProperty(ref _logFiles, value);
			}
		}

		LogFile _selectedLog;
		/// <summary>
		/// Setting the selection notifies CanSaveLog and LogFileContextMenuEnabled, because both
		/// are computed from it and have no setters of their own.
		/// </summary>
		public LogFile SelectedLogFile
		{
			get => _selectedLog;
			set
			{
				SetProperty(ref _selectedLog, value);
				RaisePropertyChanged(nameof(CanSaveLog));
				RaisePropertyChanged(nameof(LogFileContextMenuEnabled));
			}
		}

        /// <summary>
        /// This is true whenever any file is selected; the file's own state is not checked.
        /// </summary>
        public bool CanSaveLog
        {
            get
            {
                if (SelectedLogFile != null)
                    return true;
                else
                    return false;
            }
        }

        public bool LogFileContextMenuEnabled
        {
            get
            {
                // The context menu needs a non-empty list and a selection.
                if (LogFiles.Count > 0 && SelectedLogFile != null)
                    return true;
                else
                    return false;
            }
        }

		public DelegateCommand CommandOpenLogFile { get; }
        public DelegateCommand CommandImportLogFromCsv { get; }
        public DelegateCommand CommandLoadLog { get; }
        public DelegateCommand CommandLoadLogAsOverlay { get; }
        public DelegateCommand CommandSaveLogFileAs { get; }
        public DelegateCommand CommandExportAsCsv { get; }
		public DelegateCommand CommandCloseLogFile { get; }
		public DelegateCommand CommandShowLogProperties { get; }

		#endregion

		#region cosntructor ========================================================================

		public LoggingManagerViewModel()
		{
			_logging = Factory.DataLogger;
			CommandOpenLogFile = new DelegateCommand(OpenLogFile);
			CommandImportLogFromCsv = new DelegateCommand(ImportLogFromCsv);
            CommandLoadLog = new DelegateCommand(LoadLogFile);
            CommandLoadLogAsOverlay = new DelegateCommand(LoadLogAsOverlay);
            CommandSaveLogFileAs = new DelegateCommand(SaveLogFileAs);
            CommandExportAsCsv = new DelegateCommand(ExportAsCsv);
			CommandCloseLogFile = new DelegateCommand(CloseLogFile);
			CommandShowLogProperties = new DelegateCommand(ShowLogProperties);

			// Subscribed here and again in OnNavigatedTo, which removes the handler first so it is
			// never attached twice.
			_logging.LogFileListChanged += OnLogFileListChanged;

		}

		#endregion

		private void OpenLogFile()
		{
			_logging.OpenLogFile();
		}

		private void ImportLogFromCsv()
        {
			_logging.ImportLogFromCsv();
		}

        /// <summary>
        /// Load and close hand the selected file to the logger, while open and import act on the
        /// logger alone and need no selection.
        /// </summary>
        private void LoadLogFile()
        {
            if (SelectedLogFile == null)
                return;

			_logging.LoadLogFile(SelectedLogFile);
		}

        /// <summary>
        /// Overlay, save-as, CSV export and properties act on the selected log file.
        /// </summary>
        private void LoadLogAsOverlay()
        {
			if(SelectedLogFile == null)
				return;

			SelectedLogFile.LoadAsOverlay();
        }


        private void SaveLogFileAs()
        {
            if (SelectedLogFile == null)
                return;

            SelectedLogFile.SaveAs();
        }

        private void ExportAsCsv()
        {
            if (SelectedLogFile == null)
                return;

            SelectedLogFile.ExportAsCsv();
        }

		private void ShowLogProperties()
		{
			if (SelectedLogFile == null)
				return;

			SelectedLogFile.ShowProperties();
		}

		private void CloseLogFile()
		{
			if (SelectedLogFile == null)
				return;

			_logging.CloseLogFile(SelectedLogFile);
		}

		private void RefreshLogFileList()
		{

			// A fresh collection is built and swapped in so the binding sees one change. The
			// selection is cleared because it may point at a file that is now gone.
			ObservableCollection<LogFile> tmpLogFiles = new ObservableCollection<LogFile>();
			foreach (var log in _logging.LogFiles)
			{
				tmpLogFiles.Add(log);
			}
			LogFiles = tmpLogFiles;
			SelectedLogFile = null;
		}

		private void OnLogFileListChanged(object sender, LogFileEventArgs e)
		{
			RefreshLogFileList();
		}

		//============================================  
		// Navigation Members  
		//============================================

		public bool IsNavigationTarget(NavigationContext navigationContext)
		{
			return true;
		}

		public void OnNavigatedFrom(NavigationContext navigationContext)
		{
			// unsubscribe from events here.
			_logging.LogFileListChanged -= OnLogFileListChanged;
			_logging.LogFileOpened -= OnLogFileOpened;
		}

		/// <summary>
		/// Removing each handler before adding it keeps a single subscription, even after the
		/// constructor's subscription or repeated navigation.
		/// </summary>
		public void OnNavigatedTo(NavigationContext navigationContext)
		{
			_logging.LogFileListChanged -= OnLogFileListChanged;
			_logging.LogFileListChanged += OnLogFileListChanged;

			_logging.LogFileOpened -= OnLogFileOpened;
			_logging.LogFileOpened += OnLogFileOpened;
		}

        private void OnLogFileOpened(object sender, LogFileEventArgs e)
        {
        }

		public void OnLoaded()
		{
			RefreshLogFileList();
		}

		public void OnUnloaded()
		{
			// nothing
		}


	}
}
