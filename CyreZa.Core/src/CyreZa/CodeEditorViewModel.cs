using Valvario.Common;
using CyreZa.Core;
using Prism.Commands;
using Prism.Mvvm;
using System.IO;

namespace CyreZa
{
    /// <summary>
    /// ViewModel for script code editor with dynamic data binding.
    /// </summary>
    public class CodeEditorViewModel : BindableBase
    {
        /// <summary>
        /// Stays empty until a path is assigned, so FileName returns an empty string before that.
        /// </summary>
        private string _filePath = "";
        private int _fontSize = 12;
        private string _scriptText = "";

        /// <summary>
        /// Gets or sets the file path for the script being edited.
        /// </summary>
        public string FilePath
        {
            get { return _filePath;}
            set
            {
                SetProperty(ref _filePath, value);
                // FileName has no backing field of its own, so its change must be raised by hand.
                // It is raised on every assignment, even when SetProperty found the path
                // unchanged.
                RaisePropertyChanged(nameof(FileName));
            }
        }

        /// <summary>
        /// Gets the file name portion of the current file path.
        /// </summary>
        public string FileName => Path.GetFileName(_filePath);
        
        /// <summary>
        /// Gets or sets the text of the script being edited.
        /// </summary>
        public string ScriptText
        {
            get { return _scriptText; }
            set { SetProperty(ref _scriptText, value); }
        }

        /// <summary>
        /// Gets or sets the font size for the code editor (range: 6-128).
        /// </summary>
        public int FontSize
        {
            get { return _fontSize; }
            // The value is limited to 6-128 before SetProperty compares it, so a request that ends
            // up at the current size raises no change notification.
            set { SetProperty(ref _fontSize, value.LimitToRange(6,128));}
        }

        /// <summary>
        /// Creates a new CodeEditorViewModel instance.
        /// </summary>
        public CodeEditorViewModel()
        {
            // Both commands are created once here; the properties are get-only and always point to
            // the same instances.
            CommandOpenScript = new DelegateCommand(() => OpenScript());
            CommandSaveScriptAs = new DelegateCommand(() => SaveScriptAs());
        }

        /// <summary>
        /// Gets the command to open a script file.
        /// </summary>
        public DelegateCommand CommandOpenScript { get; }

        /// <summary>
        /// Gets the command to save the script to a new file.
        /// </summary>
        public DelegateCommand CommandSaveScriptAs { get; }

        /// <summary>
        /// Initializes the view.
        /// </summary>
        public void InitView()
        {
        }


        /// <summary>
        /// Opens a script file from disk: the given file if it exists, else the one picked in the
        /// open dialog. Cancelling the dialog leaves the current script.
        /// </summary>
        public void OpenScript(string filePath = null)
        {
            IFileType fileType = Factory.Files.MecScriptFile;
            if (File.Exists(filePath))
            {
                fileType.SetLastPath(filePath);
            }
            else if (!fileType.OpenFileDialog())
            {
                return;
            }

            ScriptText = File.ReadAllText(fileType.FullPath);
            FilePath = fileType.FullPath;
        }

        /// <summary>
        /// Saves the current script to a new file: the given path, else the one picked in the save
        /// dialog. Cancelling the dialog writes nothing.
        /// </summary>
        public void SaveScriptAs(string filePath = null)
        {
            IFileType fileType = Factory.Files.MecScriptFile;
            if (filePath.HasData())
            {
                fileType.SetLastPath(filePath);
            }
            else if (!fileType.SaveFileDialog(FileName))
            {
                return;
            }

            File.WriteAllText(fileType.FullPath, ScriptText);
            FilePath = fileType.FullPath;
        }

    }
}
