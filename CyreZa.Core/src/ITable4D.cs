/*
 * Defines a lookup table that extends IVariable with up to three axes (X, Y, Z) and a grid of
 * TableCell values, so a table also has the variable's units, events and device transfer members.
 * Axis values and cells are read and written through the XYZ methods, while the Lookup methods
 * take axis inputs as doubles. Each axis can be enabled and tied to an IRuntime, and the table
 * size is set through SizeX, SizeY and SizeZ within the Max limits. Configuration edits and cell
 * edits are each wrapped in a Begin/End pair, with undo/redo passed as an UndoRedoType.
 */
#region Usings
using System;
#endregion

namespace CyreZa.Core
{
    public interface ITable4D : IVariable
    {
        #region Table Config        

        public int AxisDataSize { get; }

        public bool LockAxis { get; }
        public bool EnableX { get; set; }
        public bool EnableY { get; set; }
        public bool EnableZ { get; set; }

        public int AxisModeX { get; set; }
        public int AxisModeY { get; set; }
        public int AxisModeZ { get; set; }

        public int OutputRuntimeId { get; set; }

        // Axis Channels/Runtimes
        public IRuntime? AxisRuntimeX { get; }
        public IRuntime? AxisRuntimeY { get; }
        public IRuntime? AxisRuntimeZ { get; }
        public IRuntime? OutputRuntime { get; }

        public int CellDataSize { get; }

        #endregion

        #region Table Data        

        public double[] AxisData { get; }

        /// <summary>
        /// Span&lt;double&gt; is a ref struct, so callers can hold these axis views only in locals
        /// and cannot keep them in fields or across an await.
        /// </summary>
        public Span<double> AxisDataX { get; }
        public Span<double> AxisDataY { get; }
        public Span<double> AxisDataZ { get; }
        #endregion

        #region Table Data

        public TableCell[] CellData { get; }
        #endregion

        #region ZTable Size Override       
        public int MaxAxisCells { get; }
        public int MaxCellCount { get; }
        public int MaxSizeX { get; }
        public int MaxSizeY { get; }
        public int MaxSizeZ { get; }
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int SizeZ { get; set; }
        /// <summary>
        /// Returns the cells of one Z layer as a span, with zPos selecting the layer; the
        /// ref-struct limits of the axis views apply here too.
        /// </summary>
        public Span<TableCell> GetCellDataXY(int zPos);
        #endregion

        #region Functions        

        public double GetValueXYZ(TableIndex index);
        /// <summary>
        /// The integer overloads take indices in z, y, x order, the reverse of the X/Y/Z naming
        /// used elsewhere.
        /// </summary>
        public double GetValueXYZ(int z, int y, int x);

        public TableCell GetCellXYZ(int z, int y, int x);

        public void SetValueXYZ(TableIndex index, double val,  UndoRedoType undoRedo = UndoRedoType.None);
        public void SetValueXYZ(int z, int y, int x, double val, UndoRedoType undoRedo = UndoRedoType.None);
        public void CopyValueXYZ(TableIndex from, TableIndex to);

        public double GetAxisValueX(int pos);
        public double GetAxisValueY(int pos);
        public double GetAxisValueZ(int pos);

        public double GetAxisDisplayValueX(int pos);
        public double GetAxisDisplayValueY(int pos);
        public double GetAxisDisplayValueZ(int pos);
        public string GetAxisDisplayValueStringX(int pos);
        public string GetAxisDisplayValueStringY(int pos);
        public string GetAxisDisplayValueStringZ(int pos);

        public void SetAxisValueX(int pos, double data);
        public void SetAxisValueY(int pos, double data);
        public void SetAxisValueZ(int pos, double data);

        public void ChangeValueXYZ(int z, int y, int x, VariableChangeModes changeMode, double changeValue);

        public string GetDisplayValueString(int z, int y, int x);
        /// <summary>
        /// The 2D lookups fix the layer by the integer zPos and take only Y and X as doubles, while
        /// the 4D lookups also take Z as a double.
        /// </summary>
        public double LookupRawValue2D(int zPos, double inY, double inX);
        public double LookupDisplayValue2D(int zPos, double inY, double inX);
        public double LookupRawValue4D(double inZ, double inY, double inX);
        public double LookupDisplayValue4D(double inZ, double inY, double inX);
        public void SetTableSize(int newAxisMax, int newDataMax);

        /// <summary>
        /// ConfigEditBegin takes the undo type when the edit starts, whereas cell edits take it at
        /// CellEditEnd.
        /// </summary>
        public void ConfigEditBegin(UndoRedoType undoRedo = UndoRedoType.None);
        public void ConfigEditEnd();

        public void CellEditBegin();
        public void CellEditEnd(UndoRedoType undoRedo = UndoRedoType.None);
        public void GetRangeInfo(int zPos, out double min, out double max);

        public string CopyToClipboardString();
        public void PasteFromClipboardString(string cbText);

        public void InvalidateDataCells();

        public int GetMaxDigitsCount(int z);
        public string GetWidestValueString(int z);
        public string GetWidestAxisValueString(TableAxes axis);
        #endregion
    }
}
