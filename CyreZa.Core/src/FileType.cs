/*
 * Describes one kind of file the application opens and saves: its extensions, the dialog filter
 * built from them, and the paths remembered between uses. Open and save dialogs run through the
 * dispatcher. On success they set FullPath, which resolves and normalises the path, records its
 * folder for the session and stores it under Paths in AppConfig. InitialDirectory prefers the
 * session folder, then the configured initial folder, then the folder of the last stored path.
 * File-closed and device-closed handlers clear the current path.
 */
using Valvario.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreZa.Core
{
	public class FileType : IFileType
	{
		public FileClasses FileClass { get; private set; }
		public string Label { get; private set; }
		public string Extension
		{
			get
			{
				string result = "";
				// Example: extensions 'csv' and 'txt' give '*.csv, *.txt'; Filter builds the same
				// list.
				foreach (string ext in _extensions)
				{
					if (result.HasData())
						result += ", *." + ext;
					else
						result += "*." + ext;
				}
				return result;
			}
		}
		public string ExtensionWithoutDot => _extensions.FirstOrDefault("");
		public string Filter
		{
			get
			{
				string result = "";
				foreach (string ext in _extensions)
				{
					if (result.HasData())
						result += ", *." + ext;
					else
						result += "*." + ext;
				}
				// Label 'Log' with those extensions gives 'Logs (*.csv, *.txt)|*.csv;*.txt'. This
				// is the description|pattern form the dialogs expect, with semicolons between
				// patterns.
				return Label + "s" + $" ({result})|{result.Replace(", ", ";")}";
			}
		}
		public string FileName => System.IO.Path.GetFileName(_fullPath);
		public string InitialDirectory
		{
			get
			{
				if (_lastDirectory.HasData())
					return _lastDirectory;

				string result = AppConfig.Read("Paths", _shortName + "InitDir", _defualtInitDir);
				if (result.HasData() == false) // try last path instead
				{
					result = System.IO.Path.GetDirectoryName(
						AppConfig.Read("Paths", _shortName + "LastPath", _defaultLastPath));
				}
				return result;
			}
			set
			{
				// The setter only writes config, so while a session folder exists the getter still
				// returns that folder.
				AppConfig.Write("Paths", _shortName + "InitDir", value);
			}
		}

		public string LastDirectory { get => _lastDirectory; set => _lastDirectory = value; }
		public string FullPath
		{
			get => _fullPath;
			protected set
			{
				// Order matters: the directory and the stored path are both taken from the
				// resolved, normalised form.
				_fullPath = Factory.Files.ResolvePath(value);
				_fullPath = Factory.Files.NormalisePath(_fullPath);
				_lastDirectory = System.IO.Path.GetDirectoryName(_fullPath);
				AppConfig.Write("Paths", _shortName + "LastPath", _fullPath);
			}
		}

		public bool PathIsValid
		{
			get
			{
				// Only the containing folder is checked, not the file itself.
				return _fullPath.HasData()
					&& System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(_fullPath));
			}
		}



		private List<string> _extensions = new List<string>();
		private string _shortName;
		private string _fullPath;
		private string _lastDirectory;
		private string _defualtInitDir;
		private string _defaultLastPath;

		public FileType(FileClasses fileClass, string label, string extension,
			string shortName, string defaultInitDirectory = null, string defaultLastPath = null)
		{
			FileClass = fileClass;
			_shortName = shortName;
			Label = label;
			// Splits on ';' or ',' and trims spaces and leading dots, so '.csv; txt' stores 'csv'
			// and 'txt'.
			var extensions = extension.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var ext in extensions)
				_extensions.Add(ext.Trim().TrimStart('.'));
			_defualtInitDir = defaultInitDirectory;
			_defaultLastPath = defaultLastPath;

			// Subscribing to static events keeps each instance reachable from those events.
			FileHandler.FileClosedEvent += FileHandler_FileClosedEvent;
			ValvarioDeviceBase.DeviceClosed += DeviceBase_DeviceClosed;
		}

		public bool OpenFileDialog()
		{
			bool opened = false;
			// The dialog runs through the dispatcher and this call waits for it, so opened is set
			// before it is returned.
			Factory.RunDispatcherActionAndWait(() =>
			{
				OpenFileDialog ofd = new OpenFileDialog();
				ofd.Title = "Open " + Label;
				ofd.Filter = Filter;
				ofd.InitialDirectory = InitialDirectory;
				ofd.Multiselect = false;
				ofd.CheckFileExists = true;
				if (ofd.ShowDialog() == true)
				{
					FullPath = ofd.FileName;
					opened = true;
				}
			});
			return opened;
		}

		public bool SaveFileDialog(string fileName = null, string extension = null)
		{
			bool save = false;
			Factory.RunDispatcherActionAndWait(() =>
			{
				// Without a name, the dialog is prefilled with the current file's name. That name
				// is empty once a close event has cleared the path.
				if (fileName == null)
					fileName = FileName;

				SaveFileDialog sfd = new SaveFileDialog();
				sfd.Title = "Save " + Label;
				// Can be overriden by supplying a specific extension. 
				// Often used for an archive/compressed one that has our extension
				sfd.Filter = extension.HasData() ?
					$"{Label}s (*.{extension})|*.{extension}" : Filter;

				sfd.InitialDirectory = InitialDirectory;
				sfd.AddExtension = true;
				sfd.FileName = fileName;
				if (sfd.ShowDialog() == true)
				{
					FullPath = sfd.FileName;
					save = true;
				}
			});
			return save;
		}

		public void SetLastPath(string path)
		{
			FullPath = path;
		}


		private void DeviceBase_DeviceClosed(object sender, DeviceEventArgs e)
		{
			// Only the path is reset; the session directory is kept so the next dialog still opens
			// in the same folder. A device replaced by another (SetDevice) leaves the new one's path.
			if (Factory.AppController.CurrentDevice == null || Factory.AppController.CurrentDevice == e.Device)
				_fullPath = "";
		}

		private void FileHandler_FileClosedEvent(object sender, FileEventArgs e)
		{
			// Any file close clears the path, whichever file was closed; the session folder stays.
			_fullPath = "";
		}
	}
}
