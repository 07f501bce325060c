using CyreZa.Core;
using CyreZa.Core.Languages;
using Prism.Commands;
using Prism.Mvvm;

namespace CyreZa
{
    /// <summary>
    /// View model of the options window: the open tab, with OK and Cancel from StandardDialogBase.
    /// The settings of each tab are read from AppConfig when it is created; OK writes them back
    /// through AppConfig, Cancel writes nothing.
    /// </summary>
    public class OptionsViewModel : StandardDialogBase
    {
        private int _selectedTabIndex;

        /// <summary>
        /// Index of the open tab, in the order of <see cref="OptionsTabs"/>.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value);
        }

        #region General
        /// <summary>See <see cref="AppConfig.GaugeRefreshRate"/> (Hz).</summary>
        public float GaugeRefreshRate { get; set; } = AppConfig.GaugeRefreshRate;
        /// <summary>See <see cref="AppConfig.GridSnapSize"/>.</summary>
        public int GridSnapSize { get; set; } = AppConfig.GridSnapSize;
        /// <summary>See <see cref="AppConfig.FontSizeNormal"/>.</summary>
        public double FontSizeNormal { get; set; } = AppConfig.FontSizeNormal;
        /// <summary>See <see cref="AppConfig.TableInvertY"/>.</summary>
        public bool TableInvertY { get; set; } = AppConfig.TableInvertY;
        /// <summary>See <see cref="AppConfig.SurfaceInvertY"/>.</summary>
        public bool SurfaceInvertY { get; set; } = AppConfig.SurfaceInvertY;
        /// <summary>See <see cref="AppConfig.Show3DSurface"/>.</summary>
        public bool Show3DSurface { get; set; } = AppConfig.Show3DSurface;
        /// <summary>See <see cref="AppConfig.ShowTableHelp"/>.</summary>
        public bool ShowTableHelp { get; set; } = AppConfig.ShowTableHelp;
        /// <summary>See <see cref="AppConfig.ShowCANHelp"/>.</summary>
        public bool ShowCANHelp { get; set; } = AppConfig.ShowCANHelp;
        /// <summary>See <see cref="AppConfig.AskSaveLoggingLayout"/>.</summary>
        public bool AskSaveLoggingLayout { get; set; } = AppConfig.AskSaveLoggingLayout;
        /// <summary>See <see cref="AppConfig.AskSaveGaugeLayout"/>.</summary>
        public bool AskSaveGaugeLayout { get; set; } = AppConfig.AskSaveGaugeLayout;
        #endregion

        #region Paths
        /// <summary>One folder per file type of <see cref="FileHandler.FileTypes"/>.</summary>
        public List<OptionsPathItem> Paths { get; } = Factory.Files.FileTypes.Select(f => new OptionsPathItem(f)).ToList();

        /// <summary>Asks for the folder of the given file type, starting in its current folder.</summary>
        public DelegateCommand<OptionsPathItem> CommandSelectFolder { get; }
        #endregion

        #region Units
        /// <summary>The unit categories whose standard can be chosen.</summary>
        public List<OptionsUnitsItem> Units { get; } = UnitsCollection.GetUnits().UnitsTypeCatagories
            .Where(u => u.CanChooseUnits).Select(u => new OptionsUnitsItem(u)).ToList();

        /// <summary>
        /// The standards a category can take: Default would be cast to Universal, for which the
        /// choosable categories have no unit.
        /// </summary>
        public UnitsStandardsOptions[] UnitsStandardChoices { get; } = { UnitsStandardsOptions.Metric, UnitsStandardsOptions.Imperial };
        #endregion

        #region Language
        /// <summary>The languages in the order of <see cref="LanguageSelections"/>.</summary>
        public List<string> Languages { get; } = Language.GetLanguageListStrings().Where(l => l != null).ToList();
        /// <summary>Index of the chosen language in <see cref="Languages"/>.</summary>
        public int SelectedLanguageIndex { get; set; } = Language.Instance.LanguageIndex;
        #endregion

        #region Comms
        /// <summary>See <see cref="AppConfig.FilterCANWhileDeviceConnected"/>.</summary>
        public bool FilterCANWhileDeviceConnected { get; set; } = AppConfig.FilterCANWhileDeviceConnected;
        /// <summary>See <see cref="AppConfig.UsbFastBaudRateEnabled"/>.</summary>
        public bool UsbFastBaudRateEnabled { get; set; } = AppConfig.UsbFastBaudRateEnabled;
        #endregion

        public OptionsViewModel()
        {
            CommandSelectFolder = new DelegateCommand<OptionsPathItem>(SelectFolder);
        }

        private void SelectFolder(OptionsPathItem item)
        {
            string folder = Factory.SelectFolder(item.Folder);
            if (!string.IsNullOrEmpty(folder))
                item.Folder = folder;
        }

        /// <summary>
        /// Writes every setting through AppConfig (whose setters clamp the numbers), then closes.
        /// Folders and unit standards are written only where they changed.
        /// </summary>
        protected override void ButtonOK()
        {
            AppConfig.GaugeRefreshRate = GaugeRefreshRate;
            AppConfig.GridSnapSize = GridSnapSize;
            AppConfig.FontSizeNormal = FontSizeNormal;
            AppConfig.TableInvertY = TableInvertY;
            AppConfig.SurfaceInvertY = SurfaceInvertY;
            AppConfig.Show3DSurface = Show3DSurface;
            AppConfig.ShowTableHelp = ShowTableHelp;
            AppConfig.ShowCANHelp = ShowCANHelp;
            AppConfig.AskSaveLoggingLayout = AskSaveLoggingLayout;
            AppConfig.AskSaveGaugeLayout = AskSaveGaugeLayout;

            foreach (var path in Paths.Where(p => p.Folder != p.FileType.InitialDirectory))
                path.FileType.InitialDirectory = path.Folder;

            foreach (var units in Units.Where(u => u.Selection != u.UnitsType.UnitsStandardsSelection))
                units.UnitsType.UnitsStandardsSelection = units.Selection;

            // The language is applied at start-up, so a new one takes effect on the next start.
            if (Language.Instance.SetLanguage(SelectedLanguageIndex))
                Factory.Dialogs?.Notify(StringsGeneral.Language, StringsGeneral.LangRequireRestart);

            AppConfig.FilterCANWhileDeviceConnected = FilterCANWhileDeviceConnected;
            AppConfig.UsbFastBaudRateEnabled = UsbFastBaudRateEnabled;

            base.ButtonOK();
        }
    }

    /// <summary>
    /// The folder staged for one file type on the Paths tab.
    /// </summary>
    public class OptionsPathItem : BindableBase
    {
        private string _folder;

        /// <summary>The file type whose initial folder this is.</summary>
        public IFileType FileType { get; }

        /// <summary>The staged folder; starts as the file type's initial folder.</summary>
        public string Folder
        {
            get => _folder;
            set => SetProperty(ref _folder, value);
        }

        public OptionsPathItem(IFileType fileType)
        {
            FileType = fileType;
            _folder = fileType.InitialDirectory;
        }
    }

    /// <summary>
    /// The standard staged for one unit category on the Units tab.
    /// </summary>
    public class OptionsUnitsItem
    {
        /// <summary>The unit category.</summary>
        public IUnitsType UnitsType { get; }

        /// <summary>The staged standard; starts as the category's stored one.</summary>
        public UnitsStandardsOptions Selection { get; set; }

        public OptionsUnitsItem(IUnitsType unitsType)
        {
            UnitsType = unitsType;
            Selection = unitsType.UnitsStandardsSelection;
        }
    }
}
