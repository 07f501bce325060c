/*
 * Backs a setup dialog for a table with X, Y and Z axes, tallying the axis and data cells its
 * three axis editors would use against the table's limits. The axis editors come from the view,
 * and each one's Init receives this view model and the table. UpdateCellCounts recomputes the
 * count texts and OK flags and notifies the bound colour, validity and tab-header properties.
 * UpdateTable validates, works out which axes differ from the table, offers to interpolate the
 * existing data onto the new axes, and then writes sizes, axis values, runtime modes and any
 * interpolated values between ConfigEditBegin and ConfigEditEnd. Interpolated values are looked up
 * from the old table contents, so they are computed before the table is resized.
 */
using CyreZa.Core;
using CyreZa.Core.Languages;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Linq;
using System.Xml.Linq;
using Valvario.Common;

namespace CyreZa
{
    /// <summary>
    /// View model for the 4D table setup page, containing X, Y and Z tabs
    /// </summary>
    public class TableSetup4DViewModel : BindableBase
    {

        readonly IDialogs _dialogs;
        TableStyling _tableStyling;
        string _titleText;
        string _axisCellsText;
        string _dataCellsText;
        string _outputUnitsText;
        ITable4D _table4D;

        TableProperties4DView _view;
        private AxisEditorViewModel _axisEditorX;
        private AxisEditorViewModel _axisEditorY;
        private AxisEditorViewModel _axisEditorZ;
        int _sizeX;
        int _sizeY;
        int _sizeZ;
        bool _enableX;
        bool _enableY;
        bool _enableZ;
        int _axisRemaining;
        int _dataRemaining;
        bool _axisCountOK;
        bool _dataCountOK;
        bool _ChangedX; //whether X axis data changed and needs interpolating
        bool _ChangedY; //whether Y axis data changed and needs interpolating
        bool _ChangedZ; //whether Z axis data changed and needs interpolating

        public string TitleText {
            get { return _titleText; }
            set { SetProperty(ref _titleText, value); }
        }

        /// <summary>
        /// Shows the axis label with the editor's size in brackets when the axis is enabled; a
        /// disabled axis or a null editor shows "[Off]".
        /// </summary>
        public string TabXText {
            get {
                if (_axisEditorX?.AxisEnabled ?? false)
                    return $"{StringsGeneral.XAxis} [{_axisEditorX?.AxisSize }]";
                else
                    return StringsGeneral.XAxis + " [Off]";
            }
        }
        public string TabYText
        {
            get
            {
                if (_axisEditorY?.AxisEnabled ?? false)
                    return $"{StringsGeneral.YAxis} [{_axisEditorY?.AxisSize }]";
                else
                    return StringsGeneral.YAxis + " [Off]";
            }
        }
        public string TabZText
        {
            get
            {
                if (_axisEditorZ?.AxisEnabled ?? false)
                    return $"{StringsGeneral.ZAxis} [{_axisEditorZ?.AxisSize }]";
                else
                    return StringsGeneral.ZAxis + " [Off]";
            }
        }

        public string AxisCellsText {
            get { return _axisCellsText; }
            set { SetProperty(ref _axisCellsText, value);}
        }

        public string DataCellsText {
            get { return _dataCellsText; }
            set { SetProperty(ref _dataCellsText, value); }
        }

        public string OutputUnitsText {
            get { return _outputUnitsText; }
            set { SetProperty(ref _outputUnitsText, value); }
        }


        public int SizeX {
            get { return _sizeX; }
            set { SetProperty(ref _sizeX, value); }
        }

        public int SizeY {
            get { return _sizeY; }
            set { SetProperty(ref _sizeY, value); }
        }

        public int SizeZ {
            get { return _sizeZ; }
            set { SetProperty(ref _sizeZ, value); }
        }

        public bool EnableX {
            get { return _enableX; }
            set { SetProperty(ref _enableX, value); }
        }

        public bool EnableY {
            get { return _enableY; }
            set { SetProperty(ref _enableY, value); }
        }

        public bool EnableZ {
            get { return _enableZ; }
            set { SetProperty(ref _enableZ, value); }
        }


        /// <summary>
        /// Remaining axis cells as last computed by UpdateCellCounts; this is negative when the
        /// limit is exceeded.
        /// </summary>
        public int AvailableAxisCells {
            get { return _axisRemaining; }
        }

        public int AvailableDataCells {
            get { return _dataRemaining; }
        }

        public bool AxisCountOK {
            get { return _axisCountOK; }
        }

        public bool DataCountOK {
            get { return _dataCountOK; }
        }

        /// <summary>
        /// True only when both the axis count and the data count are within their limits.
        /// </summary>
        public bool CountOK {
            get {
                if (!AxisCountOK || !DataCountOK)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// ARGB hex string: opaque green when within the limit, opaque red otherwise.
        /// </summary>
        public string AxisCountColour {
            get {
                if (AxisCountOK)
                    return "#FF00FF00";
                else 
                    return "#FFFF0000"; }
        }

        public string DataCountColour {
            get {
                if (DataCountOK)
                    return "#FF00FF00";
                else
                    return "#FFFF0000";
            }
        }



        public TableSetup4DViewModel(TableProperties4DView view, ITable4D table4D) 
        {
            _dialogs = Factory.Dialogs;
            _view = view;
            _table4D = table4D;
            _tableStyling = TableStyling.GetInstance();
            TitleText = StringsGeneral.TableSetup + ": " + _table4D.Label;

            // The view must already hold its three axis editors; their view models are reused
            // here, not created.
            _axisEditorX = _view.AxisEditorX.ViewModel;
            _axisEditorY = _view.AxisEditorY.ViewModel;
            _axisEditorZ = _view.AxisEditorZ.ViewModel;
            _axisEditorX.Init(this, _table4D, TableAxes.XAxis);
            _axisEditorY.Init(this, _table4D, TableAxes.YAxis);
            _axisEditorZ.Init(this, _table4D, TableAxes.ZAxis);

            SizeX = _table4D.SizeX;
            SizeY = _table4D.SizeY;
            SizeZ = _table4D.SizeZ;
            EnableX = _table4D.EnableX;
            EnableY = _table4D.EnableY;
            EnableZ = _table4D.EnableZ;
            _ChangedX = false;
            _ChangedY = false;
            _ChangedZ = false;

            UpdateCellCounts();  //placed after axis editors
        }


        /// <summary>
        /// Returns early until all three editors are assigned, so a call made before construction
        /// finishes does nothing.
        /// </summary>
        public void UpdateCellCounts()
        {
            if (_axisEditorX is null) return;
            if (_axisEditorY is null) return;
            if (_axisEditorZ is null) return;

            int x = _axisEditorX.AxisSize;
            int y = _axisEditorY.AxisSize;
            int z = _axisEditorZ.AxisSize;

            //if less than 2 or disabled, no cells are consumed
            if (x < 2 || !_axisEditorX.AxisEnabled) x = 0;
            if (y < 2 || !_axisEditorY.AxisEnabled) y = 0;
            if (z < 2 || !_axisEditorZ.AxisEnabled) z = 0;

            // The axis cell limit also caps each factor of the data count below.
            int maxAx = _table4D.MaxAxisCells;

            // Enabled axes add their sizes, and each product factor is passed through
            // LimitToRange(1, maxAx), so a zeroed axis multiplies by 1. Example: X=10, Y=8, Z off
            // gives axCount 18 and dataCount 1*8*10 = 80.
            int axCount = x + y + z;
            int dataCount = z.LimitToRange(1, maxAx) * y.LimitToRange(1, maxAx) * x.LimitToRange(1, maxAx);

            AxisCellsText = $"{StringsGeneral.AxisCells}: {axCount}/{maxAx}";
            DataCellsText = $"{StringsGeneral.DataCells}: {dataCount}/{_table4D.MaxCellCount}";
            // These are refreshed here only; they go negative when over budget.
            _axisRemaining = maxAx - axCount;
            _dataRemaining = _table4D.MaxCellCount - dataCount;

            // A count equal to the limit is still OK.
            if (axCount > maxAx)
                _axisCountOK = false;
            else
                _axisCountOK = true;

            if (dataCount > _table4D.MaxCellCount)
                _dataCountOK = false;
            else
                _dataCountOK = true;

            // The colours, CountOK and tab headers are derived from the fields set above, so they
            // are re-raised after every recount.
            RaisePropertyChanged(nameof(AxisCountColour));
            RaisePropertyChanged(nameof(DataCountColour));
            RaisePropertyChanged(nameof(CountOK));
            RaisePropertyChanged(nameof(TabXText));
            RaisePropertyChanged(nameof(TabYText));
            RaisePropertyChanged(nameof(TabZText));



        }

        /// <summary>
        /// Every editor's ValidateAxis runs even after one fails, so each editor performs its own
        /// checks; then the counts are recomputed, and a separate error dialog is shown for each
        /// exceeded limit.
        /// </summary>
        public bool ValidateAxes()
        {
            bool valid = true;
            if (!_axisEditorX.ValidateAxis())
                valid = false;
            if (!_axisEditorY.ValidateAxis())
                valid = false;
            if (!_axisEditorZ.ValidateAxis())
                valid = false;

            UpdateCellCounts();

            if (!AxisCountOK)
            {
                valid = false;
                _dialogs.Error("Table Setup", StringsGeneral.AxisCellCountExceeded);
            }
            if (!DataCountOK)
            {
                valid = false;
                _dialogs.Error("Table Setup", StringsGeneral.DataCellCountExceeded);
            }

            return valid;
        }

        /// <summary>
        /// Updates a table with the setup editor data
        /// </summary>
        /// <returns></returns>
        public bool UpdateTable()
        {
            // Validation happens before ConfigEditBegin, so a failed check returns without an
            // unmatched Begin.
            if (!ValidateAxes())
                return false;

            // Paired with ConfigEditEnd at the end of the method; every table change below happens
            // between the two calls.
            _table4D.ConfigEditBegin(UndoRedoType.None);

            int xAxisSize = _axisEditorX.AxisSize;
            int yAxisSize = _axisEditorY.AxisSize;
            int zAxisSize = _axisEditorZ.AxisSize;

            bool interpolate = false;
            bool interpolateZ = false;

            // The index order [z, y, x] matches SetValueXYZ(z, y, x); the sizes come from the
            // editors, not the table.
            double[,,] newVals = new double[zAxisSize, yAxisSize, xAxisSize];
            // Compares the editors with the table while the table still holds its old sizes and
            // axes, so it must run before the sizes are written below.
            CheckForTableChanges();

            // The XY question is asked only when the X or Y axis changed.
            if (_ChangedX || _ChangedY)
            {
                if (_dialogs.AskQuestion("Interpolate Table Data XY", StringsGeneral.InterpolateTableDataXY,
                    StringsGeneral.Yes, StringsGeneral.No))
                    interpolate = true;
            }
            if (_ChangedZ)
            {
                string zText = StringsGeneral.InterpolateTableDataZ;
                // If XY interpolation was declined or not asked, the Z prompt adds a note that Y
                // and X will also be interpolated, because a Z interpolation looks up values by
                // all three new axis values.
                if (!interpolate)
                    zText = StringsGeneral.InterpolateTableDataZ + " " + StringsGeneral.YXWillAlsoBeInterpolated;

                if (_dialogs.AskQuestion("Interpolate Table Data Z", zText,
                    StringsGeneral.Yes, StringsGeneral.No))
                    interpolateZ = true;
            }

            // Reads from the old table contents, so it must come before the sizes and axis values
            // are overwritten.
            if(interpolate || interpolateZ)
                InterpolateNewData(ref newVals, interpolateZ);

            // SizeX is clamped against the current Y and Z sizes, so those are reset to 1 first.
            _table4D.SizeY = 1;
            _table4D.SizeZ = 1;
            // Each size is written after the reset, so X is checked against Y=1 and Z=1, and then
            // Y and Z are set to their new sizes.
            _table4D.SizeX = xAxisSize;
            _table4D.SizeY = yAxisSize;
            _table4D.SizeZ = zAxisSize;
            // Copies each editor's axis values by index, up to that editor's size.
            for (int x = 0; x < xAxisSize; x++)
                _table4D.SetAxisValueX(x, _axisEditorX.AxisValues.ValueAt(x));
            for (int y = 0; y < yAxisSize; y++)
                _table4D.SetAxisValueY(y, _axisEditorY.AxisValues.ValueAt(y));
            for (int z = 0; z < zAxisSize; z++)
                _table4D.SetAxisValueZ(z, _axisEditorZ.AxisValues.ValueAt(z));

            // Mode 0 means no runtime is selected; otherwise the runtime's ID is stored.
            if (_axisEditorX.AxisRuntime is null) _table4D.AxisModeX = 0;
            else _table4D.AxisModeX = _axisEditorX.AxisRuntime.ID;
            if (_axisEditorY.AxisRuntime is null) _table4D.AxisModeY = 0;
            else _table4D.AxisModeY = _axisEditorY.AxisRuntime.ID;
            if (_axisEditorZ.AxisRuntime is null) _table4D.AxisModeZ = 0;
            else _table4D.AxisModeZ = _axisEditorZ.AxisRuntime.ID;


            // When neither interpolation was accepted, no values are written, and the table keeps
            // whatever its resize left.
            if (interpolate || interpolateZ)
            {
                for (int z = 0; z < zAxisSize; z++)
                {
                    for (int y = 0; y < yAxisSize; y++)
                    {
                        for (int x = 0; x < xAxisSize; x++)
                        {
                            _table4D.SetValueXYZ(z, y, x, newVals[z, y, x], UndoRedoType.None);
                        }
                    }

                }
            }

            _table4D.ConfigEditEnd();



            return true;





        }

        /// <summary>
        /// Each flag is set by any of three differences: a different runtime object (compared by
        /// reference), a different size, or a differing value within the overlapping length.
        /// Example: editor X size 10 against table size 8 sets _ChangedX by size, and then only the
        /// first 8 values are compared.
        /// </summary>
        public void CheckForTableChanges()
        {
            _ChangedX = false;
            _ChangedY = false;
            _ChangedZ = false;

            if (!ReferenceEquals(_axisEditorX.AxisRuntime, _table4D.AxisRuntimeX))
                _ChangedX = true;
            if (!ReferenceEquals(_axisEditorY.AxisRuntime, _table4D.AxisRuntimeY))
                _ChangedY = true;
            if (!ReferenceEquals(_axisEditorZ.AxisRuntime, _table4D.AxisRuntimeZ))
                _ChangedZ = true;

            if (_axisEditorX.AxisSize != _table4D.SizeX)
                _ChangedX = true;
            if (_axisEditorY.AxisSize != _table4D.SizeY)
                _ChangedY = true;
            if (_axisEditorZ.AxisSize != _table4D.SizeZ)
                _ChangedZ = true;

            int maxX = Math.Min(_axisEditorX.AxisSize, _table4D.SizeX);
            int maxY = Math.Min(_axisEditorY.AxisSize, _table4D.SizeY);
            int maxZ = Math.Min(_axisEditorZ.AxisSize, _table4D.SizeZ);



            // The values are compared with exact floating-point inequality.
            for (int x = 0; x < maxX; x++)
            {
                if (_axisEditorX.AxisValues.ValueAt(x) != _table4D.AxisDataX[x])
                    { _ChangedX = true; break; }
            }

            for (int y = 0; y < maxY; y++)
            {
                if (_axisEditorY.AxisValues.ValueAt(y) != _table4D.AxisDataY[y])
                    { _ChangedY = true; break; }
            }
            for (int z = 0; z < maxZ; z++)
            {
                if (_axisEditorZ.AxisValues.ValueAt(z) != _table4D.AxisDataZ[z])
                {
                    _ChangedZ = true; break;
                }
            }

        }

        /// <summary>
        /// For every cell of the new grid, reads the editors' new axis values and looks up the old
        /// table. Without interpolateZ, z is passed as a layer index, so each Z layer is
        /// interpolated only in Y and X; with interpolateZ, the Z axis value is used as well. When
        /// called from UpdateTable, the array dimensions equal the editor sizes, so the bounds
        /// cover the whole array.
        /// </summary>
        public void InterpolateNewData(ref double[,,] newVals, bool interpolateZ = false)
        {
            int maxX = Math.Min(newVals.GetLength(2), _axisEditorX.AxisSize);
            int maxY = Math.Min(newVals.GetLength(1), _axisEditorY.AxisSize);
            int maxZ = Math.Min(newVals.GetLength(0), _axisEditorZ.AxisSize);

            for (int z = 0; z < maxZ; z++)
            {
                for (int y = 0; y < maxY; y++)
                {
                    for (int x = 0; x < maxX; x++)
                    {
                        double xAx = _axisEditorX.AxisValues.ValueAt(x);
                        double yAx = _axisEditorY.AxisValues.ValueAt(y);
                        double zAx = _axisEditorZ.AxisValues.ValueAt(z);

                        double data;
                        if (!interpolateZ)
                            data = _table4D.LookupRawValue2D(z, yAx, xAx);
                        else
                            data = _table4D.LookupRawValue4D(zAx, yAx, xAx);

                        newVals[z, y, x] = data;
                    }
                }
            }



        }






    }
}
