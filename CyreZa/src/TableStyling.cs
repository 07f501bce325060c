/*
 * Holds the shared brushes, pens and sizes for the CAN table and bit editor views, and maps a 0 to
 * 1 offset onto a five-stop colour gradient for heat maps and bar graphs. One instance is created
 * when the class is first used, and GetInstance returns it. Its constructor builds the gradient
 * and fills a brush cache by sampling the gradient in 0.01 steps. GetGradientColourBrush reuses
 * cached brushes keyed by their ARGB colour, while GetNewGradientColourBrush builds a fresh brush
 * on every call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CyreZa
{
    public class TableStyling
    {
        /// <summary>
        /// Static initialisers run in declaration order, and _instance is declared before the
        /// static bit-editor brushes. This constructor therefore runs while those brushes are still
        /// null and must not read them. The instance field initialisers, including the brush
        /// dictionary, have already run by this point.
        /// </summary>
        private TableStyling()
        {
            _tableGradientDefault = InitDefaultGradientStopCollection();
            PreloadTableBrushes(); //This reduces flicker in the table on scrolling
        }
        //colours for CanTableView 
        private static readonly TableStyling _instance = new TableStyling();
        public static TableStyling GetInstance()
        {
            return _instance;
        }
        public Pen HeaderBorder { get { return _headerBorder; } }
        public SolidColorBrush HeaderBackground { get { return _headerBackground; } }
        public SolidColorBrush HeaderForeground { get { return _headerForeground; } }

        public SolidColorBrush SelectionBorder { get { return _selectionBorder; } }
        public SolidColorBrush SelectionAlpha { get { return _selectionAlpha; } }

        public double SelectionBorderThickness { get { return _selectionBorderThickness; } }
        public SolidColorBrush TableCellForegroundLight { get { return _tableCellForegroundLight; } }
        public SolidColorBrush TableCellForegroundDark { get { return _tableCellForegroundDark; } }

        //bit editor stuff
        const double _headerBorderThickness = 1;
        const double _selectionBorderThickness = 2;

        static readonly SolidColorBrush _canBitsForeground = new SolidColorBrush(Colors.White);
        public static SolidColorBrush CANBitsForeground { get { return _canBitsForeground; } }
        static readonly SolidColorBrush _canBitUnused = new SolidColorBrush(Colors.Black);
        public static SolidColorBrush CANBitUnused { get { return _canBitUnused; } }
        static readonly SolidColorBrush _canBitUsed = new SolidColorBrush(Color.FromArgb(0xff, 0x46, 0x46, 0x46));
        public static SolidColorBrush CANBitUsed { get { return _canBitUsed; } }
        static readonly SolidColorBrush _canBitSelected = new SolidColorBrush(Color.FromArgb(0xff, 0x0, 0x64, 0x0));
        public static SolidColorBrush CANBitSelected { get { return _canBitSelected; } }
        static readonly SolidColorBrush _canBitConflict = new SolidColorBrush(Colors.Red);
        public static SolidColorBrush CANBitConflict { get { return _canBitConflict; } }
        static readonly SolidColorBrush _canBitOverflow = new SolidColorBrush(Colors.Orange);
        public static SolidColorBrush CANBitOverflow { get { return _canBitOverflow; } }
        static readonly SolidColorBrush _canBitMultiplexor = new SolidColorBrush(Colors.GreenYellow);
        public static SolidColorBrush CANBitMultiplexor { get { return _canBitMultiplexor; } }
        static readonly SolidColorBrush _canBitChecksum = new SolidColorBrush(Colors.BlueViolet);
        public static SolidColorBrush CANBitChecksum { get { return _canBitChecksum; } }

        // GRID CELLS
        public double BitCellWidth { get { return _bitCellWidth; } }
        public double BitCellHeight { get { return _bitCellHeight; } }

        readonly SolidColorBrush _selectionAlpha = new SolidColorBrush(Color.FromArgb(0x80, 0x0, 0xff, 0x0));
        readonly SolidColorBrush _selectionBorder = new SolidColorBrush(Color.FromArgb(0xff, 0x0, 0xff, 0x0));
        readonly SolidColorBrush _headerBackground = new SolidColorBrush(Color.FromArgb(0xff, 0x28, 0x28, 0x28));
        readonly SolidColorBrush _headerForeground = new SolidColorBrush(Color.FromArgb(0xff, 0xff, 0xff, 0xff));
        readonly Pen _headerBorder = new Pen(new SolidColorBrush(Color.FromArgb(0xff, 0x46, 0x46, 0x46)), _headerBorderThickness);
        /// <summary>
        /// Cache of gradient brushes keyed by the colour packed by ColorAsArgb, so offsets that
        /// land on the same colour share one brush.
        /// </summary>
        readonly Dictionary<uint, SolidColorBrush> _tableColorBrushes = new Dictionary<uint, SolidColorBrush>();
        readonly SolidColorBrush _tableCellForegroundLight = new SolidColorBrush(Color.FromArgb(0xff, 0xff, 0xff, 0xff));
        readonly SolidColorBrush _tableCellForegroundDark = new SolidColorBrush(Color.FromArgb(0xff, 0x0, 0x0, 0x0));

        private readonly double _bitCellWidth = 26;
        private readonly double _bitCellHeight = 26;

        ///
        /// Below are the functions for getting colours in Heat Maps/Bar Graph/Etc
        ///
        GradientStopCollection _tableGradientDefault;

        public GradientStopCollection GetTableGradient()
        {
            return _tableGradientDefault;
        }

        GradientStopCollection InitDefaultGradientStopCollection()
        {
            // Five evenly spaced stops span offsets 0 to 1, the same range the preload loop
            // samples.
            GradientStopCollection tableGradientDefault = new GradientStopCollection
            {
                new GradientStop(Colors.DarkViolet, 0.0),
                new GradientStop(Colors.Blue, 0.25),
                new GradientStop(Colors.Lime, 0.50),
                new GradientStop(Colors.Yellow, 0.75),
                new GradientStop(Colors.Red, 1.0),
            };

            return tableGradientDefault;
        }

        void PreloadTableBrushes()
        {
            // The step is added in floating point, so i drifts slightly from exact hundredths;
            // rounding to two decimals in GetGradientColourBrush brings each sample back to a
            // hundredth.
            for (double i = 0; i <= 1; i = i + 0.01)
            {
                GetGradientColourBrush(i);
            }
        }

        public SolidColorBrush GetGradientColourBrush(double offset)
        {
            // Rounding to two places limits lookups to hundredths, so 0.123 and 0.118 both become
            // 0.12; this bounds the cache to the colours found at those offsets.
            Color color = GetTableGradient().GetRelativeColor(Math.Round(offset, 2));
            if (_tableColorBrushes.TryGetValue(ColorAsArgb(color), out SolidColorBrush? brush))
            {
                return brush;
            }
            // On a miss the brush is created and stored under the same key, so the next request
            // for that colour returns this object.
            SolidColorBrush newBrush = new SolidColorBrush(color);
            _tableColorBrushes.Add(ColorAsArgb(color), newBrush);
            return newBrush;
        }


        //Don't use the dictionary at the moment, and just send back a completely new SolidColourBrush
        public SolidColorBrush GetNewGradientColourBrush(double offset)
        {
            // Same colour lookup as GetGradientColourBrush, but the result never enters the cache,
            // so each call returns a separate brush.
            Color color = GetTableGradient().GetRelativeColor(Math.Round(offset, 2));
            SolidColorBrush newBrush = new SolidColorBrush(color);
            return newBrush;
        }


        uint ColorAsArgb(Color color)
        {
            // Packs the four channels into one value with alpha in the top byte, so opaque red
            // becomes 0xFFFF0000. The shifts run in int, which goes negative once alpha reaches
            // 0x80, and the cast to uint keeps the same bits.
            return (uint)((color.A << 24) | (color.R << 16) | (color.G << 8) | color.B);
        }

    }
}
