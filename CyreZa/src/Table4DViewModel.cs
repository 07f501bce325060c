/*
 * Edits one four-dimensional lookup table. A Syncfusion grid shows the X-by-Y cells of one Z slice
 * with axis headers, a one-row grid lists the Z breakpoints and picks the slice, and a SciChart 3D
 * view draws one surface mesh per slice. OnNavigatedTo finds the ITable4D, then InitZAxis and
 * InitTable size and fill both grids, and InitTable ends in PopulateTableGrid, which rebuilds or
 * refreshes the surfaces. The data grid is virtual and read-only, so every edit runs through
 * KeyDownTable, wraps its writes in CellEditBegin/CellEditEnd and repaints. GetSelection and
 * SetSelection convert between grid indices and table indices.
 */
using Microsoft.Win32;
using CyreZa.Core;
using CyreZa.Core.Languages;
using Languages = CyreZa.Core.Languages;
using Valvario.Common;
using Valvario.Wpf;
using Prism.Commands;
using Prism.Common;
using Prism.Regions;
using SciChart.Charting;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting3D;
using SciChart.Charting3D.Model;
using SciChart.Charting3D.RenderableSeries;
using Syncfusion.Shared;
using Syncfusion.Windows.Controls.Cells;
using Syncfusion.Windows.Controls.Grid;
using Syncfusion.Windows.Controls.Scroll;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CyreZa
{
    public class Table4DViewModel : TuningNavBase
    {
        /// <summary>
        /// Shared by every instance of this view model. InitPalettes builds each one only while its
        /// field is still null, so the palettes are created once and reused, and PaletteMode
        /// chooses between them.
        /// </summary>
        private static GradientColorPalette PaletteDefault;
        private static GradientColorPalette PaletteGreen;

        private IDialogs _dialogs;
        private IRegionManager _regionManager;
        private TableStyling _tableStyling;

        private SciChart3DSurface _surfaceMesh3D;
        private GradientColorPalette _selectedPalette;

        private SurfacePalette _paletteMode;
        private Vector3 _surfaceWorldDimensions;
        private ObservableCollection<IRenderableSeries3D> _surfaceSeriesCollection;
        /// <summary>
        /// A single provider instance is handed to every surface series in InitSurface, so the
        /// selection bounds that OnTableSelectionChanged stores on it apply to any series drawn
        /// with it.
        /// </summary>
        private CustomPaletteProvider3D _surfacePaletteProvider;

        /// <summary>
        /// _tGrid holds the X-by-Y cells of the current Z slice. _tGridZ is the single-row strip of
        /// Z breakpoints whose selection sets Zpos.
        /// </summary>
        private GridControl _tGrid;
        private GridControl _tGridZ;
        /// <summary>
        /// Backing value for Zpos, the index of the Z slice shown in the grid and drawn opaque on
        /// the surface.
        /// </summary>
        private int _zPos;
        private bool _rangeChanged;

        /// <summary>
        /// Used as both the mesh line and contour colour of every surface series that InitSurface
        /// creates.
        /// </summary>
        public Color MeshStrokeColor { get; set; } = (Color)ColorConverter.ConvertFromString("#FFD0D0D0");

        #region ViewModel Props

        private string _surfaceHeader;

        private string _outputLabelText;
        private string _axisLabelXText;
        private string _axisLabelYText;
        private string _axisLabelZText;
        /// <summary>
        /// Lower bounds for grid cells. The CellWidth and CellWidthZ setters never go below 40, and
        /// CellHeight never below 19, however small the measured text or the font is.
        /// </summary>
        private const int TABLE_CELL_MIN_HEIGHT = 19;
        private const int TABLE_CELL_MIN_WIDTH = 40;
        private double _cellWidth = TABLE_CELL_MIN_WIDTH;
        private double _cellWidthZ = TABLE_CELL_MIN_WIDTH;
        private double _axisLabelXWidth;
        private double _outputLabelWidth;
        /// <summary>
        /// Starting sizes used until TGrid_OnSizeChanged reports the grid's real extent and
        /// viewport.
        /// </summary>
        private double _tableActualWidth = 100.0;
        private double _tableActualHeight = 100.0;
        private double _tableWindowActualWidth = 150.0;
        private double _tableWindowActualHeight = 150.0;

        private bool _showSurfaceAxisLabels = true;
        private double _surfaceOpacityActive = 1.0;
        private double _surfaceOpacityInactive = 0.5;
        private bool _showLiveValueCursor = true;

        /// <summary>
        /// Identity sequence 0,1,2,... used by UpdateCursorPositions as the output side of its axis
        /// mapping, so an axis value becomes a fractional cell index. It starts with one element,
        /// so cursors stay at index 0 until InitTable has grown it to MaxAxisCells.
        /// </summary>
        double[] _axisBins = { 0 };
        /// <summary>
        /// Z slice that was active when InitSurface last rebuilt the series. Selection highlighting
        /// and the guard in UpdateSurface use this value rather than the current Zpos.
        /// </summary>
        private int _surfaceZpos;
        private float _surfaceCameraRadius = 230;
        private float _surfaceCameraYaw = 50.0f;
        private float _surfaceCameraPitch = 30.0f;
        /// <summary>
        /// While set, InitTable, PopulateTableGrid and UpdateSurface return at once. KeyUp clears
        /// it and redraws the active slice.
        /// </summary>
        private bool _waitForKeyUp;
        private bool _showLoggedValueCursor;

        /// <summary>
        /// The help pane has a stored height only when it shares the right panel with the 3D
        /// surface. Alone it returns NaN, which WPF layout treats as Auto so the pane fills the
        /// space. When help is hidden it returns 0.
        /// </summary>
        public double HelpHeight
        {
            get
            {
                if (ShowHelp && Show3DSurface) // both visible, return saved height
                {
                    return AppConfig.Read<int>("Views", "TuningTableHelpHeight", 400);
                }
                else if (ShowHelp) // only help visible
                {
                    return double.NaN;
                }

                return 0; // either don't show, return height of 0
            }
            set
            {
                if (ShowHelp && Show3DSurface) // save height if both are visible
                {
                    // Writes are skipped unless both panes are visible, so a height set while help
                    // is alone is not kept. Values are limited first, so 30 is stored as 50 and
                    // 2500 as 2000.
                    AppConfig.Write("Views", "TuningTableHelpHeight",
                        value.LimitToRange(50, 2000)); // limit, make sure between 50 and 2000
                }

                RaisePropertyChanged(nameof(HelpHeight));
            }
        }

        /// <summary>
        /// Width of the table column. It is read from and saved to AppConfig only while the right
        /// panel is visible. Otherwise it is NaN so the table takes all the width, and any value
        /// set in that state is dropped.
        /// </summary>
        public double TableWidth
        {
            get
            {
                if (ShowRightPanel)
                {
                    return AppConfig.Read<int>("Views", "TuningTableContentWidth", 700);
                }

                // Return NaN to expand.
                return double.NaN;
            }
            set
            {
                if (ShowRightPanel)
                {
                    AppConfig.Write("Views", "TuningTableContentWidth",
                        value.LimitToRange(100, 2000));
                }

                RaisePropertyChanged(nameof(TableWidth));
                // The X axis label is placed from layout sizes, so its position is re-raised when
                // the table/panel split changes.
                RaisePropertyChanged(nameof(AxisLabelPositionX));
            }
        }

        /// <summary>
        /// TableActualWidth and TableActualHeight are the grid's full scrolled extent, and the
        /// TableWindowActual pair is the visible viewport. TGrid_OnSizeChanged sets all four, and
        /// each change re-raises the label position that depends on it.
        /// </summary>
        public double TableActualWidth
        {
            get => _tableActualWidth;
            set
            {
                if (SetProperty(ref _tableActualWidth, value))
                {
                    RaisePropertyChanged(nameof(AxisLabelPositionX));
                }
            }
        }

        public double TableActualHeight
        {
            get => _tableActualHeight;
            set
            {
                if (SetProperty(ref _tableActualHeight, value))
                {
                    RaisePropertyChanged(nameof(AxisLabelPositionY));
                }
            }
        }

        public double TableWindowActualWidth
        {
            get => _tableWindowActualWidth;
            set
            {
                if (SetProperty(ref _tableWindowActualWidth, value))
                {
                    RaisePropertyChanged(nameof(AxisLabelPositionX));
                }
            }
        }

        public double TableWindowActualHeight
        {
            get => _tableWindowActualHeight;
            set
            {
                if (SetProperty(ref _tableWindowActualHeight, value))
                {
                    RaisePropertyChanged(nameof(AxisLabelPositionY));
                }
            }
        }

        /// <summary>
        /// Width of the 3D surface pane. Like TableWidth it is persisted only while the right panel
        /// is visible, limited to 100..2000, and otherwise NaN so it sizes automatically.
        /// </summary>
        public double SurfaceWidth
        {
            get
            {
                if (ShowRightPanel)
                {
                    return AppConfig.Read<int>("Views", "TuningTableSurfaceWidth",
                        600);
                }

                return double.NaN;
            }
            set
            {
                if (ShowRightPanel)
                {
                    AppConfig.Write("Views", "TuningTableSurfaceWidth",
                        value.LimitToRange(100, 2000));
                }

                RaisePropertyChanged(nameof(SurfaceWidth));
            }
        }

        public ITable4D Table { get; set; }

        /// <summary>
        /// Setting a different slice clamps it to 0..SizeZ and reruns InitTable, which repaints the
        /// grid and rebuilds every surface. InitTable then trims the value to SizeZ - 1. That
        /// assignment goes through this setter again, but the nested InitTable sees the already
        /// trimmed value, so it does not recurse further.
        /// </summary>
        public int Zpos
        {
            get
            {
                return _zPos;
            }
            set
            {
                if (this.SetProperty(ref _zPos, value.LimitToRange(0, Table.SizeZ), nameof(Zpos)))
                {
                    InitTable();
                }
            }
        }

        public bool RangeChanged
        {
            get => _rangeChanged;
        }

        /// <summary>
        /// Limited to 0..1. InitSurface reads these opacities only when it builds the series, so a
        /// change shows after the next rebuild.
        /// </summary>
        public double SurfaceOpacityActive
        {
            get => _surfaceOpacityActive;
            set => this.SetProperty(ref _surfaceOpacityActive, value.LimitToRange(0, 1), nameof(SurfaceOpacityActive));
        }

        public double SurfaceOpacityInactive
        {
            get => _surfaceOpacityInactive;
            set => this.SetProperty(ref _surfaceOpacityInactive, value.LimitToRange(0, 1), nameof(SurfaceOpacityInactive));
        }

        /// <summary>
        /// A column of Y labels exists only when the table has more than one Y breakpoint, and a
        /// row of X labels only for more than one X breakpoint. For example, an 8x1 table (SizeX 8,
        /// SizeY 1) has HeaderRows 1 and HeaderColumns 0. With no table both are 0.
        /// </summary>
        public int HeaderColumns => Table?.SizeY > 1 ? 1 : 0;

        public int HeaderRows => Table?.SizeX > 1 ? 1 : 0;

        #region Axis Labels

        public string OutputLabelText
        {
            get => _outputLabelText;
            set
            {
                SetProperty(ref _outputLabelText, value);
            }
        }

        public string AxisLabelXText
        {
            get => _axisLabelXText;
            set
            {
                SetProperty(ref _axisLabelXText, value);
            }
        }

        public string AxisLabelYText
        {
            get => _axisLabelYText;
            set
            {
                SetProperty(ref _axisLabelYText, value);
            }
        }


        public string AxisLabelZText
        {
            get => _axisLabelZText;
            set
            {
                SetProperty(ref _axisLabelZText, value);
            }
        }

        /// <summary>
        /// Returns -1 while the grid extent is under 200 wide. Otherwise it adds back the header
        /// column width and limits the result to 150..viewport plus header. For example, extent
        /// 400, CellWidth 50 and viewport 300 give 450, limited to 350.
        /// </summary>
        public double AxisLabelPositionX
        {
            get
            {
                double modifiedHeaderColumns = HeaderColumns * CellWidth;

                if (TableActualWidth < 200)
                {
                    return -1;
                }
                else
                {
                    var modifiedActualWidth = (TableActualWidth + modifiedHeaderColumns).LimitToRange(150,
                        TableWindowActualWidth + modifiedHeaderColumns);
                    // Raised from inside the getter, so the minimum label width is refreshed each
                    // time a binding reads the position.
                    RaisePropertyChanged(nameof(AxisLabelXMinWidth));

                    return modifiedActualWidth;
                }
            }
        }

        /// <summary>
        /// The header row height is added back, then the result is limited to what the viewport
        /// plus header can show. For example, extent 300, CellHeight 20 and viewport 200 give
        /// min(320, 220) = 220.
        /// </summary>
        public double AxisLabelPositionY
        {
            get
            {
                double modifiedHeaderRows = HeaderRows * CellHeight;
                var modifiedActualHeight = (TableActualHeight + modifiedHeaderRows).LimitToRange(0, TableWindowActualHeight + modifiedHeaderRows);
                return modifiedActualHeight;
            }
        }

        /// <summary>
        /// Room reserved for the output label plus the X axis label. The view reports both widths
        /// through the two setters below, and each setter re-raises this sum.
        /// </summary>
        public double AxisLabelXMinWidth => OutputLabelWidth + AxisLabelXWidth;

        public double AxisLabelXWidth
        {
            get => _axisLabelXWidth;
            set
            {
                SetProperty(ref _axisLabelXWidth, value);
                RaisePropertyChanged(nameof(AxisLabelXMinWidth));
            }
        }

        public double OutputLabelWidth
        {
            get => _outputLabelWidth;
            set
            {
                SetProperty(ref _outputLabelWidth, value);
                RaisePropertyChanged(nameof(AxisLabelXMinWidth));
            }
        }

        /// <summary>
        /// An axis label is shown only when its axis has more than one breakpoint, matching the
        /// header rows and columns above. A null table hides all three labels.
        /// </summary>
        public bool AxisLabelXVisibility
        {
            get
            {
                if (Table?.SizeX > 1)
                {
                    return true;
                }

                return false;
            }
        }

        public bool AxisLabelYVisibility
        {
            get
            {
                if (Table?.SizeY > 1)
                {
                    return true;
                }

                return false;
            }
        }

        public bool AxisLabelZVisibility
        {
            get
            {
                if (Table?.SizeZ > 1)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The output label is shown only when the table has a runtime output variable.
        /// </summary>
        public bool TableOutputLabelVisibility
        {
            get
            {
                if (Table?.OutputRuntime != null)
                {
                    return true;
                }

                return false;
            }
        }


        #endregion // Axis Labels

        #region Sizing Dynamics

        /// <summary>
        /// The measured width computed in InitTable comes through this setter. Any value under 40
        /// is stored as 40, and InitTable then applies the stored value as the grid's default
        /// column width.
        /// </summary>
        public double CellWidth
        {
            get => _cellWidth;
            set => SetProperty(ref _cellWidth, Math.Max(TABLE_CELL_MIN_WIDTH, value));
        }

        public double CellWidthZ
        {
            get => _cellWidthZ;
            set => SetProperty(ref _cellWidthZ, Math.Max(TABLE_CELL_MIN_WIDTH, value));
        }

        /// <summary>
        /// Follows the theme font size plus 6, never under 19. A 12 pt font gives 19 because 18 is
        /// raised to the minimum, and 14 pt gives 20.
        /// </summary>
        public double CellHeight => Math.Max(TABLE_CELL_MIN_HEIGHT, ThemeSettings.Instance.FontSizeNormal + 6);

        #endregion // Sizing Dynamics

        #region Widget Toggles

        /// <summary>
        /// Stored in AppConfig rather than a field, so the toggle persists between sessions.
        /// ShowRightPanel, HelpHeight and SurfaceWidth are re-raised because each depends on which
        /// panes are visible.
        /// </summary>
        public bool ShowHelp
        {
            get => AppConfig.ShowTableHelp;
            set
            {
                AppConfig.ShowTableHelp = value;
                RaisePropertyChanged(nameof(ShowHelp));
                RaisePropertyChanged(nameof(ShowRightPanel));
                RaisePropertyChanged(nameof(HelpHeight)); // update width for toggling, recalculate with single/double view

                RaisePropertyChanged(nameof(SurfaceWidth)); // update width for toggling, recalculate with single/double view
            }
        }

        public bool Show3DSurface
        {
            get => AppConfig.Show3DSurface;
            set
            {
                AppConfig.Show3DSurface = value;
                RaisePropertyChanged(nameof(Show3DSurface));
                RaisePropertyChanged(nameof(ShowRightPanel));
                RaisePropertyChanged(nameof(HelpHeight)); // update width for toggling, recalculate with single/double view

                RaisePropertyChanged(nameof(SurfaceWidth)); // update width for toggling, recalculate with single/double view
            }
        }

        /// <summary>
        /// The right panel exists while either the help or the surface pane is on, and TableWidth
        /// and SurfaceWidth switch to their stored sizes only in that case.
        /// </summary>
        public bool ShowRightPanel => ShowHelp || Show3DSurface;

        /// <summary>
        /// InitTable resets this to match whether a device is connected, and
        /// UpdateLiveCursorsAndValues moves the live cursor only while it is set.
        /// </summary>
        public bool ShowLiveValueCursor
        {
            get => _showLiveValueCursor;
            set
            {
                SetProperty(ref _showLiveValueCursor, value);
            }
        }

        public bool ShowLoggedValueCursor
        {
            get => _showLoggedValueCursor;
            set
            {
                SetProperty(ref _showLoggedValueCursor, value);
            }
        }

        /// <summary>
        /// Fixed cursor colours as hex ARGB strings: opaque white for live values, opaque yellow
        /// for logged values.
        /// </summary>
        public string LiveValueCursorColor => "#FFFFFFFF";
        public string LoggedValueCursorColor => "#FFFFFF00";

        #endregion // Widget Toggles

        #region Surface 3D

        public float SurfaceCameraYaw
        {
            get => _surfaceCameraYaw;
            set => SetProperty(ref _surfaceCameraYaw, value);
        }

        public float SurfaceCameraPitch
        {
            get => _surfaceCameraPitch;
            set => SetProperty(ref _surfaceCameraPitch, value);
        }

        public float SurfaceCameraRadius
        {
            get => _surfaceCameraRadius;
            set => SetProperty(ref _surfaceCameraRadius, value);
        }

        public string SurfaceHeader
        {
            get => _surfaceHeader;
            set => SetProperty(ref _surfaceHeader, value);
        }

        /// <summary>
        /// Each mode maps to one of the two static palettes, and any value without its own case
        /// falls back to the default palette.
        /// </summary>
        public SurfacePalette PaletteMode
        {
            get
            {
                return _paletteMode;
            }
            set
            {
                SetProperty(ref _paletteMode, value);

                switch (_paletteMode)
                {
                    case SurfacePalette.Default:
                        SelectedPalette = PaletteDefault;
                        break;
                    case SurfacePalette.Green:
                        SelectedPalette = PaletteGreen;
                        break;
                    default:
                        SelectedPalette = PaletteDefault;
                        break;
                }
            }
        }

        // Plot data
        public GradientColorPalette SelectedPalette
        {
            get => _selectedPalette;
            set => SetProperty(ref _selectedPalette, value);
        }

        public Vector3 SurfaceWorldDimensions
        {
            get => _surfaceWorldDimensions;
            set => SetProperty(ref _surfaceWorldDimensions, value);
        }

        public bool ShowSurfaceAxisLabels
        {
            get => _showSurfaceAxisLabels;
            set => SetProperty(ref _showSurfaceAxisLabels, value);
        }

        /// <summary>
        /// Persisted in AppConfig. IsSurfaceYInverted is re-raised with it because it is derived
        /// from this value.
        /// </summary>
        public bool InvertSurfaceY
        {
            get => AppConfig.SurfaceInvertY;
            set
            {
                AppConfig.SurfaceInvertY = value;
                RaisePropertyChanged(nameof(InvertSurfaceY));
                RaisePropertyChanged(nameof(IsSurfaceYInverted));
            }
        }

        /// <summary>
        /// Returns the negation of InvertSurfaceY.
        /// </summary>
        public bool IsSurfaceYInverted
        {
            get => !InvertSurfaceY;
        }

        /// <summary>
        /// InitSurface replaces this collection as a whole. Index i in it holds the mesh for Z
        /// slice i.
        /// </summary>
        public ObservableCollection<IRenderableSeries3D> SurfaceSeriesCollection
        {
            get => _surfaceSeriesCollection;
            set => SetProperty(ref _surfaceSeriesCollection, value);
        }

        #endregion // Surface 3D

        #region Command Collection

        public DelegateCommand CommandTableSetup { get; }
        public DelegateCommand CommandToggleHelp { get; }
        public DelegateCommand CommandToggle3DSurface { get; }
        public DelegateCommand CommandToggleInvertSurfaceY { get; }
        public DelegateCommand CommandToggleLoggedValueCursor { get; }
        public DelegateCommand<string> CommandInterpolate { get; }
        public DelegateCommand CommandCopyWholeTable { get; }
        public DelegateCommand CommandPasteWholeTable { get; }
        public DelegateCommand CommandImportTable { get; }
        public DelegateCommand CommandExportTable { get; }


        #endregion // Command Collection

        #endregion

        /// <summary>
        /// All grid events are wired before any table is bound, and Table stays null until
        /// OnNavigatedTo, which is why the handlers check for a missing table or surfaces.
        /// InitPalettes must run before PaletteMode is set, or SelectedPalette would pick up a null
        /// palette.
        /// </summary>
        public Table4DViewModel(GridControl grid3D, GridControl gridZ, SciChart3DSurface surfaceMesh3D)
        {
            _dialogs = Factory.Dialogs;
            _regionManager = Factory.Regions;
            _tableStyling = TableStyling.GetInstance();

            _tGrid = grid3D;
            _tGridZ = gridZ;
            _surfaceMesh3D = surfaceMesh3D;
            _surfacePaletteProvider = new CustomPaletteProvider3D();

            _tGrid.QueryCellInfo += TGrid_OnQueryCellInfo;
            _tGrid.CurrentCellKeyDown += TGrid_OnCurrentCellKeyDown;
            _tGrid.CurrentCellPreviewKeyDown += TGrid_OnCurrentCellPreviewKeyDown;
            _tGrid.KeyUp += TGrid_OnKeyUp;
            _tGrid.CellClick += TGrid_OnCellClick;
            _tGrid.SizeChanged += TGrid_OnSizeChanged;

            _tGrid.Model.ClipboardCopy += TGridModel_OnClipboardCopy;
            _tGrid.Model.ClipboardPaste += TGridModel_OnClipboardPaste;

            _tGrid.Model.SelectionChanged += OnTableSelectionChanged;
            _tGrid.Model.SelectionChanging += TGridModel_OnSelectionChanging;

            _tGridZ.SelectionChanging += TGridZ_SelectionChanging;
            _tGridZ.SelectionChanged += TGridZ_SelectionChanged;

            InitGrid();
            InitGridAxis4D();

            CommandTableSetup = new DelegateCommand(TableSetup);
            CommandToggleHelp = new DelegateCommand(ToggleHelpView);
            CommandToggle3DSurface = new DelegateCommand(Toggle3DSurfaceView);
            CommandToggleInvertSurfaceY = new DelegateCommand(ToggleInvertSurfaceY);
            CommandInterpolate = new DelegateCommand<string>(InterpolateSelection);
            CommandToggleLoggedValueCursor = new DelegateCommand(ToggleLoggedValueCursor);

            CommandCopyWholeTable = new DelegateCommand(CopyWholeTable);
            CommandPasteWholeTable = new DelegateCommand(PasteWholeTable);
            CommandImportTable = new DelegateCommand(ImportTableFromFile);
            CommandExportTable = new DelegateCommand(ExportTableToFile);

            InitPalettes();

            PaletteMode = SurfacePalette.Default;
        }

        /// <summary>
        /// Rebuilds the data grid for the current slice: it clears the selection, measures the
        /// widest value and axis strings to size the cells, sets header, frozen, row and column
        /// counts, refreshes the axis and output labels, and finally calls PopulateTableGrid(true),
        /// which also rebuilds the surfaces. It does nothing without a table or while _waitForKeyUp
        /// is set.
        /// </summary>
        private void InitTable()
        {
            if (Table == null)
            {
                return;
            }

            if (_waitForKeyUp)
            {
                return;
            }

            _tGrid.Model.Selections.Clear();

            Zpos = Math.Min(Zpos, Table.SizeZ - 1);
            var widestValueString = Table.GetWidestValueString(Zpos);
            var widestAxisX = Table.GetWidestAxisValueString(TableAxes.XAxis);
            var widestAxisY = Table.GetWidestAxisValueString(TableAxes.YAxis);
            var tableFontFamily = _tGrid.Model.TableStyle.Font.FontFamily;

            // Text is measured with the grid's own font family and the theme's normal font size,
            // so the column width fits the longest string that will actually be drawn.
            var tf = new Typeface(tableFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var pixelsPerDip = VisualTreeHelper.GetDpi(Application.Current.MainWindow).PixelsPerDip;

            var textSizeX = new FormattedText(widestValueString, Languages.Language.SystemCulture,
                FlowDirection.LeftToRight, tf, ThemeSettings.Instance.FontSizeNormal,
                new SolidColorBrush(Colors.White), pixelsPerDip);

            var axisXSize = new FormattedText(widestAxisX, Languages.Language.SystemCulture,
                FlowDirection.LeftToRight, tf, ThemeSettings.Instance.FontSizeNormal,
                new SolidColorBrush(Colors.White), pixelsPerDip);

            var axisYSize = new FormattedText(widestAxisY, Languages.Language.SystemCulture,
                FlowDirection.LeftToRight, tf, ThemeSettings.Instance.FontSizeNormal,
                new SolidColorBrush(Colors.White), pixelsPerDip);

            const int cellpadding = 8;

            // Every column gets the same width: the widest of the three measured strings plus 8
            // scaled by PixelsPerDip. For example, widths 30, 42 and 25 at 1.25 give 42 + 10 = 52.
            // A result below 40 is raised by the CellWidth setter.
            CellWidth = Math.Max(axisYSize.Width, Math.Max(textSizeX.Width, axisXSize.Width)) + cellpadding * pixelsPerDip;

            // The header row and column are also frozen, so axis labels stay in view while the
            // data cells scroll.
            _tGrid.Model.HeaderColumns = HeaderColumns;
            _tGrid.Model.HeaderRows = HeaderRows;

            _tGrid.Model.FrozenColumns = HeaderColumns;
            _tGrid.Model.FrozenRows = HeaderRows;

            // Math.Max keeps at least one data row and one data column even if an axis reports a
            // size of 0.
            _tGrid.Model.ColumnCount = Math.Max(1, Table.SizeX) + HeaderColumns;
            _tGrid.Model.RowCount = Math.Max(1, Table.SizeY) + HeaderRows;

            _tGrid.Model.ColumnWidths.DefaultLineSize = CellWidth;
            _tGrid.RowHeights.DefaultLineSize = CellHeight;

            // The bins array only grows and is never shrunk, so a later smaller table reuses the
            // longer sequence through AsSpan slices.
            if (_axisBins.Length < Table.MaxAxisCells)
            {
                _axisBins = new double[Table.MaxAxisCells];
                for (int i = 0; i < _axisBins.Length; i++)
                {
                    _axisBins[i] = i;
                }
            }

            AxisLabelXText = Table?.AxisRuntimeX?.LabelWithUnits ?? StringsGeneral.NoData;
            AxisLabelYText = Table?.AxisRuntimeY?.LabelWithUnits ?? StringsGeneral.NoData;

            string symbol = "";
            symbol = Table.DisplayUnits?.Symbol;


            // Without a runtime output, the label falls back to the table's own label followed by
            // the display unit symbol in parentheses.
            OutputLabelText = Table?.OutputRuntime?.LabelWithUnits ?? ((IListable)Table).Label + " (" + symbol + ")";

            // SetProperty raises change notifications only on a real change, so first setting
            // false makes sure bindings are refreshed even when the connected state is already
            // true.
            ShowLiveValueCursor = false;
            ShowLiveValueCursor = Factory.AppController?.CurrentDevice?.IsConnected ?? false;


            RaisePropertyChanged(nameof(AxisLabelXVisibility));
            RaisePropertyChanged(nameof(AxisLabelXText));
            RaisePropertyChanged(nameof(AxisLabelPositionX));
            RaisePropertyChanged(nameof(AxisLabelYVisibility));
            RaisePropertyChanged(nameof(AxisLabelYText));
            RaisePropertyChanged(nameof(AxisLabelPositionY));
            RaisePropertyChanged(nameof(TableOutputLabelVisibility));

            // An empty property name notifies bindings that every property may have changed.
            RaisePropertyChanged(string.Empty);

            PopulateTableGrid(true);
            _tGrid.Focus();
        }

        /// <summary>
        /// Rebuilds the Z strip as one row with one column per Z breakpoint and no header row or
        /// column. Columns are sized from the widest Z label, and the current slice is selected
        /// when there is more than one.
        /// </summary>
        private void InitZAxis()
        {
            if (Table == null)
            {
                return;
            }

            _tGridZ.Model.Selections.Clear();

            const int columnCount = 0;
            const int headerRows = 0;

            _tGridZ.Model.HeaderColumns = columnCount;
            _tGridZ.Model.HeaderRows = headerRows;

            _tGridZ.Model.FrozenColumns = columnCount;
            _tGridZ.Model.FrozenRows = headerRows;

            // A table with SizeZ of 0 leaves the strip with no columns.
            _tGridZ.Model.ColumnCount = Table.SizeZ;
            _tGridZ.Model.RowCount = 1;

            var widestAxisZ = Table.GetWidestAxisValueString(TableAxes.ZAxis);
            // The Z strip is measured with the main grid's font so both grids use matching text
            // metrics.
            var tableFontFamily = _tGrid.Model.TableStyle.Font.FontFamily;

            var tf = new Typeface(tableFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var pixelsPerDip = VisualTreeHelper.GetDpi(Application.Current.MainWindow).PixelsPerDip;
            var axisZSize = new FormattedText(widestAxisZ, Languages.Language.SystemCulture,
                FlowDirection.LeftToRight, tf, ThemeSettings.Instance.FontSizeNormal,
                new SolidColorBrush(Colors.White), pixelsPerDip);

            const int cellpadding = 8;

            CellWidthZ = axisZSize.Width + cellpadding * pixelsPerDip;

            _tGridZ.Model.ColumnWidths.DefaultLineSize = CellWidthZ;
            _tGridZ.RowHeights.DefaultLineSize = CellHeight;

            AxisLabelZText = Table?.AxisRuntimeZ?.LabelWithUnits ?? StringsGeneral.NoData;

            // Unlike the main grid, the Z strip stores a finished style in each cell instead of
            // answering QueryCellInfo.
            for (int z = 0; z < Table.SizeZ; z++)
            {
                _tGridZ.Model[0, z] = SetAxisZCell(z);
            }

            // If we have more than 1 Z, show the current Z.
            if (Table.SizeZ > 1)
            {
                // Selecting the active column here raises TGridZ_SelectionChanged with a one-wide
                // range. Because that range points at the current Zpos, the Zpos setter sees no
                // change and does not rerun InitTable.
                _tGridZ.Model.Selections.Clear();
                _tGridZ.Model.Selections.Add(GridRangeInfo.Auto(0, Zpos, 0, Zpos));
            }

            RaisePropertyChanged(nameof(AxisLabelZVisibility));
            RaisePropertyChanged(nameof(AxisLabelZText));
        }

        /// <summary>
        /// Creates one surface mesh series per Z slice, fills each from the table through
        /// UpdateSurface, records the active slice in _surfaceZpos and restores the saved camera
        /// for this table.
        /// </summary>
        private void InitSurface()
        {
            if (Table == null)
            {
                return;
            }

            const int minSize = 2; // minimum valid table size
            SurfaceSeriesCollection = new ObservableCollection<IRenderableSeries3D>();
            // A surface mesh needs at least two points on each side, so a 1-wide axis is drawn as
            // 2. UpdateSurface repeats the single row or column to fill the second one.
            var sizeX = Table.SizeX.LimitToRange(minSize, Table.MaxAxisCells);
            var sizeY = Table.SizeY.LimitToRange(minSize, Table.MaxAxisCells); // ignore 2 for rendering sizes 1.

            Vector3 newDimensions = new Vector3();
            // The scene is 10 world units per cell, limited to 10..200, with a fixed height of
            // 120. A 16x12 table gives 160 by 120, and a 30-wide axis is capped at 200.
            var newX = ((float)sizeX * 10).LimitToRange(10, 200);
            var newZ = ((float)sizeY * 10).LimitToRange(10, 200);
            float newY = 120;
            newDimensions.Assign(newX, newY, newZ);

            SurfaceWorldDimensions = newDimensions;

            var surfaces = new ObservableCollection<IRenderableSeries3D>();

            // Only the active slice is drawn at full active opacity. All other slices use the
            // inactive opacity, so the selected slice stands out.
            for (int i = 0; i < Table.SizeZ; i++)
            {
                var surface = new SurfaceMeshRenderableSeries3D
                {
                    Name = $"MeshZ{i}",
                    DrawMeshAs = DrawMeshAs.SolidMesh,
                    Stroke = MeshStrokeColor,
                    ContourStroke = MeshStrokeColor,
                    StrokeThickness = 1.0f,
                    DrawSkirt = false,
                    Highlight = 0.8,
                    CellHardnessFactor = 0.6f,
                    MeshColorPalette = SelectedPalette,
                    PaletteProvider = _surfacePaletteProvider,
                };

                if (i == Zpos)
                {
                    surface.Opacity = SurfaceOpacityActive;
                }
                else
                {
                    surface.Opacity = SurfaceOpacityInactive;
                }

                // X and Y coordinates come from GetIndexValueX and GetIndexValueY, so the mesh
                // follows the real axis breakpoints rather than evenly spaced indices.
                surface.DataSeries = new NonUniformGridDataSeries3D<double>(sizeX, sizeY, GetIndexValueX, GetIndexValueY)
                {
                    SeriesName = $"Mesh {i} DataSeries"

                };

                surfaces.Add(surface);
            }

            SurfaceSeriesCollection = surfaces;

            for (int i = 0; i < SurfaceSeriesCollection.Count; i++)
            {
                UpdateSurface(i);
            }

            _surfaceZpos = Zpos;

            // The camera is saved per table ID as "yaw,pitch,radius" by OnNavigatedFrom. Any part
            // that does not parse keeps the current value, and a string without exactly three
            // parts is ignored.
            var saved = AppConfig.Read("Views", $"TableSurfaceCam_{((IListable)Table).ID}", "");
            if (saved.HasData(false))
            {
                var split = saved.Split(',');
                if (split.Length == 3)
                {
                    if (float.TryParse(split[0], out float camYaw))
                    {
                        SurfaceCameraYaw = camYaw;
                    }

                    if (float.TryParse(split[1], out float camPitch))
                    {
                        SurfaceCameraPitch = camPitch;
                    }

                    if (float.TryParse(split[2], out float camRadius))
                    {
                        SurfaceCameraRadius = camRadius;
                    }
                }
            }
        }

        /// <summary>
        /// Copies slice z of the table into its surface series, converted to display values, and
        /// sets the series' colour range from the table's range info for that slice.
        /// </summary>
        private void UpdateSurface(int z)
        {
            if (SurfaceSeriesCollection == null)
            {
                return;
            }

            // The guard tests the slice recorded at build time, not z, so it only stops updates
            // when the collection is shorter than when InitSurface ran.
            if (_surfaceZpos >= SurfaceSeriesCollection.Count)
            {
                return;
            }

            if (_waitForKeyUp)
            {
                return;
            }

            var surface = SurfaceSeriesCollection[z] as SurfaceMeshRenderableSeries3D;

            if (surface == null)
            {
                return;
            }

            // Same minimum of 2 as InitSurface, so these loops cover the full 2x2 mesh even for a
            // one-cell axis.
            var sizeX = Table.SizeX.LimitToRange(2, Table.MaxAxisCells);
            var sizeY = Table.SizeY.LimitToRange(2, Table.MaxAxisCells);

            var surfaceData = surface.DataSeries as NonUniformGridDataSeries3D<double>;

            if (surfaceData == null)
            {
                return;
            }

            // Every point is written while updates are suspended, so the chart redraws once when
            // the block ends instead of once per point.
            using (surfaceData.SuspendUpdates())
            {
                // edge cases:
                // Only Y, one column.
                // Only X, one row.
                // One x one y.


                if (Table.SizeY > 1 && Table.SizeX > 1)
                {
                    // The series is indexed [y, x], while the table takes (z, y, x).
                    for (int y = 0; y < sizeY; y++)
                    {
                        for (int x = 0; x < sizeX; x++)
                        {
                            double value = Table.GetValueXYZ(z, y, x);
                            surfaceData[y, x] = Table.GetDisplayValue(value);
                        }
                    }
                }
                else if (Table.SizeX > 1) // One row, repeat row.
                {
                    // A single row is written to mesh rows 0 and 1, so it draws as a flat strip
                    // along X.
                    int y = 0;
                    for (int x = 0; x < sizeX; x++)
                    {
                        double value = Table.GetValueXYZ(z, y, x);
                        double realVal = Table.GetDisplayValue(value);
                        surfaceData[0, x] = realVal;
                        surfaceData[1, x] = realVal;
                    }
                }
                else if (Table.SizeY > 1) // One column, repeat column.
                {
                    // A single column is written to mesh columns 0 and 1, so it draws as a flat
                    // strip along Y.
                    int x = 0;
                    for (int y = 0; y < sizeY; y++)
                    {
                        double value = Table.GetValueXYZ(z, y, x);
                        double realVal = Table.GetDisplayValue(value);
                        surfaceData[y, 0] = realVal;
                        surfaceData[y, 1] = realVal;
                    }
                }
                else // 1x1 table, repeat cell
                {
                    // A single cell is copied to all four corners, giving a flat square at that
                    // value.
                    int x = 0;
                    int y = 0;
                    double value = Table.GetValueXYZ(z, y, x);
                    double realVal = Table.GetDisplayValue(value);
                    surfaceData[0, 0] = realVal;
                    surfaceData[0, 1] = realVal;
                    surfaceData[1, 0] = realVal;
                    surfaceData[1, 1] = realVal;
                }

                // Set the range for the color palette
                Table.GetRangeInfo(z, out double min, out double max);
                // The palette is stretched between this slice's own minimum and maximum, so
                // colours compare cells within one slice and not across slices.
                surface.Minimum = min;
                surface.Maximum = max;
            }
        }

        /// <summary>
        /// The page header is the navigation item's label followed by the table's unit symbol in
        /// parentheses.
        /// </summary>
        public override void InitView()
        {
            TuningHeader = base.MasterNavItem?.Label + " (" + Table?.UnitsSymbol + ")";
        }

        /// <summary>
        /// Gives the mesh its X coordinate for a point index. On an axis with fewer than two
        /// breakpoints there is nothing to read, so indices 0 and 1 become coordinates 0 and 1,
        /// which spans the duplicated 2-wide mesh.
        /// </summary>
        private double GetIndexValueX(int index)
        {
            if (Table.SizeX < 2)
            {
                if (index == 0)
                {
                    return 0;
                }

                return 1;
            }
            return Table.GetAxisDisplayValueX(index);
        }

        /// <summary>
        /// Y counterpart of GetIndexValueX: below two breakpoints, index 0 maps to 0 and any other
        /// index to 1.
        /// </summary>
        private double GetIndexValueY(int index)
        {
            if (Table.SizeY < 2)
            {
                if (index == 0)
                {
                    return 0;
                }

                return 1;
            }
            return Table.GetAxisDisplayValueY(index);
        }

        /// <summary>
        /// Fixes the data grid's behaviour and look once per instance. The row and column resize
        /// mouse controllers are removed, so sizes come only from InitTable. Headers are read-only
        /// and centred, and copy and paste stay enabled so the clipboard handlers get their events.
        /// </summary>
        private void InitGrid()
        {
            var mouseControllerResizeRows = _tGrid.MouseControllerDispatcher.Find("ResizeRowsMouseController");
            _ = _tGrid.MouseControllerDispatcher.Remove(mouseControllerResizeRows);
            var mouseControllerResizeColumns = _tGrid.MouseControllerDispatcher.Find("ResizeColumnsMouseController");
            _ = _tGrid.MouseControllerDispatcher.Remove(mouseControllerResizeColumns);

            // This Enter setting is normally not reached, because
            // TGrid_OnCurrentCellPreviewKeyDown cancels Enter and opens the change-value dialog
            // instead.
            _tGrid.Model.Options.EnterKeyBehaviour = EnterKeyBehaviour.MoveDown;
            _tGrid.Model.Options.HighlightSelectionAlphaBlend = _tableStyling.SelectionAlpha;
            _tGrid.Model.Options.HighlightSelectionBorder = _tableStyling.SelectionBorder;

            _tGrid.Model.Options.HighlightSelectionBorderWidth = _tableStyling.SelectionBorderThickness;
            _tGrid.Model.Options.DrawSelectionOptions = GridDrawSelectionOptions.AllCells;
            _tGrid.Model.Options.ExcelLikeSelectionFrame = true;
            _tGrid.Model.Options.ExcelLikeFreezePane = true;
            _tGrid.Model.Options.ExcelLikeCurrentCell = true;

            _tGrid.Model.HeaderStyle.Background = _tableStyling.HeaderBackground;
            _tGrid.Model.HeaderStyle.Foreground = _tableStyling.HeaderForeground;
            _tGrid.Model.HeaderStyle.Borders.All = _tableStyling.HeaderBorder;
            _tGrid.Model.HeaderStyle.ReadOnly = true;
            _tGrid.Model.HeaderStyle.VerticalAlignment = VerticalAlignment.Center;
            _tGrid.Model.HeaderStyle.HorizontalAlignment = HorizontalAlignment.Center;

            _tGrid.Model.Options.CopyPasteOption = CopyPaste.None;
            _tGrid.Model.Options.CopyPasteOption |= CopyPaste.Copy;
            _tGrid.Model.Options.CopyPasteOption |= CopyPaste.Paste;
        }

        /// <summary>
        /// Same one-time setup for the Z strip: no resizing, a fixed 2-pixel selection border, no
        /// excel-like freeze pane, and selection limited to single cells, so a choice maps to one
        /// slice.
        /// </summary>
        private void InitGridAxis4D()
        {
            var mouseControllerResizeRows = _tGridZ.MouseControllerDispatcher.Find("ResizeRowsMouseController");
            _ = _tGridZ.MouseControllerDispatcher.Remove(mouseControllerResizeRows);
            var mouseControllerResizeColumns = _tGridZ.MouseControllerDispatcher.Find("ResizeColumnsMouseController");
            _ = _tGridZ.MouseControllerDispatcher.Remove(mouseControllerResizeColumns);

            _tGridZ.Model.Options.HighlightSelectionAlphaBlend = _tableStyling.SelectionAlpha;
            _tGridZ.Model.Options.HighlightSelectionBorder = _tableStyling.SelectionBorder;

            // Using border.
            _tGridZ.Model.Options.HighlightSelectionBorderWidth = 2;
            _tGridZ.Model.Options.DrawSelectionOptions = GridDrawSelectionOptions.AllCells;
            _tGridZ.Model.Options.ExcelLikeSelectionFrame = true;
            _tGridZ.Model.Options.ExcelLikeFreezePane = false;
            _tGridZ.Model.Options.ExcelLikeCurrentCell = true;

            _tGridZ.Model.HeaderStyle.Background = _tableStyling.HeaderBackground;
            _tGridZ.Model.HeaderStyle.Foreground = _tableStyling.HeaderForeground;
            _tGridZ.Model.HeaderStyle.Borders.All = _tableStyling.HeaderBorder;
            _tGridZ.Model.HeaderStyle.ReadOnly = true;
            _tGridZ.Model.HeaderStyle.VerticalAlignment = VerticalAlignment.Center;
            _tGridZ.Model.HeaderStyle.HorizontalAlignment = HorizontalAlignment.Center;

            _tGridZ.Model.Options.AllowSelection = GridSelectionFlags.Cell;
            _tGridZ.Model.Options.AllowSelectionOnMouseUp = true;
            _tGridZ.Model.Options.CopyPasteOption = CopyPaste.None;
            _tGridZ.Model.Options.CopyPasteOption |= CopyPaste.Copy;
            _tGridZ.Model.Options.CopyPasteOption |= CopyPaste.CurrentCellCopy;
            _tGridZ.Model.Options.CopyPasteOption |= CopyPaste.Paste;
        }

        /// <summary>
        /// Asks the grid to query its cells again and refreshes the 3D view. With resetAll the
        /// headers are included and every surface is rebuilt. Without it only data cells are
        /// repainted and only the active slice's surface is updated, which is what the edit
        /// commands use.
        /// </summary>
        public void PopulateTableGrid(bool resetAll = false)
        {
            if (Table == null)
            {
                return;
            }

            if (_waitForKeyUp)
            {
                return;
            }

            if (resetAll)
            {
                _tGrid.Model.InvalidateCell(GridRangeInfo.Cells(0, 0, Table.SizeY + HeaderRows, Table.SizeX + HeaderColumns));
                InitSurface();
            }
            else
            {
                _tGrid.Model.InvalidateCell(GridRangeInfo.Cells(HeaderRows, HeaderColumns, Table.SizeY + HeaderRows, Table.SizeX + HeaderColumns));
                UpdateSurface(Zpos);
            }
        }

        /// <summary>
        /// Builds the fixed, read-only style for Z column z: centred white text on the header
        /// background showing that slice's axis value.
        /// </summary>
        public GridStyleInfo SetAxisZCell(int z)
        {
            GridStyleInfo cell = new GridStyleInfo();
            cell.AcceptsReturn = false;
            cell.HorizontalAlignment = HorizontalAlignment.Center;
            cell.VerticalAlignment = VerticalAlignment.Center;
            cell.Background = _tableStyling.HeaderBackground;
            cell.CellValue = Table.GetAxisDisplayValueStringZ(z);
            cell.Foreground = new SolidColorBrush(Colors.White);
            cell.ReadOnly = true;
            return cell;
        }

        /// <summary>
        /// Builds a read-only, centred header style with white text and no value.
        /// </summary>
        public GridStyleInfo SetAxisHeaderCell()
        {
            GridStyleInfo cell = new GridStyleInfo();
            cell.AcceptsReturn = false;
            cell.HorizontalAlignment = HorizontalAlignment.Center;
            cell.VerticalAlignment = VerticalAlignment.Center;
            cell.Background = _tableStyling.HeaderBackground;
            cell.Foreground = new SolidColorBrush(Colors.White);
            cell.ReadOnly = true;

            return cell;
        }

        private static void InitPalettes()
        {
            if (PaletteDefault == null)
            {
                LoadPaletteDefault();
            }
            if (PaletteGreen == null)
            {
                LoadPaletteGreen();
            }
        }

        /// <summary>
        /// Samples the current table gradient at 0, 0.25, 0.5, 0.75 and 1, so the 3D surface uses
        /// the same colours as the grid cells, which are coloured through the same TableStyling.
        /// </summary>
        public static void LoadPaletteDefault()
        {
            PaletteDefault = new GradientColorPalette();

            TableStyling tableStyling = TableStyling.GetInstance();


            GradientStop grs1 = new GradientStop(tableStyling.GetTableGradient().GetRelativeColor(0), 0.0);
            GradientStop grs2 = new GradientStop(tableStyling.GetTableGradient().GetRelativeColor(0.25), 0.25);
            GradientStop grs3 = new GradientStop(tableStyling.GetTableGradient().GetRelativeColor(0.5), 0.5);
            GradientStop grs4 = new GradientStop((tableStyling.GetTableGradient()).GetRelativeColor(0.75), 0.75);
            GradientStop grs5 = new GradientStop(tableStyling.GetTableGradient().GetRelativeColor(1), 1.0);

            PaletteDefault.GradientStops.Add(grs1);
            PaletteDefault.GradientStops.Add(grs2);
            PaletteDefault.GradientStops.Add(grs3);
            PaletteDefault.GradientStops.Add(grs4);
            PaletteDefault.GradientStops.Add(grs5);
        }

        /// <summary>
        /// A three-stop gradient from dark olive at the low end through green-yellow at the middle
        /// to green at the top.
        /// </summary>
        public static void LoadPaletteGreen()
        {
            PaletteGreen = new GradientColorPalette();

            GradientStop grs1 = new GradientStop(Colors.DarkOliveGreen, 0.0);
            GradientStop grs3 = new GradientStop(Colors.GreenYellow, 0.5);
            GradientStop grs5 = new GradientStop(Colors.Green, 1.0);

            PaletteGreen.GradientStops.Add(grs1);
            PaletteGreen.GradientStops.Add(grs3);
            PaletteGreen.GradientStops.Add(grs5);
        }

        /// <summary>
        /// Opens the table properties dialog modally over the main window. Nothing changes unless
        /// the dialog returns true. After an accepted dialog the cached cells are invalidated and
        /// both grids are rebuilt, Z strip first.
        /// </summary>
        private void TableSetup()
        {
            var tableSetup = new TableProperties4DView(Table);
            tableSetup.Owner = Application.Current.MainWindow;
            tableSetup.ShowDialog();

            if (!tableSetup.DialogResult.GetValueOrDefault())
            {
                return;
            }

            // Selections are cleared before the rebuild because the old ranges may lie outside a
            // table whose size was just changed.
            Table.InvalidateDataCells();
            _tGrid.Model.Selections.Clear();
            _tGridZ.Model.Selections.Clear();

            InitZAxis();
            InitTable();

            // This needs to run each time the grid columns/rows change.
            _tGrid.Model.HeaderStyle.Background = _tableStyling.HeaderBackground;
            _tGrid.Model.HeaderStyle.Foreground = _tableStyling.HeaderForeground;
            _tGrid.Model.HeaderStyle.Borders.All = _tableStyling.HeaderBorder;

            _tGrid.InvalidateVisual();
            _tGridZ.InvalidateVisual();
        }

        private void ToggleHelpView()
        {
            ShowHelp = !ShowHelp;
        }

        private void Toggle3DSurfaceView()
        {
            Show3DSurface = !Show3DSurface;
        }

        private void ToggleInvertSurfaceY()
        {
            InvertSurfaceY = !InvertSurfaceY;
        }

        private void ToggleLoggedValueCursor()
        {
            ShowLoggedValueCursor = !ShowLoggedValueCursor;
        }

        /// <summary>
        /// Puts the whole table's text form on the clipboard, but only when HasData accepts the
        /// string.
        /// </summary>
        public void CopyWholeTable()
        {
            string tableString = Table?.CopyToClipboardString();

            if (tableString.HasData(false))
            {
                Clipboard.SetText(tableString);
            }
        }

        public void PasteWholeTable()
        {
            var tableString = Clipboard.GetText();
            PasteWholeTable(tableString);
        }

        /// <summary>
        /// Applies the text to the table, rebuilds both grids for any new size, and only then
        /// pushes the result to the device through UpdateDevice.
        /// </summary>
        public void PasteWholeTable(string tableText)
        {
            if (!tableText.HasData(false))
            {
                return;
            }

            Table?.PasteFromClipboardString(tableText);
            InitZAxis();
            InitTable();

            Table?.UpdateDevice();
        }

        /// <summary>
        /// ImportTable returns the file's text, which is pasted exactly like clipboard text, so
        /// files and clipboard share one format.
        /// </summary>
        public void ImportTableFromFile()
        {
            var result = Factory.Files.ImportTable();

            if (result.HasData(false))
            {
                PasteWholeTable(result);
            }
        }

        /// <summary>
        /// Exports the same text as CopyWholeTable, using the table's label for the file.
        /// </summary>
        public void ExportTableToFile()
        {
            var tableString = Table?.CopyToClipboardString();
            if (!tableString.HasData(false))
            {
                return;
            }

            Factory.Files.ExportTable(((IListable)Table).Label, tableString);
        }

        /// <summary>
        /// Moves the two cursor elements to the grid position of the given axis values. Each value
        /// is mapped against its axis breakpoints onto the index sequence in _axisBins, which gives
        /// a fractional cell index, then scaled by cell size and corrected for scrolling. An axis
        /// with one breakpoint leaves its index at 0.
        /// </summary>
        private void UpdateCursorPositions(UIElement cursorXY, UIElement cursorZ, double xVal, double yVal, double zVal)
        {
            double cursorXIndex = 0;
            double cursorYIndex = 0;

            // Find X index
            if (Table.SizeX > 1 && _axisBins.Length >= Table.SizeX)
            {
                // The mapping gets the X breakpoints and a matching slice of the index bins, so a
                // value halfway between breakpoints 2 and 3 gives 2.5.
                cursorXIndex = Mapping.InterpolateDouble2D(xVal, Table.AxisDataX, _axisBins.AsSpan(0, Table.SizeX), Table.SizeX);
            }

            // Find Y index
            if (Table.SizeY > 1 && _axisBins.Length >= Table.SizeY)
            {
                cursorYIndex = Mapping.InterpolateDouble2D(yVal, Table.AxisDataY, _axisBins.AsSpan(0, Table.SizeY), Table.SizeY);
            }

            // first value of first bin is the actual edge of the table, visible from 1,0
            double offsetFromX = _tGrid.HorizontalOffset;
            double offsetFromY = _tGrid.VerticalOffset;

            // For example, index 2.5 with CellWidth 48 and no scroll puts the cursor 120 pixels
            // from the left edge of the cursor canvas.
            double leftPos = cursorXIndex * CellWidth - offsetFromX;
            double topPos = cursorYIndex * CellHeight - offsetFromY;

            Canvas.SetLeft(cursorXY, leftPos);
            Canvas.SetTop(cursorXY, topPos);

            // Z index
            if (Table.SizeZ > 1 && _axisBins.Length >= Table.SizeZ)
            {
                double cursorZIndex = 0;
                // The Z value is truncated to an integer before it is mapped, so 2.7 is placed as
                // 2.
                cursorZIndex = Mapping.InterpolateDouble2D((int)zVal, Table.AxisDataZ, _axisBins.AsSpan(0, Table.SizeZ), Table.SizeZ);

                double offsetFromZ = _tGridZ.HorizontalOffset;
                double leftPosZ = cursorZIndex * CellWidthZ - offsetFromZ;

                Canvas.SetTop(cursorZ, 0);
                Canvas.SetLeft(cursorZ, leftPosZ);
            }
        }

        /// <summary>
        /// Updates the four readout labels on every call. The cursors move only while
        /// ShowLiveValueCursor is set. A missing runtime variable gives an empty label and a cursor
        /// value of 0.
        /// </summary>
        public void UpdateLiveCursorsAndValues(UIElement cursorXY, UIElement cursorZ,
            TextBlock xValLabel, TextBlock yValLabel, TextBlock zValLabel, TextBlock outValLabel)
        {
            if (Table == null)
            {
                return;
            }

            xValLabel.Text = Table.AxisRuntimeX?.DisplayValueString ?? string.Empty;
            yValLabel.Text = Table.AxisRuntimeY?.DisplayValueString ?? string.Empty;
            zValLabel.Text = Table.AxisRuntimeZ?.DisplayValueString ?? string.Empty;
            outValLabel.Text = Table.OutputRuntime?.DisplayValueString ?? string.Empty;

            if (!ShowLiveValueCursor)
            {
                return;
            }

            double cursorXVal = Table.AxisRuntimeX?.BaseValue ?? 0;
            double cursorYVal = Table.AxisRuntimeY?.BaseValue ?? 0;
            double cursorZVal = Table.AxisRuntimeZ?.BaseValue ?? 0;

            UpdateCursorPositions(cursorXY, cursorZ, cursorXVal, cursorYVal, cursorZVal);
        }

        /// <summary>
        /// Same cursor placement as the live cursors but fed from each axis's logged value, and
        /// only while ShowLoggedValueCursor is set.
        /// </summary>
        public void UpdateLoggedCursors(UIElement cursorXY, UIElement cursorZ)
        {
            if (!ShowLoggedValueCursor)
            {
                return;
            }

            double cursorXVal = Table.AxisRuntimeX?.GetLoggedValue() ?? 0;
            double cursorYVal = Table.AxisRuntimeY?.GetLoggedValue() ?? 0;
            double cursorZVal = Table.AxisRuntimeZ?.GetLoggedValue() ?? 0;

            UpdateCursorPositions(cursorXY, cursorZ, cursorXVal, cursorYVal, cursorZVal);
        }

        /// <summary>
        /// Passes the grid selection, in table indices, to the shared palette provider, or -1 for
        /// every bound when nothing is selected. It then marks the active slice's data dirty and
        /// raises a partial update so the surface redraws with the new highlight.
        /// </summary>
        private void OnTableSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            if (SurfaceSeriesCollection == null || _surfacePaletteProvider == null)
            {
                return;
            }

            var count = SurfaceSeriesCollection.Count;
            // The series for _surfaceZpos must exist before it is indexed.
            if (count < (_surfaceZpos + 1))
            {
                return;
            }

            if (GetSelection(out int xMin, out int xMax, out int yMin, out int yMax))
            {
                _surfacePaletteProvider.SetSelection(xMin, xMax, yMin, yMax);
            }
            else
            {
                _surfacePaletteProvider.SetSelection(-1, -1, -1, -1);
            }


            _surfaceSeriesCollection[_surfaceZpos].DataSeries.IsDirty = true;
            _surfaceSeriesCollection[_surfaceZpos].DataSeries.OnDataSeriesChanged(DataSeriesUpdate.SeriesDataChanged, DataSeriesAction.UpdatePart);
        }

        /// <summary>
        /// Only a single-column selection in the Z strip changes the slice. Its left column is the
        /// new Zpos, and the setter rebuilds the grid when the value differs.
        /// </summary>
        private void TGridZ_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            if (Table == null)
            {
                return;
            }

            if (e.Range.Width == 1)
            {
                Zpos = e.Range.Left;
            }
        }

        private void TGridZ_SelectionChanging(object sender, GridSelectionChangingEventArgs e)
        {
            var width = e.Range.Width;
        }

        /// <summary>
        /// Finds the table shown by this navigation item, points the help region at it, then builds
        /// the header, both grids and the surfaces and subscribes to data and theme changes. If no
        /// table is found, it logs a warning and stops before subscribing to anything.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            #region Get Table

            IVariableReference helpVar = null;

            // The handler is removed from the previous table first, so data events from a table no
            // longer shown do not rebuild this view.
            if (Table != null)
            {
                Table.NewDataReceived -= OnTableDataUpdated;
            }

            try
            {
                // The break leaves only the inner loop, so if several groups hold a table, the
                // last one found is used.
                foreach (var group in MasterNavItem.VisibleVariablesGroups)
                {
                    foreach (var v in group.VariablesForDisplay)
                    {
                        if (v.Variable is ITable4D output)
                        {
                            helpVar = v;
                            Table = output;
                            break;
                        }
                    }
                }

                NavigationParameters param = new NavigationParameters();
                // The help view is navigated even when no table was found, in which case it
                // receives a null help variable.
                param.Add("HelpVariable", helpVar);
                _regionManager.RequestNavigate("RegionHelpTable", "HelpView", param);
            }
            catch (Exception ex)
            {
                Factory.Logger.Log(ex, "Error finding table reference.", LogLevel.Error, nameof(OnNavigatedTo));
            }

            if (Table == null)
            {
                Factory.Logger.Log(Errors.TableReferenceNotFound, LogLevel.Warning, nameof(OnNavigatedTo));
                return;
            }

            #endregion // Get Table

            InitView();

            // Cached cells are invalidated before the grids are rebuilt so the first paint reads
            // current table data.
            Table.InvalidateDataCells();

            InitZAxis();
            InitTable();

            Table.NewDataReceived += OnTableDataUpdated;
            ThemeSettings.Instance.ThemeChanged += OnThemeChanged;
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// New table data can rebuild the grids and surfaces, so the work goes through
        /// Factory.RunDispatcherAction rather than running in the event handler directly.
        /// </summary>
        private void OnTableDataUpdated(object sender, VariableEventArgs e)
        {
            Factory.RunDispatcherAction(() =>
            {
                Table.InvalidateDataCells();
                InitZAxis();
                InitTable();
                RaisePropertyChanged(string.Empty);
            });

        }

        /// <summary>
        /// Both grids are rebuilt because cell sizes follow the theme font size. The static surface
        /// palettes are not rebuilt here.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            InitTable();
            InitZAxis();
        }

        /// <summary>
        /// Removes both subscriptions and saves the surface camera under the table's ID, but only
        /// when surfaces were built, so InitSurface can restore the camera next time.
        /// </summary>
        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);

            if (Table != null)
            {
                Table.NewDataReceived -= OnTableDataUpdated;
            }

            ThemeSettings.Instance.ThemeChanged -= OnThemeChanged;

            // Save surface camera orientation.
            if (SurfaceSeriesCollection != null && Table != null)
            {
                // Each value is written with one decimal place, comma separated, which is the
                // three-part form InitSurface parses.
                var split = $"{SurfaceCameraYaw.ToString("0.0")},{SurfaceCameraPitch.ToString("0.0")},{SurfaceCameraRadius.ToString("0.0")}";
                AppConfig.Write("Views", $"TableSurfaceCam_{((IListable)Table).ID}", split);
            }
        }

        /// <summary>
        /// Turns the held modifiers into a string in the fixed order Ctrl, Shift, Alt, so Ctrl plus
        /// Shift gives "CtrlShift", and passes it on with the key name.
        /// </summary>
        public bool KeyDownTable(KeyEventArgs e)
        {
            var mod = "";
            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                mod += "Ctrl";
            }

            if (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift))
            {
                mod += "Shift";
            }

            if (e.KeyboardDevice.IsKeyDown(Key.LeftAlt) || e.KeyboardDevice.IsKeyDown(Key.RightAlt))
            {
                mod += "Alt";
            }

            return KeyDownTable(e.Key.ToString(), mod);
        }

        /// <summary>
        /// Maps a key name and modifier string to an internal command name, then runs that command.
        /// It returns true when the key was used. The string overload also lets double click and
        /// Enter handling send "Enter" directly.
        /// </summary>
        public bool KeyDownTable(string key, string mod = "")
        {
            // With Shift alone, only the listed keys are used. Shift+8 and Shift+= become multiply
            // and add, and Shift+PageUp/PageDown give the largest step of 100. Any other Shift key
            // returns false.
            if (mod == "Shift")
            {
                if (key == "D8")
                {
                    key = "Multiply";
                }
                else if (key == "OemPlus")
                {
                    key = "Add";
                }
                else if (key == "PageUp")
                {
                    key = "Inc+++";
                }
                else if (key == "PageDown" || key == "Next")
                {
                    key = "Inc---";
                }
                else
                {
                    return false;
                }
            }
            // This test is a separate if, so a key already renamed under Shift falls into the
            // plain-key branch below, where none of the plain names match and it passes through
            // unchanged.
            if (mod == "Ctrl")
            {
                if (key == "PageUp")
                {
                    key = "Inc+";
                }
                else if (key == "PageDown" || key == "Next")
                {
                    key = "Inc-";
                }
                else if (key == "Left")
                {
                    key = "DupL";
                }
                else if (key == "Right")
                {
                    key = "DupR";
                }
                else if (key == "Up")
                {
                    key = "DupU";
                }
                else if (key == "Down")
                {
                    key = "DupD";
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // No modifier, or any combination other than exactly Ctrl or Shift, lands here.
                // PageUp/PageDown step by 10, and I, C and R pick bilinear, column (Y) and row (X)
                // interpolation.
                if (key == "PageUp")
                {
                    key = "Inc++";
                }
                else if (key == "PageDown" || key == "Next")
                {
                    key = "Inc--";
                }
                else if (key == "I")
                {
                    key = "InterpBi";
                }
                else if (key == "C")
                {
                    key = "InterpY";
                }
                else if (key == "R")
                {
                    key = "InterpX";
                }
            }

            // Unmapped names fall through to the value-entry cases below, or to default, which
            // returns false so the grid keeps its own handling.
            switch (key)
            {
                case "A": // Display Properties
                    TableSetup();
                    return true;
                case "Inc+":
                case "Inc-":
                case "Inc++":
                case "Inc--":
                case "Inc+++":
                case "Inc---":
                    IncrementValue(key);
                    return true;
                case "InterpX":
                case "InterpY":
                case "InterpBi":
                    InterpolateSelection(key);
                    return true;
                case "DupL":
                case "DupR":
                case "DupU":
                case "DupD":
                    DuplicateCells(key);
                    return true;
                case "D0":
                case "D1":
                case "D2":
                case "D3":
                case "D4":
                case "D5":
                case "D6":
                case "D7":
                case "D8":
                case "D9":
                    // A digit starts a change dialog with "=" plus that digit, so "D5" becomes
                    // "=5". Number pad digits are handled the same way.
                    ChangeValue(key.Replace("D", "="));
                    return true;
                case "NumPad0":
                case "NumPad1":
                case "NumPad2":
                case "NumPad3":
                case "NumPad4":
                case "NumPad5":
                case "NumPad6":
                case "NumPad7":
                case "NumPad8":
                case "NumPad9":
                    ChangeValue(key.Replace("NumPad", "="));
                    return true;
                case "Enter":
                case "Return":
                case "Equals":
                case "OemPlus":
                    ChangeValue("=");
                    return true;
                case "Add":
                    ChangeValue("+");
                    return true;
                case "OemMinus":
                case "Subtract":
                    ChangeValue("=-");
                    return true;
                case "Divide":
                case "OemQuestion":
                    ChangeValue("/");
                    return true;
                case "Multiply":
                    ChangeValue("*");
                    return true;
                case "Decimal":
                case "OemPeriod":
                    ChangeValue("=0.");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds a fixed step to every selected cell of the active slice. The step is 1, 10 or 100
        /// with its sign taken from the command name, and it is added to the stored value from
        /// GetValueXYZ, not to the display value. Tables with enumerations are never changed, and
        /// an unknown name gives a step of 0.
        /// </summary>
        public void IncrementValue(string amount)
        {
            if (Table == null)
            {
                return; //Check for null
            }

            if (Table.Enumerations != null)
            {
                return; //Check if the table data should be enumerated based on the conditional variable
            }

            if (!GetSelection(out int xMin, out int xMax, out int yMin, out int yMax))
            {
                return;
            }

            int offset = 0;
            // Drops the three-letter "Inc" prefix, so "Inc---" becomes "---" and a step of -100.
            amount = amount.Substring(3);
            switch (amount)
            {
                case "+":
                    offset = 1;
                    break;
                case "++":
                    offset = 10;
                    break;
                case "+++":
                    offset = 100;
                    break;
                case "-":
                    offset = -1;
                    break;
                case "--":
                    offset = -10;
                    break;
                case "---":
                    offset = -100;
                    break;
            }

            int z = Zpos;

            // Writes are made with UndoRedoType.None between CellEditBegin and CellEditEnd, which
            // groups the whole selection as one edit.
            Table?.CellEditBegin();

            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    double value = Table.GetValueXYZ(z, y, x);
                    Table.SetValueXYZ(z, y, x, value + offset, UndoRedoType.None);
                }
            }

            Table?.CellEditEnd(UndoRedoType.None);
            PopulateTableGrid();
        }

        /// <summary>
        /// Copies the selected block one cell toward the given side within the active slice, then
        /// moves the current cell and the selection with it. Nothing happens if the block already
        /// touches that edge of the table.
        /// </summary>
        public void DuplicateCells(string direction)
        {
            if (Table == null)
            {
                return;
            }

            if (_tGrid.Model.SelectedCells.IsEmpty)
            {
                return;
            }

            if (!GetSelection(out int xMin, out int xMax, out int yMin, out int yMax))
            {
                return;
            }

            int z = Zpos;
            int offsetX = 0;
            int offsetY = 0;

            switch (direction)
            {
                case "DupL":
                    offsetX = xMin > 0 ? -1 : 0;
                    break;
                case "DupR":
                    offsetX = xMax < Table.SizeX - 1 ? 1 : 0;
                    break;
                case "DupU":
                    offsetY = yMin > 0 ? -1 : 0;
                    break;
                case "DupD":
                    offsetY = yMax < Table.SizeY - 1 ? 1 : 0;
                    break;
            }

            if (offsetX == 0 && offsetY == 0)
            {
                return;
            }

            // When the block moves right or down, it is walked from the far end. For example, with
            // columns 2..4 moving right, 4 is copied to 5, then 3 to 4, then 2 to 3. Walking
            // forward would copy column 2 all the way across.
            bool reverse = offsetX > 0 || offsetY > 0;

            Table?.CellEditBegin();

            if (reverse) //Loop backwards to prevent cells from being copied to themselves more than once
            {
                for (int y = yMax; y >= yMin; y--)
                {
                    for (int x = xMax; x >= xMin; x--)
                    {
                        TableIndex source = new TableIndex(x, y, z);
                        TableIndex destination = new TableIndex(x + offsetX, y + offsetY, z);
                        Table.CopyValueXYZ(source, destination);
                    }
                }
            }
            else
            {
                for (int y = yMin; y <= yMax; y++)
                {
                    for (int x = xMin; x <= xMax; x++)
                    {
                        TableIndex source = new TableIndex(x, y, z);
                        TableIndex destination = new TableIndex(x + offsetX, y + offsetY, z);
                        Table.CopyValueXYZ(source, destination);
                    }
                }
            }

            Table?.CellEditEnd(UndoRedoType.None);
            PopulateTableGrid();
            // The current cell lands on the block's new leading row and column, converted back to
            // grid indices by adding the headers.
            _tGrid.CurrentCell.MoveTo((offsetY > 0 ? yMax : yMin) + offsetY + HeaderRows, (offsetX > 0 ? xMax : xMin) + offsetX + HeaderColumns);
            SetSelection(xMin + offsetX, xMax + offsetX, yMin + offsetY, yMax + offsetY);
        }

        public void InterpolateX() => InterpolateSelection("InterpX");

        public void InterpolateY() => InterpolateSelection("InterpY");

        public void InterpolateXY() => InterpolateSelection("InterpBi");

        /// <summary>
        /// Replaces the selected cells with straight-line values between the selection's edges,
        /// along rows, columns or both. Unknown direction names still wrap an edit but change
        /// nothing.
        /// </summary>
        public void InterpolateSelection(string direction)
        {
            if (Table == null)
            {
                return;
            }

            if (_tGrid.Model.SelectedCells.IsEmpty)
            {
                return;
            }

            if (!GetSelection(out int xMin, out int xMax, out int yMin, out int yMax))
            {
                return;
            }

            int z = Zpos;
            bool doX = false;
            bool doY = false;

            if (direction == "InterpX")
            {
                doX = true;
            }
            else if (direction == "InterpY")
            {
                doY = true;
            }
            else if (direction == "InterpBi")
            {
                doX = true;
                doY = true;
            }

            // sX and sY count selected columns and rows. A width of 1 gives a step of 0, so that
            // row or column keeps its start value.
            int sX = ((xMax - xMin) + 1);
            int sY = ((yMax - yMin) + 1);

            Table?.CellEditBegin();

            if (doX)
            {
                for (int y = 0; y < sY; y++)
                {
                    int yy = yMin + y;

                    double valS = Table.GetValueXYZ(z, yy, xMin);
                    double valE = Table.GetValueXYZ(z, yy, xMax);
                    // For example, xMin 2 and xMax 5 holding 10 and 40 give sX 4 and a step of 10,
                    // so the row becomes 10, 20, 30, 40.
                    double stepSize = sX > 1 ? (valE - valS) / (sX - 1) : 0;

                    for (int x = 0; x < sX; x++)
                    {
                        int xx = (xMin + x);
                        double valNew = valS + (stepSize * x);

                        Table.SetValueXYZ(z, yy, xx, valNew, UndoRedoType.None);
                    }
                }
            }
            // For bilinear interpolation the column pass runs after the row pass, so it
            // interpolates between top and bottom rows that have already been smoothed along X.
            if (doY)
            {
                for (int x = 0; x < sX; x++)
                {
                    int xx = xMin + x;

                    double valS = Table.GetValueXYZ(z, yMin, xx);
                    double valE = Table.GetValueXYZ(z, yMax, xx);
                    double stepSize = sY > 1 ? (valE - valS) / (sY - 1) : 0;

                    for (int y = 0; y < sY; y++)
                    {
                        int yy = (yMin + y);
                        double valNew = valS + (stepSize * y);
                        Table.SetValueXYZ(z, yy, xx, valNew, UndoRedoType.None);
                    }
                }
            }

            Table?.CellEditEnd(UndoRedoType.None);

            PopulateTableGrid();
        }

        /// <summary>
        /// Shows the change-value dialog with the typed key text, then applies the chosen mode and
        /// value to every selected cell of the active slice. Nothing is written if the dialog is
        /// cancelled, returns an invalid mode, or no cells are selected.
        /// </summary>
        public void ChangeValue(string key)
        {
            var dialog = new ChangeValueView(Table, key.Replace("D", "="), true);
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();

            if (dialog.DialogResult.GetValueOrDefault() && dialog.ChangeMode != VariableChangeModes.Invalid)
            {
                if (!GetSelection(out int xMin, out int xMax, out int yMin, out int yMax))
                {
                    return;
                }

                var z = Zpos;

                Table?.CellEditBegin();

                for (int y = yMin; y <= yMax; y++)
                {
                    for (int x = xMin; x <= xMax; x++)
                    {
                        var zz = z;
                        var yy = y;
                        var xx = x;
                        Table.ChangeValueXYZ(zz, yy, xx, dialog.ChangeMode, dialog.ChangeValue);
                    }
                }

                Table?.CellEditEnd(UndoRedoType.None);

                PopulateTableGrid();
            }
        }

        /// <summary>
        /// Ends a deferred update: the first key release after _waitForKeyUp was set clears it and
        /// redraws the active slice's surface.
        /// </summary>
        public void KeyUp(KeyEventArgs e)
        {
            if (_waitForKeyUp)
            {
                _waitForKeyUp = false;
                UpdateSurface(Zpos);
            }
        }

        public void ClearSelection()
        {
            _tGrid.Model.Selections.Clear();
        }

        /// <summary>
        /// Converts the grid selection into inclusive table index bounds and returns false with -1
        /// for every bound when nothing is selected. A range that starts on the header row or
        /// header column is widened to the whole data span on that axis before the header offset is
        /// removed.
        /// </summary>
        public bool GetSelection(out int xMin, out int xMax, out int yMin, out int yMax)
        {
            if (_tGrid.Model.SelectedCells.IsEmpty)
            {
                xMin = -1;
                xMax = -1;
                yMin = -1;
                yMax = -1;
                return false;
            }

            var selectedRange = _tGrid.Model.SelectedCells;

            yMin = selectedRange.Top;
            yMax = yMin + (selectedRange.Height > 0 ? selectedRange.Height - 1 : 0);

            xMin = selectedRange.Left;
            xMax = xMin + (selectedRange.Width > 0 ? selectedRange.Width - 1 : 0);

            // With 6 rows of data, a selection starting on header row 0 becomes grid rows 1..6,
            // which are table rows 0..5 after HeaderRows is subtracted. The SizeX test matches the
            // case where a header row exists.
            if (Table.SizeX > 1 && yMin == 0)
            {
                yMin = 1;
                yMax = Table.SizeY;
            }

            if (Table.SizeY > 1 && xMin == 0)
            {
                xMin = 1;
                xMax = Table.SizeX;
            }

            // Grid indices include the header row and column, and table indices do not.
            // SetSelection performs the reverse step.
            xMin = xMin - HeaderColumns;
            xMax = xMax - HeaderColumns;
            yMin = yMin - HeaderRows;
            yMax = yMax - HeaderRows;

            return true;
        }

        /// <summary>
        /// Selects the given inclusive table range in the grid. A range whose minimum exceeds its
        /// maximum on either axis is ignored, and the existing selection is kept.
        /// </summary>
        public void SetSelection(int xMin, int xMax, int yMin, int yMax)
        {
            xMin = xMin + HeaderColumns;
            xMax = xMax + HeaderColumns;
            yMin = yMin + HeaderRows;
            yMax = yMax + HeaderRows;

            if (xMin > xMax)
            {
                return;
            }
            if (yMin > yMax)
            {
                return;
            }

            _tGrid.Model.Selections.Clear();
            _tGrid.Model.Selections.Add(GridRangeInfo.Auto(yMin, xMin, yMax, xMax));
        }

        #region Grid Event Handlers

        private void TGridModel_OnSelectionChanging(object sender, GridSelectionChangingEventArgs e)
        {
            // If the click is right click and occurs over the current selection,
            // cancel the selection change and preserve the current selection
            if (e.Reason == GridSelectionReason.ContextClick && System.Windows.Input.Mouse.RightButton == MouseButtonState.Pressed)
            {
                if (_tGrid.Model.SelectedRanges.AnyRangeContains(e.ClickRange))
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Catches keys before the grid's own editing sees them. Enter opens the change dialog,
        /// PageUp/PageDown and Ctrl+arrows go to the table commands, and Ctrl+Z/Ctrl+Y undo and
        /// redo. Each of these is cancelled for the grid whether or not KeyDownTable used it.
        /// </summary>
        private void TGrid_OnCurrentCellPreviewKeyDown(object sender, GridCellKeyEventArgs args)
        {
            if (args.Key == Key.Enter || args.Key == Key.Return)
            {
                args.Handled = KeyDownTable("Enter");
                args.Cancel = true;
            }

            if (args.Key == Key.PageDown || args.Key == Key.PageUp)
            {
                args.Handled = KeyDownTable(args.KeyEventArgs);
                args.Cancel = true;
            }

            if (args.KeyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                // If user enters ctrl + arrows:
                if (args.Key == Key.Up || args.Key == Key.Down ||
                    args.Key == Key.Left || args.Key == Key.Right)
                {
                    args.Handled = KeyDownTable(args.KeyEventArgs);
                    args.Cancel = true; // Prevent SyncFusion grid from using ctrl + arrow inputs.
                }
            }

            // Undo
            if (args.Key == Key.Z && args.KeyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                args.Handled = true;
                args.Cancel = true;

                // Undo and redo go through the undo manager. When there is none, the key is still
                // swallowed and nothing happens.
                _appController.UndoManager?.Undo();
            }

            // Redo
            if (args.Key == Key.Y && args.KeyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                args.Handled = true;
                args.Cancel = true;

                _appController.UndoManager?.Redo();
            }
        }

        /// <summary>
        /// Every other key reaching the current cell goes through the same key mapping, so digits,
        /// operators and the interpolation letters edit the selection.
        /// </summary>
        private void TGrid_OnCurrentCellKeyDown(object sender, GridCellKeyEventArgs args)
        {
            args.Handled = KeyDownTable(args.KeyEventArgs);
        }

        private void TGrid_OnKeyUp(object sender, KeyEventArgs e)
        {
            KeyUp(e);
        }

        /// <summary>
        /// A double click acts like Enter and opens the change-value dialog for the selection.
        /// </summary>
        private void TGrid_OnCellClick(object sender, GridCellClickEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                bool handled = KeyDownTable("Enter");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Supplies every cell's style and text on demand, so the grid holds no data of its own.
        /// Header cells show axis values on the header colours. Data cells show the active slice's
        /// display string on a gradient colour from the cell's range offset, with text colour
        /// chosen for contrast. Every cell is read-only.
        /// </summary>
        private void TGrid_OnQueryCellInfo(object sender, GridQueryCellInfoEventArgs e)
        {
            if (Table is null)
            {
                e.Handled = true;
                return;
            }

            int x = e.Cell.ColumnIndex - HeaderColumns;
            int y = e.Cell.RowIndex - HeaderRows;

            e.Style.Font.FontSize = ThemeSettings.Instance.FontSizeNormal;

            // Only the top-left corner has both indices negative, and it stays blank.
            if (x < 0 && y < 0)
            {
                e.Style.Background = _tableStyling.HeaderBackground;
                e.Style.Foreground = _tableStyling.HeaderForeground;
                e.Style.CellValue = "";
            }
            else if (y < 0)
            {
                e.Style.Background = _tableStyling.HeaderBackground;
                e.Style.Foreground = _tableStyling.HeaderForeground;
                e.Style.CellValue = Table.GetAxisDisplayValueStringX(x);
            }
            else if (x < 0)
            {
                e.Style.Background = _tableStyling.HeaderBackground;
                e.Style.Foreground = _tableStyling.HeaderForeground;
                e.Style.CellValue = Table.GetAxisDisplayValueStringY(e.Cell.RowIndex - HeaderRows);
            }
            else
            {
                // Data cells always read from the current Zpos, so changing the slice and
                // invalidating the grid is enough to show the other slice.
                TableCell cell = Table.GetCellXYZ(Zpos, y, x);
                SolidColorBrush targetColour = _tableStyling.GetNewGradientColourBrush(cell.RangeOffset);

                e.Style.Background = targetColour;
                // Picks the dark or light foreground from the table styling according to the
                // background colour, so values stay readable on both ends of the gradient.
                e.Style.Foreground = new SolidColorBrush(TableUtils.TextColorForBackgroundColor(
                    targetColour.Color,
                    _tableStyling.TableCellForegroundDark.Color,
                    _tableStyling.TableCellForegroundLight.Color)
                );
                e.Style.CellValue = cell.DisplayValueString;
            }

            e.Style.HorizontalAlignment = HorizontalAlignment.Center;
            e.Style.VerticalAlignment = VerticalAlignment.Center;
            e.Style.AcceptsReturn = false;
            e.Style.ReadOnly = true;

            e.Handled = true;
        }

        /// <summary>
        /// The viewport is the visible area and the extent the full scrolled size. Both feed the
        /// axis label position properties above.
        /// </summary>
        private void TGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            TableWindowActualHeight = _tGrid.ViewportHeight;
            TableWindowActualWidth = _tGrid.ViewportWidth;
            TableActualHeight = _tGrid.ExtentHeight;
            TableActualWidth = _tGrid.ExtentWidth;
        }

        /// <summary>
        /// A whole-table copy is narrowed to the data cells, so axis headers are not copied with
        /// the values.
        /// </summary>
        private void TGridModel_OnClipboardCopy(object sender, GridCutPasteEventArgs e)
        {
            bool copyWholeTable = e.RangeList.ActiveRange.IsTable;

            if (copyWholeTable)
            {
                e.RangeList.Clear();
                e.RangeList.Add(GridRangeInfo.Auto(HeaderRows, HeaderColumns,
                    Table.SizeY - 1 + HeaderRows,
                    Table.SizeX - 1 + HeaderColumns));
            }
        }

        /// <summary>
        /// Takes over every paste. Text that starts with the full-table marker replaces the whole
        /// table. Other text is read as rows of tab, comma or semicolon separated numbers and
        /// written into the active slice from the top-left of the selection.
        /// </summary>
        private void TGridModel_OnClipboardPaste(object sender, GridCutPasteEventArgs e)
        {
            e.Handled = true;

            var clipboardText = Clipboard.GetText(TextDataFormat.Text);
            if (!clipboardText.HasData(false))
            {
                return;
            }

            // This prefix marks text from the table's own CopyToClipboardString, which
            // PasteWholeTable reads with its size and axes.
            if (clipboardText.StartsWith("Valvario 4D Table"))
            {
                PasteWholeTable(clipboardText);
                return;
            }

            //Determine if we should start pasting at the grid inputs or at the row/col headers
            //  - Pasting with offset: should return 1 column, multiple values - attempt paste at grid inputs
            //  - Pasting at same dimensionality: should return multiple columns, multiple values - attempt paste at row/col headers

            int sourceOffsetX = 0;
            int sourceOffsetY = 0;

            // A leading tab means the text includes a header row and column, so the first row and
            // first column are skipped when they exist in this grid.
            if (clipboardText.StartsWith("\t"))
            {
                sourceOffsetX = HeaderColumns;
                sourceOffsetY = HeaderRows;
            }

            clipboardText = clipboardText.Replace("\r\n", "\n"); // accounts for different kinds of line endings used by different programs
            // Splitting "a\nb\n" gives three entries with an empty last one, which the loop skips.
            // With a header row skipped, the count is reduced by one more.
            string[] clipboardRows = clipboardText.Split('\n');
            int clipboardRowCount = clipboardRows.Length - sourceOffsetY;
            if (clipboardRowCount < 1)
            {
                return; //No rows to import
            }

            int clipboardColumnCount = 0; // Column count is taken from the first pasted row
            // A whole-table target is narrowed to the data cells, so the paste starts at the first
            // data cell rather than on a header.
            if (e.RangeList.ActiveRange.IsTable)
            {
                e.RangeList.Clear();
                e.RangeList.Add(GridRangeInfo.Auto(HeaderRows, HeaderColumns,
                    Table.SizeY - 1 + HeaderRows,
                    Table.SizeX - 1 + HeaderColumns));
            }

            // Figure out where the top left corner of the text should go.
            var selectionLeft = e.RangeList.ActiveRange.Left - HeaderColumns;
            // The top-left of the active range, converted to table indices, becomes the position
            // of the first pasted value.
            var selectionTop = e.RangeList.ActiveRange.Top - HeaderRows;

            int z = Zpos;
            Table.CellEditBegin();

            for (int y = 0; y < clipboardRowCount; y++)
            {
                if (clipboardRows[sourceOffsetY+y].Length < 1)
                {
                    continue;
                }

                // Tabs and semicolons become commas, so spreadsheet rows and semicolon-separated
                // lists parse the same way.
                var clipboardRow = clipboardRows[sourceOffsetY+y].Replace('\t', ',');

                clipboardRow = clipboardRow.Replace(';', ',');

                double[] newVals;
                try
                {
                    newVals = clipboardRow.SplitToDoubleArray(',');
                }
                catch
                {
                    // A row that fails to parse ends the edit and repaints. Rows already written
                    // stay in the table and the rest are dropped.
                    Table.CellEditEnd(UndoRedoType.None);
                    PopulateTableGrid();

                    return;
                }

                if (y == 0)
                {
                    // The first row sets the column count. Later rows are read only up to that
                    // many values.
                    clipboardColumnCount = newVals.Length - sourceOffsetX;
                }

                for (int x = 0; x < clipboardColumnCount; x++)
                {
                    // Stop if this row is shorter than the first row
                    if (newVals.Length < clipboardColumnCount + sourceOffsetX)
                    {
                        // The length check does not depend on x, so a row shorter than the first
                        // one is skipped whole at x = 0.
                        break;
                    }

                    //Parse the next value in the row depending on the correct value type
                    int yCellIndex = selectionTop + y;
                    int xCellIndex = selectionLeft + x;
                    // Pasted numbers are display values, so each is converted back to the table's
                    // raw scale and cast to an integer before it is stored.
                    int rawVal = (int)Table.CalculateRawValueFromDisplayValue(newVals[sourceOffsetX + x]);

                    Table.SetValueXYZ(z, yCellIndex, xCellIndex, rawVal, UndoRedoType.None);
                }
            }


            // One CellEditEnd closes the whole paste, and the grid and the active surface are
            // repainted once.
            Table.CellEditEnd(UndoRedoType.None);
            PopulateTableGrid();
        }

        #endregion // Grid Event Handlers
    }
}
