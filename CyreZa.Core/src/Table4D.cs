/*
 * Holds a multi-dimensional lookup table as a variable: one shared axis buffer with the X, Y and Z
 * breakpoints packed back to back, plus a flat cell array indexed as z*SizeY*SizeX + y*SizeX + x.
 * A config struct holds the active sizes and the axis channel ids. Device traffic in both
 * directions uses one byte image: config, then every axis slot, then every cell slot.
 * ReadOrWriteFromBuffer splits each byte range between the config, axis and cell handlers. Edits
 * are wrapped in ConfigEditBegin/End or CellEditBegin/End, which hold back device pushes while
 * open, file undo entries, and then push either the whole image or only the touched cells.
 * Per-layer min/max data is cached for display, and lookups interpolate bilinearly within a Z
 * layer and linearly between layers.
 */
using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace CyreZa.Core
{
  /// <summary>
  /// Derives from Variable but reports a RawValue of 0 and ignores the scalar change calls. All
  /// real data lives in the axis and cell arrays and moves through the byte-offset dispatch further
  /// down.
  /// </summary>
  public class Table4D : Variable, ITable4D
	{
		/// <summary>
		/// Encoding of each cell in the device image. Its byte width (CellDataSize) sets
		/// TableDataTotalBytes and the stride used in ReadOrWriteTableData.
		/// </summary>
		DataTypes _tableDataType;
		/// <summary>
		/// Encoding of each axis slot in the device image. Its byte width (AxisDataSize) sets
		/// AxisTotalBytes and therefore where the cell section starts.
		/// </summary>
		DataTypes _axisDataType;
		/// <summary>
		/// When set, pasting from the clipboard keeps the current axis channel ids and only takes
		/// the sizes and values.
		/// </summary>
		bool _lockAxis;

		/// <summary>
		/// Holds SizeX/Y/Z, the axis and output channel ids and the flag bits. It travels whole or
		/// in part as the first ConfigTotalBytes of the device image.
		/// </summary>
		TableConfig _config;
		/// <summary>
		/// Tracks the lowest and highest cell index touched since the last push, so
		/// UpdateCellsToDevice sends only that span. The span is cleared after a push.
		/// </summary>
		TableCellRange _cellUpdateRange = new TableCellRange();
		/// <summary>
		/// Caches the display min, max and digit count for each Z layer, rebuilt by
		/// UpdateCellRangeInfo. The getters fall back to defaults for layers with no entry.
		/// </summary>
		Dictionary<int, RangeInfo> _zMinMaxInfo = new Dictionary<int, RangeInfo>();
		/// <summary>
		/// Collects the old cell values during a cell edit. CellEditEnd hands it to the undo
		/// manager and then replaces it with a new list.
		/// </summary>
		UndoTableCellList _undoCellRange;

		/// <summary>
		/// True between an edit's Begin and End calls. It feeds into SuspendUpdates, so device
		/// pushes and SetValueXYZ change events wait until the edit closes.
		/// </summary>
		bool _editingInProgress;
		bool _suspendUpdates;

		public override double RawValue { get { return 0; } }
		public override bool SuspendUpdates
		{
			// Either flag suspends updates. Clearing the caller's flag does not resume pushes
			// while an edit block is still open.
			get => _suspendUpdates || _editingInProgress;
			set => _suspendUpdates = value;
		}

		/// <summary>
		/// Neither flag is raised for this variable. Writes reach the device only through
		/// UpdateDevice and UpdateCellsToDevice.
		/// </summary>
		public override bool SaveRequired { get { return false; } }
		public override bool StoreRequired { get { return false; } }

		/// <summary>
		/// These are capacities (array lengths), not the active table shape.
		/// </summary>
		public int MaxCellCount { get { return _tableCells.Length; } }
		public int MaxAxisCells { get { return AxisData.Length; } }

		public int MaxSizeX
		{
			get
			{
				// Compares the axis slots left once Y and Z take theirs with how many X columns
				// fit in the cell array for the current Y and Z. Example: 96 axis slots, 1024
				// cells, SizeY 12, SizeZ 1 gives min(83, 85) = 83.
				var maxAxisX = MaxAxisCells - SizeY - SizeZ;
				var maxDataX = MaxCellCount / (SizeY * SizeZ);
				return Math.Min(maxAxisX, maxDataX);
			}
		}
		public int MaxSizeY
		{
			get
			{
				// Same rule for Y. Example: 96 axis slots, 1024 cells, SizeX 16, SizeZ 1 gives
				// min(79, 64) = 64, so here the cell array is the limit.
				var maxAxisY = MaxAxisCells - SizeX - SizeZ;
				var maxDataY = MaxCellCount / (SizeX * SizeZ);
				return Math.Min(maxAxisY, maxDataY);
			}
		}
		public int MaxSizeZ
		{
			get
			{
				// Same rule for Z, with X and Y taking their slots. This value bounds the Z size
				// when pasting from the clipboard.
				var maxAxisZ = MaxAxisCells - SizeY - SizeX;
				var maxDataZ = MaxCellCount / (SizeY * SizeX);
				return Math.Min(maxAxisZ, maxDataZ);
			}
		}

		/// <summary>
		/// Shared axis buffer. X breakpoints sit at [0, SizeX), Y at [SizeX, SizeX+SizeY), and Z
		/// after those. Slots past the active sizes are still sent and received.
		/// </summary>
		double[] _axisCells;
		public double[] AxisData { get { return _axisCells; } }
		/// <summary>
		/// The length is clamped to 1 through the buffer length, so a zero or oversized SizeX still
		/// yields a valid span.
		/// </summary>
		public Span<double> AxisDataX { get { return new Span<double>(AxisData, 0, SizeX.LimitToRange(1, AxisData.Length)); } }
		public Span<double> AxisDataY
		{
			get
			{
				int remaining = AxisData.Length - SizeX;
				// When X fills the whole buffer, the last slot is returned as a one-element span
				// rather than an empty or out-of-range slice.
				if (remaining < 1)
					return new Span<double>(AxisData, AxisData.Length-1, 1);

				// Example: SizeX 16 and SizeY 12 give slots 16 through 27.
				return new Span<double>(AxisData, SizeX, SizeY.LimitToRange(1, remaining));
			}
		}
		public Span<double> AxisDataZ
		{
			get
			{
				int remaining = AxisData.Length - SizeX - SizeY;
				// When X and Y leave no room, the last slot is returned alone, as for the Y span.
				if (remaining < 1)
					return new Span<double>(AxisData, AxisData.Length - 1, 1);

				// Example: SizeX 16, SizeY 12 and SizeZ 1 give the single slot 28.
				return new Span<double>(AxisData, SizeX + SizeY, SizeZ.LimitToRange(1, remaining));
			}
		}

		/// <summary>
		/// Flat cell array of MaxCellCount entries. The active cells are the first
		/// SizeX*SizeY*SizeZ entries, row-major with X fastest, then Y, then Z.
		/// </summary>
		TableCell[] _tableCells;
		public TableCell[] CellData { get { return _tableCells; } }

		/// <summary>
		/// Size of the byte image, which is also the id span that FindID claims. Example: a 24-byte
		/// config, 96 axis slots and 1024 cells, each taking 2 bytes, gives 24 + 192 + 2048 = 2264.
		/// </summary>
		public override int DataSize { get { return ConfigTotalBytes + AxisTotalBytes + TableDataTotalBytes; } }

		/// <summary>
		/// Sizes are stored as bytes in the config struct, so values above 255 wrap after the
		/// clamp. SizeX leaves the axis and cell room the current Y and Z sizes need.
		/// </summary>
		public int SizeX { get => _config.SizeX; set => _config.SizeX = (byte)value.LimitToRange(1, Math.Min(MaxAxisCells - Math.Max(SizeY, 1) - Math.Max(SizeZ, 1), MaxCellCount / (Math.Max(SizeY, 1) * Math.Max(SizeZ, 1)))); }
		/// <summary>
		/// Clamped from 1 up to the axis slots left after X. The cell-array capacity is not checked
		/// here, which is what MaxSizeY adds.
		/// </summary>
		public int SizeY { get => _config.SizeY; set => _config.SizeY = (byte)value.LimitToRange(1, MaxAxisCells - SizeX); }
		public int SizeZ
		{
			get => _config.SizeZ;
			set
			{
				// Changing the number of layers drops every cached layer range. They come back on
				// the next UpdateCellRangeInfo.
				_config.SizeZ = (byte)value.LimitToRange(1, MaxAxisCells - SizeX - SizeY);
				_zMinMaxInfo.Clear();
			}
		}

		public int AxisDataSize { get { return SizeOfDataType(_axisDataType); } }
		public int CellDataSize { get { return SizeOfDataType(_tableDataType); } }

		public int ConfigByteOffset { get { return 0; } }
		/// <summary>
		/// Uses the firmware's configured config size, or 24 bytes when there is no parent
		/// firmware.
		/// </summary>
		public int ConfigTotalBytes { get { return ParentFirmware?.TableConfigDataSize ?? 24; } }

		/// <summary>
		/// The image layout is fixed by capacity, not by the active sizes: config at 0, then all
		/// MaxAxisCells slots, then all MaxCellCount cells.
		/// </summary>
		public int AxisByteOffset { get { return ConfigTotalBytes; } }
		public int AxisTotalBytes { get { return MaxAxisCells * (AxisDataSize); } }

		public int TableDataByteOffset { get { return AxisByteOffset + AxisTotalBytes; } }
		public int TableDataTotalBytes { get { return MaxCellCount * (CellDataSize); } }

		public bool LockAxis { get { return _lockAxis; } }
		/// <summary>
		/// The X, Y and Z setters write bits 0, 1 and 2 of the config flag byte, keeping the other
		/// bits as they are.
		/// </summary>
		public bool EnableX
		{
			get => true;
			set => _config.ConfigFlags = (TableConfigFlags)ByteConverter.BitWrite((byte)_config.ConfigFlags, 0, (byte)(value ? 1 : 0));
		}
		public bool EnableY
		{
			get => true;
			set => _config.ConfigFlags = (TableConfigFlags)ByteConverter.BitWrite((byte)_config.ConfigFlags, 1, (byte)(value ? 1 : 0));
		}
		public bool EnableZ
		{
			get => true;
			set => _config.ConfigFlags = (TableConfigFlags)ByteConverter.BitWrite((byte)_config.ConfigFlags, 2, (byte)(value ? 1 : 0));
		}

		/// <summary>
		/// Channel ids stored in the config. Both constructors set the three axis ids to -1, and
		/// each id is resolved to a runtime through the parent firmware.
		/// </summary>
		public int AxisModeX { get => _config.ChannelX; set => _config.ChannelX = value; }
		public int AxisModeY { get => _config.ChannelY; set => _config.ChannelY = value; }
		public int AxisModeZ { get => _config.ChannelZ; set => _config.ChannelZ = value; }
		public int OutputRuntimeId { get => _config.ChannelOut; set => _config.ChannelOut = value; }
		/// <summary>
		/// Resolved on every access. It yields null when the firmware or its runtime list is
		/// missing, and display and lookup code then falls back to the raw axis values.
		/// </summary>
		public IRuntime? AxisRuntimeX { get { return ((IFirmware)ParentFirmware!)?.Runtimes?.GetRuntime(AxisModeX); } }
		public IRuntime? AxisRuntimeY { get { return ((IFirmware)ParentFirmware!)?.Runtimes?.GetRuntime(AxisModeY); } }
		public IRuntime? AxisRuntimeZ { get { return ((IFirmware)ParentFirmware!)?.Runtimes?.GetRuntime(AxisModeZ); } }
		public IRuntime? OutputRuntime { get { return ((IFirmware)ParentFirmware!)?.Runtimes?.GetRuntime(OutputRuntimeId); } }

		/// <summary>
		/// The buffers are allocated first because the size setters clamp against their lengths.
		/// The default shape is 16 by 12 by 1, with UInt16 elements and unassigned axes.
		/// </summary>
		public Table4D(IValvarioFirmware parent, int id, string label, int maxAxisCells = 96, int maxDataCells = 1024) : base(parent, id, label, VariableTypes.Table)
		{
			// Created before anything else so that a cell edit always finds a list to record into.
			_undoCellRange = new UndoTableCellList(this);

			SetTableSize(maxAxisCells, maxDataCells);

			SizeX = 16;
			SizeY = 12;
			SizeZ = 1;

			_axisDataType = DataTypes.UInt16;
			_tableDataType = DataTypes.UInt16;

			_lockAxis = false;

			AxisModeX = -1;
			AxisModeY = -1;
			AxisModeZ = -1;
		}

		/// <summary>
		/// Reads the capacities, element types, axis lock and raw limits from the definition node.
		/// The shape starts at 1 by 1 by 1 and is normally replaced later by calibration data.
		/// </summary>
		public Table4D(IValvarioFirmware parent, XmlNode xmlNode) : base(parent, xmlNode, VariableTypes.Table)
		{
			_undoCellRange = new UndoTableCellList(this);

			var maxAxisCells = XMLParser.AttributeToInt(xmlNode, "MaxAxisCells", 1, false);
			var maxDataCells = XMLParser.AttributeToInt(xmlNode, "MaxDataCells", 1, false);

			_tableDataType = XMLParser.AttributeToEnum<DataTypes>(xmlNode, "DataCellType", DataTypes.Float32, false);
			_axisDataType = XMLParser.AttributeToEnum<DataTypes>(xmlNode, "AxisCellType", DataTypes.Float32, false);
			_lockAxis = XMLParser.AttributeToBool(xmlNode, "LockAxis", false, false);

			// The min defaults to the cell type's minimum and is then raised to at least that
			// minimum. This depends on _tableDataType being read above, because the override below
			// uses it.
			var min = XMLParser.AttributeToDouble(xmlNode, "Min", GetDataTypeMinValue(_tableDataType), false);
			RawMin = Math.Max(min, GetDataTypeMinValue());

			// The max defaults to the cell type's maximum and is then lowered to at most that
			// maximum, so cell clamping in SetValueXYZ stays within what the type can encode.
			var max = XMLParser.AttributeToDouble(xmlNode, "Max", GetDataTypeMaxValue(_tableDataType), false);
			RawMax = Math.Min(max, GetDataTypeMaxValue());

			// Allocates the arrays before the sizes are set, since each size setter clamps against
			// these lengths.
			SetTableSize(maxAxisCells, maxDataCells);

			SizeX = 1;
			SizeY = 1;
			SizeZ = 1;

			AxisModeX = -1;
			AxisModeY = -1;
			AxisModeZ = -1;
		}

		public override bool FindID(int id)
		{
			// Claims any id inside the byte image, because the device addresses table bytes as ID
			// plus byte offset.
			if (id >= ID && id < ID + DataSize)
				return true;

			return false;
		}

		/// <summary>
		/// Replaces both arrays, with axis slots clamped to 1..768 and cells to 1..65536. Previous
		/// values are discarded and the sizes are not adjusted, so call this before setting sizes.
		/// </summary>
		public void SetTableSize(int axisCells, int dataCells)
		{
			_axisCells = new double[axisCells.LimitToRange(1, 768)];

			_tableCells = new TableCell[dataCells.LimitToRange(1, 65536)];
			// Every slot gets its own TableCell bound to this table, so the array has no null
			// entries for later loops to trip on.
			for (int i = 0; i < _tableCells.Length; i++)
				_tableCells[i] = new TableCell(this);
		}

		/// <summary>
		/// Returns a copy of the config struct, so changing the result does not change the table.
		/// </summary>
		public TableConfig GetConfigStruct()
		{
			return _config;
		}

		/// <summary>
		/// Snapshots the whole table as one undo step before a shape or config change. A normal
		/// edit files the snapshot as an undo, an undo files it as a redo, and a redo files it as
		/// an undo with the extra false argument. Device pushes are then held back until
		/// ConfigEditEnd.
		/// </summary>
		public void ConfigEditBegin(UndoRedoType undoRedo = UndoRedoType.None)
		{
			if (undoRedo == UndoRedoType.None)
				ParentFirmware?.UndoManager?.AddUndo(new UndoTable4DComplete(this));

			else if (undoRedo == UndoRedoType.Undo)
				ParentFirmware?.UndoManager?.AddRedo(new UndoTable4DComplete(this));

			else if (undoRedo == UndoRedoType.Redo)
				ParentFirmware?.UndoManager?.AddUndo(new UndoTable4DComplete(this), false);

			_editingInProgress = true;
		}

		public void ConfigEditEnd()
		{
			// The flag is cleared first because UpdateDevice returns early while SuspendUpdates is
			// true. Any cell undo list gathered under the old shape is dropped before the full
			// image is pushed.
			_editingInProgress = false;
			_undoCellRange = new UndoTableCellList(this);
			UpdateDevice();
		}

		/// <summary>
		/// Reuses the pending list when there is one, so old values that SetValueXYZ recorded
		/// outside an edit block end up in the same undo step.
		/// </summary>
		public void CellEditBegin()
		{
			if (_undoCellRange == null)
				_undoCellRange = new UndoTableCellList(this);
			_editingInProgress = true;
		}

		public void CellEditEnd(UndoRedoType undoRedo = UndoRedoType.None)
		{
			// Must be paired with CellEditBegin. Clearing the flag first lets UpdateCellsToDevice
			// run at the end.
			_editingInProgress = false;

			// Refreshes the layer ranges once for the whole edit rather than once per cell.
			UpdateCellRangeInfo();

			// The old values are routed like snapshots in ConfigEditBegin: into undo for a normal
			// edit, redo for an undo, and undo with false for a redo.
			if (undoRedo == UndoRedoType.None)
				ParentFirmware?.UndoManager?.AddUndo(_undoCellRange);

			else if (undoRedo == UndoRedoType.Undo)
				ParentFirmware?.UndoManager?.AddRedo(_undoCellRange);

			else if (undoRedo == UndoRedoType.Redo)
				ParentFirmware?.UndoManager?.AddUndo(_undoCellRange, false);

			// A new list keeps the next edit from adding to the entry that was just filed.
			_undoCellRange = new UndoTableCellList(this);

			UpdateCellsToDevice();
		}

		/// <summary>
		/// Restores a full snapshot, and the Begin call files the current state as a redo. The axis
		/// and cell arrays are copied only when the snapshot length matches the current capacity;
		/// otherwise those values are left as they are.
		/// </summary>
		public void UndoConfig(TableConfig config, ReadOnlySpan<double> axisCells, ReadOnlySpan<double> cellData)
		{
			ConfigEditBegin(UndoRedoType.Undo);

			_config = config;

			if (axisCells.Length == _axisCells.Length)
				for (int i = 0; i < _axisCells.Length; i++)
					_axisCells[i] = axisCells[i];

			if (cellData.Length == _tableCells.Length)
				for (int i = 0; i < _tableCells.Length; i++)
					_tableCells[i].SetValue(cellData[i]);

			ConfigEditEnd();

			// Display values and ranges are refreshed after ConfigEditEnd has already pushed the
			// restored image.
			InvalidateDataCells();
			RaiseValueChangedEvent();
			RaiseNewDataReceivedEvent();
		}

		/// <summary>
		/// Mirror of UndoConfig. The Begin call files the current state as an undo entry, so the
		/// step can be undone again.
		/// </summary>
		public void RedoConfig(TableConfig config, ReadOnlySpan<double> axisCells, ReadOnlySpan<double> cellData)
		{
			ConfigEditBegin(UndoRedoType.Redo);

			_config = config;

			if (axisCells.Length == _axisCells.Length)
				for (int i = 0; i < _axisCells.Length; i++)
					_axisCells[i] = axisCells[i];

			if (cellData.Length == _tableCells.Length)
				for (int i = 0; i < _tableCells.Length; i++)
					_tableCells[i].SetValue(cellData[i]);

			ConfigEditEnd();

			InvalidateDataCells();
			RaiseValueChangedEvent();
			RaiseNewDataReceivedEvent();
		}


		public void UndoCells(Dictionary<int, double> cells)
		{
			// Ignored while another edit is open, so a restore cannot merge into that edit's undo
			// step.
			if (_editingInProgress)
				return;

			CellEditBegin();

			foreach (var pair in cells)
			{
				// Each valid index first records its current raw value, which becomes the opposite
				// step, and widens the push range. Indices outside the cell array are skipped.
				var index = pair.Key;
				if (index >= 0 && index < CellData.Length)
				{
					var cell = CellData[index];
					_undoCellRange.AddCell(index, cell.RawValue);
					cell.SetValue(pair.Value);
					_cellUpdateRange.Update(index);
				}
			}

			// The recorded values are filed as a redo entry, and the touched cells are pushed to
			// the device.
			CellEditEnd(UndoRedoType.Undo);

			InvalidateDataCells();
			RaiseValueChangedEvent();
			RaiseNewDataReceivedEvent();
		}

		public void RedoCells(Dictionary<int, double> cells)
		{
			// Same guard as UndoCells, for the same reason.
			if (_editingInProgress)
				return;

			CellEditBegin();

			foreach (var pair in cells)
			{
				var index = pair.Key;
				if (index >= 0 && index < CellData.Length)
				{
					var cell = CellData[index];
					_undoCellRange.AddCell(index, cell.RawValue);
					cell.SetValue(pair.Value);
					_cellUpdateRange.Update(index);
				}
			}

			// The recorded values are filed back as an undo entry through the redo routing.
			CellEditEnd(UndoRedoType.Redo);

			InvalidateDataCells();
			RaiseValueChangedEvent();
			RaiseNewDataReceivedEvent();
		}

		public void GetRangeInfo(int zPos, out double min, out double max)
		{
			// Falls back to 0..1 for a layer with no cached range, such as right after SizeZ
			// changed and before the next refresh.
			if (_zMinMaxInfo.TryGetValue(zPos, out var info))
			{
				min = info.Min;
				max = info.Max;
			}
			else
			{
				min = 0;
				max = 1;
			}
		}
		/// <summary>
		/// Refreshes only the active layers. Stale entries for higher layers are removed only when
		/// SizeZ changes.
		/// </summary>
		private void UpdateCellRangeInfo()
		{
			for (int z = 0; z < SizeZ; z++)
				UpdateCellRangeInfo(z);
		}
		private void UpdateCellRangeInfo(int zPos)
		{
			// Works out one layer's raw min and max and converts both to display units. The digit
			// count comes from the rounded max string alone.
			if (zPos >= SizeZ)
				return;

			var cells = GetCellDataXY(zPos);
			TableCell.GetMinMax(cells, out var minRaw, out var maxRaw);
			var minDisplay = GetDisplayValue(minRaw);
			var maxDisplay = GetDisplayValue(maxRaw);

			var digits = maxDisplay.ToFormattedRoundedString(Decimals).Length;

			// An existing entry is updated in place, and a layer seen for the first time gets a
			// new entry.
			if (_zMinMaxInfo.TryGetValue(zPos, out var info))
			{
				info.Min = minDisplay;
				info.Max = maxDisplay;
				info.Digits = digits;
			}
			else
			{
				_zMinMaxInfo.Add(zPos, new RangeInfo() { Min = minDisplay, Max = maxDisplay, Digits = digits });
			}

			// Sets each cell's RangeOffset to where its display value lies between the layer's min
			// and max, from 0 to 1. Example: min 10, max 30 and a cell at 25 gives 0.75. A flat
			// layer gives 0 to every cell.
			foreach (var cell in cells)
			{
				cell.RangeOffset = maxRaw > minRaw ? Mapping.Interpolate1D(cell.DisplayValue, minDisplay, maxDisplay, 0, 1) : 0;
			}
		}

		/// <summary>
		/// Defaults to 1 digit for a layer that has no cached range.
		/// </summary>
		public int GetMaxDigitsCount(int z)
		{
			if (_zMinMaxInfo.TryGetValue(z, out var info))
				return info.Digits;

			return 1;
		}

		/// <summary>
		/// Returns whichever of the cached min and max is longer when formatted, for sizing
		/// columns. A negative min can be wider than the max.
		/// </summary>
		public string GetWidestValueString(int z)
		{
			if (_zMinMaxInfo.TryGetValue(z, out var info))
			{
				var max = info.Max.ToFormattedString(Decimals);
				var min = info.Min.ToFormattedString(Decimals);
				return max.Length > min.Length ? max : min;
			}

			return "0";
		}

		/// <summary>
		/// Compares only the first and last breakpoint strings of the chosen axis. The indices are
		/// clamped inside GetAxisValue, so a size of 1 compares the same slot with itself.
		/// </summary>
		public string GetWidestAxisValueString(TableAxes axis)
		{
			switch (axis)
			{
				case TableAxes.XAxis:
					var axisminx = GetAxisDisplayValueStringX(0);
					var axismaxx = GetAxisDisplayValueStringX(SizeX-1);
					return axisminx.Length > axismaxx.Length ? axisminx : axismaxx;
				case TableAxes.YAxis:
					var axisminy = GetAxisDisplayValueStringY(0);
					var axismaxy = GetAxisDisplayValueStringY(SizeY - 1);
					return axisminy.Length > axismaxy.Length ? axisminy : axismaxy;
				case TableAxes.ZAxis:
					var axisminz = GetAxisDisplayValueStringZ(0);
					var axismaxz = GetAxisDisplayValueStringZ(SizeZ - 1);
					return axisminz.Length > axismaxz.Length ? axisminz : axismaxz;
				default:
					return "0";
			}
		}

		/// <summary>
		/// Points the base class's type bounds at the cell type, so the limits that apply to
		/// variables apply to cells.
		/// </summary>
		protected override double GetDataTypeMinValue()
		{
			return GetDataTypeMinValue(_tableDataType);
		}

		protected override double GetDataTypeMaxValue()
		{
			return GetDataTypeMaxValue(_tableDataType);
		}

		/// <summary>
		/// Scalar change paths do nothing for a table. Cell changes go through SetValueXYZ and
		/// ChangeValueXYZ instead.
		/// </summary>
		public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = 0xFFFFFFFF, int offset = 0)
		{
			return;
		}

		public override void UpdateRawValue(double newRawValue, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None)
		{

			return;
		}
		public override void UpdateValue(double newValue)
		{
		}

		/// <summary>
		/// Runs after config bytes arrive. Each size is checked against the axis room left by the
		/// earlier ones, and the assignment of 0 goes through the setter, which clamps it up to 1.
		/// </summary>
		private void ValidateConfig()
		{
			//validate config
			if (SizeX > MaxAxisCells)
				SizeX = 0;
			if (SizeY > MaxAxisCells - SizeX)
				SizeY = 0;
			if (SizeZ > MaxAxisCells - (SizeX + SizeY))
				SizeZ = 0;
		}
		/// <summary>
		/// Replaces NaN axis slots with 0 so that breakpoint comparisons in the lookups do not meet
		/// NaN.
		/// </summary>
		private void ValidateAxisData()
		{
			for (int i = 0; i < AxisData.Length; i++)
				if (double.IsNaN(AxisData[i]))
					AxisData[i] = 0;
		}

		public override DataTransferResult ReadFromBuffer(Span<byte> data, int id = -1)
		{
			// _nextIDForTransfer counts the bytes received so far, and a negative value means no
			// transfer is running. The first chunk therefore restarts the count at 0.
			if (_nextIDForTransfer <= 0)
				_nextIDForTransfer = 0;

			if (id == -1)
				id = ID;

			var count = ReadOrWriteFromBuffer(ReadWrite.RwRead, id, data, data.Length);
			// A failed chunk (-1) adds nothing, so the same offset is expected again.
			_nextIDForTransfer += count > 0 ? count : 0;

			// Once every byte of the image has arrived, the transfer is closed with -1, the
			// variable is marked as holding data and listeners are told. Earlier chunks return
			// NextDataRequired so the caller sends the next one.
			if (_nextIDForTransfer >= DataSize)
			{
				_nextIDForTransfer = -1;

				DownloadRequired = false;
				HasData = true;
				RaiseNewDataReceivedEvent();

				return DataTransferResult.Ok;
			}

			return DataTransferResult.NextDataRequired;
		}
		/// <summary>
		/// Central dispatcher: id is an absolute byte address, and id minus ID is the offset into
		/// the image. It returns the bytes handled, or -1 for an id outside the image, a length
		/// below 1, a mode other than read or write, or a read chunk that does not start where the
		/// last one ended.
		/// </summary>
		protected int ReadOrWriteFromBuffer(ReadWrite rw, int id, Span<byte> buffer, int length)
		{
			if (id < ID || id >= (ID + DataSize) || length < 1)
				return -1;

			if ((rw != ReadWrite.RwRead && rw != ReadWrite.RwWrite))
				return -1;

			length = Math.Min(length, buffer.Length);
			var offsetInVar = id - ID;

			// The ordering check applies only to reads while a transfer is running. Writes and
			// reads outside a transfer may start anywhere.
			if (rw == ReadWrite.RwRead && _nextIDForTransfer >= 0 && offsetInVar != _nextIDForTransfer)
			{
				Factory.Logger.Log("Table data received out of order.", Valvario.Common.LogLevel.Error);
				return -1;
			}

			var byteOffsetInVar = offsetInVar;
			var totalRemaining = Math.Min(length, DataSize - byteOffsetInVar);

			var remainingData = totalRemaining;
			var dataUsed = 0;
			// Walks across section boundaries, so one chunk can run from the config into the axis
			// bytes and on into the cells. Example with a 24-byte config and 2-byte slots: a
			// 64-byte chunk at offset 0 takes 24 config bytes, then 20 axis slots.
			while (dataUsed < totalRemaining)
			{
				var bytesCopied = 0;
				if (byteOffsetInVar >= ConfigByteOffset && byteOffsetInVar < AxisByteOffset)//config
					bytesCopied = ReadOrWriteConfig(rw, byteOffsetInVar - ConfigByteOffset, buffer, dataUsed, remainingData);
				else if (byteOffsetInVar >= AxisByteOffset && byteOffsetInVar < TableDataByteOffset)//x axis
					bytesCopied = ReadOrWriteAxisData(rw, byteOffsetInVar - AxisByteOffset, buffer, dataUsed, remainingData);
				else if (byteOffsetInVar >= TableDataByteOffset && byteOffsetInVar < TableDataByteOffset + TableDataTotalBytes)//4d points
					bytesCopied = ReadOrWriteTableData(rw, byteOffsetInVar - TableDataByteOffset, buffer, dataUsed, remainingData);

				//copy failure
				if (bytesCopied <= 0)
					break;

				dataUsed += bytesCopied;
				byteOffsetInVar += bytesCopied;
				remainingData -= bytesCopied;
			}

			return dataUsed;
		}
		protected int ReadOrWriteConfig(ReadWrite rw, int byteOffset, Span<byte> buffer, int offset, int length)
		{
			if (byteOffset >= ConfigTotalBytes)
				return -1;

			length = Math.Min(length, buffer.Length);
			var remainingData = Math.Min(length, ConfigTotalBytes);
			var dataUsed = 0;
			// Takes the whole-struct path when the chunk covers the entire config from its start.
			if (byteOffset == 0 && remainingData >= ConfigTotalBytes)//write all
			{
				if (rw == ReadWrite.RwRead)
					_config = ByteConverter.BytesToStruct<TableConfig>(buffer);
				else if (rw == ReadWrite.RwWrite)
					ByteConverter.StructToSpan(_config, buffer);

				dataUsed = ConfigTotalBytes;
			}
			else
			{
				// A partial chunk serializes the current struct to bytes, then patches or copies
				// only the requested bytes. Example: a 24-byte config at offset 20 with 10 bytes
				// available handles 4.
				var loop = Math.Min(remainingData, ConfigTotalBytes - byteOffset);

				if (rw == ReadWrite.RwRead)
				{
					var existingConfigStruct = ByteConverter.StructToBytes(_config);
					for (int i = 0; i < loop; i++)
						existingConfigStruct[byteOffset + i] = buffer[i];
					_config = ByteConverter.BytesToStruct<TableConfig>(existingConfigStruct);
				}
				else if (rw == ReadWrite.RwWrite)
				{
					var existingConfigStruct = ByteConverter.StructToBytes(_config);
					for (int i = 0; i < loop; i++)
						buffer[i] = existingConfigStruct[byteOffset + i];
				}

				dataUsed = loop;
			}

			// After any read the sizes are re-checked, the layer ranges refreshed and listeners
			// notified, since the table shape may have changed.
			if (rw == ReadWrite.RwRead)
			{
				ValidateConfig();
				UpdateCellRangeInfo();
				RaiseValueChangedEvent();
			}

			return dataUsed;
		}
		protected int ReadOrWriteAxisData(ReadWrite rw, int byteOffset, Span<byte> buffer, int offset, int length)
		{
			if (byteOffset >= AxisTotalBytes)
				return -1;

			// Only whole elements are moved. startCell is the slot under byteOffset. Example with
			// 2-byte slots: 5 bytes move 2 slots and report 4.
			var sizeOfType = AxisDataSize;

			// Returns 0 rather than -1 when less than one slot fits, which also ends the
			// dispatcher's walk.
			if (length < sizeOfType)
				return 0;

			length = Math.Min(length, buffer.Length);

			var startCell = byteOffset / sizeOfType;
			var availableCells = length / sizeOfType;
			var remainingCells = MaxAxisCells - startCell;
			var loop = Math.Min(remainingCells, availableCells);

			for (int i = 0; i < loop; i++)
			{
				var cellOffset = offset + (i * sizeOfType);
				if (rw == ReadWrite.RwRead)
				{
					var data = ByteConverter.GetValueFromBytes(_axisDataType, buffer, cellOffset);
					// A NaN from the device is stored as 0 so the lookups keep comparable
					// breakpoints.
					if (double.IsNaN(data))
						data = 0;
					AxisData[i + startCell] = data;
				}
				else if (rw == ReadWrite.RwWrite)
				{
					ByteConverter.WriteValueToBuffer(_axisDataType, buffer, cellOffset, AxisData[i + startCell]);
				}
			}

			return loop * sizeOfType;
		}

		protected int ReadOrWriteTableData(ReadWrite rw, int byteOffset, Span<byte> buffer, int offset, int length)
		{
			if (byteOffset >= TableDataTotalBytes)
				return -1;

			// Same element walk as for the axis. Here a chunk shorter than one cell returns -1.
			var sizeOfType = CellDataSize;

			if (length < sizeOfType)
				return -1;

			length = Math.Min(length, buffer.Length);

			var startCell = byteOffset / sizeOfType;
			var availableCells = length / sizeOfType;
			var remainingCells = MaxCellCount - startCell;
			var loop = Math.Min(remainingCells, availableCells);
			for (int i = 0; i < loop; i++)
			{
				var cellOffset = offset + (i * sizeOfType);
				if (rw == ReadWrite.RwRead)
				{
					var data = ByteConverter.GetValueFromBytes(_tableDataType, buffer, cellOffset);
					CellData[i + startCell].SetValue(data);
				}
				else if (rw == ReadWrite.RwWrite)
				{
					ByteConverter.WriteValueToBuffer(_tableDataType, buffer, cellOffset, CellData[i + startCell].RawValue);
				}
			}

			//recalc zMinMax
			UpdateCellRangeInfo();

			return loop * sizeOfType;
		}

		public override int WriteToBuffer(Span<byte> buffer, int id = -1)
		{
			// Defaults to the start of the image. Callers pass an absolute byte address to
			// serialize from the middle of it.
			if (id == -1)
				id = ID;
			return ReadOrWriteFromBuffer(ReadWrite.RwWrite, id, buffer, buffer.Length);
		}

		public Span<TableCell> GetCellDataXY(int zPos)
		{
			// Returns the cells of layer zPos, clipped at the array end. Example: SizeX 16, SizeY
			// 12, layer 2 starts at 384 and spans 192 cells.
			var start = zPos * SizeY * SizeX;
			var size = SizeY * SizeX;

			// A layer that starts past the array yields the last cell alone rather than an empty
			// span.
			if (start >= _tableCells.Length)
				return new Span<TableCell>(_tableCells, _tableCells.Length-1, 1);

			return new Span<TableCell>(_tableCells, start, Math.Min(size, _tableCells.Length - start));
		}

		public double GetAxisValueX(int pos)
		{
			var spanx = AxisDataX;
			// The position is clamped into the active X span, so any index outside it reads the
			// first or last breakpoint.
			return spanx[pos.LimitToRange(0, AxisDataX.Length-1)];
		}
		public double GetAxisValueY(int pos)
		{
			var spany = AxisDataY;
			return spany[pos.LimitToRange(0, AxisDataY.Length - 1)];
		}
		public double GetAxisValueZ(int pos)
		{
			var spanz = AxisDataZ;
			return spanz[pos.LimitToRange(0, AxisDataZ.Length - 1)];
		}
		public double GetAxisDisplayValueX(int pos)
		{
			var value = GetAxisValueX(pos);
			// Converts through the X axis runtime when one resolves, and otherwise returns the
			// stored value.
			return AxisRuntimeX?.GetDisplayValueFromBase(value) ?? value;
		}
		public double GetAxisDisplayValueY(int pos)
		{
			var value = GetAxisValueY(pos);
			return AxisRuntimeY?.GetDisplayValueFromBase(value) ?? value;
		}
		public double GetAxisDisplayValueZ(int pos)
		{
			var value = GetAxisValueZ(pos);
			return AxisRuntimeZ?.GetDisplayValueFromBase(value) ?? value;
		}

		public string GetAxisDisplayValueStringX(int pos)
		{
			var value = GetAxisValueX(pos);
			// Without a runtime, the default ToString is used, which follows the current culture.
			return AxisRuntimeX?.GetDisplayValueStringFromBase(value) ?? value.ToString();
		}
		public string GetAxisDisplayValueStringY(int pos)
		{
			var value = GetAxisValueY(pos);
			return AxisRuntimeY?.GetDisplayValueStringFromBase(value) ?? value.ToString();
		}

		public string GetAxisDisplayValueStringZ(int pos)
		{
			var value = GetAxisValueZ(pos);
			return AxisRuntimeZ?.GetDisplayValueStringFromBase(value) ?? value.ToString();
		}

		/// <summary>
		/// pos is clamped between the axis start and that start plus SizeX, and a write at or past
		/// the buffer end is dropped.
		/// </summary>
		public void SetAxisValueX(int pos, double data)
		{
			var offset = 0;
			var limit = offset + SizeX;
			var clamped = (offset + pos).LimitToRange(offset, limit);
			if (clamped < MaxAxisCells)
				AxisData[clamped] = data;
		}
		public void SetAxisValueY(int pos, double data)
		{
			// Y breakpoints start right after the X ones.
			var offset = SizeX;
			var limit = offset + SizeY;
			var clamped = (offset + pos).LimitToRange(offset, limit);
			if (clamped < MaxAxisCells)
				AxisData[clamped] = data;
		}
		public void SetAxisValueZ(int pos, double data)
		{
			// Z breakpoints start after X and Y.
			var offset = SizeX + SizeY;
			var limit = offset + SizeZ;
			var clamped = (offset + pos).LimitToRange(offset, limit);
			if (clamped < MaxAxisCells)
				AxisData[clamped] = data;
		}

		public double GetValueXYZ(int z, int y, int x)
		{
			return GetCellXYZ(z,y,x).RawValue;
		}
		public double GetValueXYZ(TableIndex index)
		{
			return GetValueXYZ(index.Z, index.Y, index.X);
		}

		/// <summary>
		/// Flat index z*SizeY*SizeX + y*SizeX + x, clamped to the array so that an out-of-range
		/// result hits the first or last cell. Example: SizeX 16, SizeY 12 and (z 1, y 2, x 3) give
		/// 192 + 32 + 3 = 227.
		/// </summary>
		public TableCell GetCellXYZ(int z, int y, int x)
		{
			var sizeof2d = SizeY * SizeX;

			var zOffset = z * sizeof2d;
			var yOffset = y * SizeX;
			var index = zOffset + yOffset + x;
			index = index.LimitToRange(0, MaxCellCount - 1);

			return CellData[index];
		}
		public string GetDisplayValueString(int z, int y, int x)
		{
			var baseValue = GetBaseUnitValue(z, y, x);
			// With no display units but a unit runtime, the raw value is formatted by that
			// runtime. Otherwise the base value is shown, in display units when a unit type is set
			// and with Decimals otherwise.
			if (DisplayUnits == null && UnitParentRuntime != null)
			{
				var data = GetValueXYZ(z, y, x);
				return UnitParentRuntime.GetDisplayValueStringFromRaw(data);
			}
			else if (DisplayUnits != null && DisplayUnits.UnitType != UnitsTypes.None)
			{
				return DisplayUnits.GetValue(baseValue).ToFormattedString(DisplayUnits.Decimals);
			}
			else
			{
				return baseValue.ToFormattedString(Decimals);
			}
		}
		public void SetValueXYZ(int z, int y, int x, double value, UndoRedoType undoRedo = UndoRedoType.None)
		{
			// Uses the same clamped flat index as GetCellXYZ.
			var sizeof2d = SizeY * SizeX;

			var zOffset = z * sizeof2d;
			var yOffset = y * SizeX;
			var index = zOffset + yOffset + x;
			index = index.LimitToRange(0, MaxCellCount - 1);

			var cell = CellData[index];
			// Records the old value only on normal edits, because undo and redo callers record
			// through their own paths.
			if (undoRedo == UndoRedoType.None)
				_undoCellRange.AddCell(index, cell.RawValue);

			// Rounds to BaseDecimals before clamping to RawMin..RawMax. Example: with 1 decimal
			// and bounds 0..100, 123.46 becomes 123.5 and is then stored as 100.
			var roundedVal = Math.Round(value, BaseDecimals);
			cell.SetValue(roundedVal.LimitToRange(RawMin, RawMax));
			if (!_editingInProgress)
				RaiseValueChangedEvent();

			// Only widens the push range. The device is updated by a surrounding CellEditEnd or an
			// explicit UpdateCellsToDevice.
			_cellUpdateRange.Update(index);
		}
		public void SetValueXYZ(TableIndex index, double value, UndoRedoType undoRedo = UndoRedoType.None)
		{
			SetValueXYZ(index.Z, index.Y, index.X, value, undoRedo);
		}
		/// <summary>
		/// Goes through SetValueXYZ, so the copy is rounded, clamped and recorded for undo like a
		/// normal edit.
		/// </summary>
		public void CopyValueXYZ(TableIndex from, TableIndex to)
		{
			var cpyVal = GetValueXYZ(from);
			SetValueXYZ(to, cpyVal);
		}
		public void ChangeValueXYZ(int z, int y, int x, VariableChangeModes changeMode, double changeValue)
		{
			if (z > SizeZ)
				return;
			if (y > SizeY)
				return;
			if (x > SizeX)
				return;

			// Applies the change to the display value, using the base multiplier and offset, and
			// stores whatever CalculateChange returns through SetValueXYZ.
			var oldDisplay = GetDisplayValue(z,y,x);
			var newDisplay = CalculateChange(changeMode, changeValue, oldDisplay, BaseDataMultiplier, BaseDataOffset);

			SetValueXYZ(z, y, x, newDisplay);
		}

		/// <summary>
		/// Refreshes every cell's cached display value, then the layer ranges that are derived from
		/// those values.
		/// </summary>
		public void InvalidateDataCells()
		{
			foreach (var cell in CellData)
				cell.RefreshDisplayValue();

			UpdateCellRangeInfo();
		}

		public override void UpdateDevice()
		{
			// Skipped while updates are suspended, while a download is pending, or without a
			// connected device.
			if (SuspendUpdates)
				return;
			if (DownloadRequired)
				return;
			var device = ParentFirmware?.ParentDevice as IValvarioDevice;
			if (device == null)
				return;
			if (!device.IsConnected)
				return;

			// Sends the full image in packets no larger than the device limit, each addressed ID
			// plus offset. Example: 2264 bytes with a 256-byte limit gives eight full packets and
			// one of 216 bytes.
			var offset = 0;
			var remaining = DataSize;
			var maxCommsData = device.MaxCommsDataLength;

			while (offset < remaining)
			{
				var pkt = new VariableDataPacket(ID + offset);
				pkt.DataType = (int)DataType;
				pkt.Data = new byte[Math.Min(remaining - offset, maxCommsData)];
				offset += ReadOrWriteFromBuffer(ReadWrite.RwWrite, pkt.ID, pkt.Data, pkt.Data.Length);

				//DEBUG
				Factory.Logger.Log($"Table 4D Update Device: {offset}/{remaining}", Valvario.Common.LogLevel.Debug);

				device.StageVariableForUpdate(pkt);
			}
		}

		public void UpdateCellsToDevice()
		{
			if (SuspendUpdates)
				return;
			// Pushes only the cells touched since the last push.
			if (_cellUpdateRange.RangeSpan < 1)
				return;

			var device = ParentFirmware?.ParentDevice as IValvarioDevice;

			if (device != null)
			{
				if (!device.IsConnected)
					return;

				var offset = 0;
				var remaining = _cellUpdateRange.RangeSpan * CellDataSize;
				var maxCommsData = device.MaxCommsDataLength;

				while (offset < remaining)
				{
					// The address is ID plus the start of the cell section plus the first touched
					// cell's byte offset. Example: cells 10 to 13 touched with 2-byte cells send 8
					// bytes starting 20 bytes into the cell section.
					var cellStartIndex = _cellUpdateRange.RangeMin * CellDataSize;
					var pkt = new VariableDataPacket(ID + TableDataByteOffset + cellStartIndex + offset);
					pkt.DataType = (int)DataType;
					pkt.Data = new byte[Math.Min(remaining - offset, maxCommsData)];
					var count = ReadOrWriteFromBuffer(ReadWrite.RwWrite, pkt.ID, pkt.Data, pkt.Data.Length);
					if (count < 0)
						break;

					offset += count;
					device.StageVariableForUpdate(pkt);
				}

				// The range is cleared only after staging. With no device object it is kept, and
				// with a disconnected device the early return also keeps it.
				_cellUpdateRange.Clear();
			}
		}

		public double GetBaseUnitValue(int z, int y, int x)
		{
			// Base value is raw times multiplier plus offset. Example: raw 200, multiplier 0.1,
			// offset -40 gives -20.
			return GetValueXYZ(z, y, x) * BaseDataMultiplier + BaseDataOffset;
		}
		public double GetDisplayValue(int z, int y, int x)
		{
			var baseValue = GetBaseUnitValue(z, y, x);
			//return base if none
			if (DisplayUnits != null && DisplayUnits.UnitType != UnitsTypes.None)
				return DisplayUnits.GetValue(baseValue);
			else
				return baseValue;
		}

		/// <summary>
		/// Finds the breakpoints around inX and inY and interpolates within layer zPos.
		/// </summary>
		public double LookupRawValue2D(int zPos, double inY, double inX)
		{//z is for the desired z level of the Z axis (current/temp/gamma/whatever)
			double interpZ_lowY_lowx = 0, interpZ_lowY_highX = 0, interpZ_highY_lowx = 0, interpZ_highY_highX = 0;
			double interpZ_lowY = 0, interpZ_highY = 0;
			double retVal = 0;

			int xSize = 1, ySize = 1;

			// An axis whose runtime is missing or has an id of 0 or less is treated as having a
			// single breakpoint.
			if (AxisRuntimeX != null && AxisRuntimeX.ID > 0)
				xSize = SizeX;

			if (AxisRuntimeY != null && AxisRuntimeY.ID > 0)
				ySize = SizeY;

			// NaN inputs are treated as 0 so the comparisons below stay defined.
			if (double.IsNaN(inX))
				inX = 0.0d;

			if (double.IsNaN(inY))
				inY = 0.0d;

			// find above and below index on x axis
			int xIndexAbove = 1;
			int xIndexBelow = 0;
			// An input at or below the first breakpoint, or at or above the last active one, snaps
			// to that edge column without blending.
			if (inX <= AxisDataX[0])
			{
				xIndexAbove = 0;
				xIndexBelow = 0;
			}
			else if (inX >= AxisDataX[xSize - 1])
			{
				xIndexAbove = xSize - 1;
				xIndexBelow = 0;
			}
			else
			{   // table lookup is 0 lower and > 0 higher
				// Scans up from index 1 for the first breakpoint not below inX, and xIndexBelow
				// then says whether to blend with the previous column. Example: breakpoints 0, 10,
				// 20 and inX 15 stop at index 2 and blend between 10 and 20.
				while ((xIndexAbove < AxisDataX.Length) && (inX > AxisDataX[xIndexAbove]))  // increment XIndexAbove until actual table value is above Actual_x value
				{
					xIndexAbove++;
				}
				if (inX == AxisDataX[xIndexAbove])
					xIndexBelow = 0;
				else
					xIndexBelow = 1;
			}

			// find above and below index on y axis
			int yIndexAbove = 1;
			int yIndexBelow = 0;
			if (inY <= AxisDataY[0])
			{
				yIndexAbove = 0;
				yIndexBelow = 0;
			}
			else if (inY >= AxisDataY[ySize - 1])
			{
				yIndexAbove = ySize - 1;
				yIndexBelow = 0;
			}
			else
			{   // table lookup is 0 lower and > 0 higher
				// The same scan for Y. An exact hit on a breakpoint uses that row without
				// blending.
				while ((yIndexAbove < AxisDataY.Length) && (inY > AxisDataY[yIndexAbove]))  // increment YIndexAbove until actual table value is above Actual_y value
				{
					yIndexAbove++;
				}
				if (inY == AxisDataY[yIndexAbove])
					yIndexBelow = 0;
				else
					yIndexBelow = 1;
			}

			// now start the interpolation 2 times in X direction
			if ((xIndexBelow == 0) && (yIndexBelow == 0))  // x is at point
			{
				// The point is exactly on a cell, or both inputs were snapped to an edge.
				retVal = GetValueXYZ(zPos, yIndexAbove, xIndexAbove);
			}
			else if ((xIndexBelow == 1) && (yIndexBelow == 0))  // x is interpolated using x and x-1
			{
				// Blends the two neighbouring columns of row yIndexAbove along X.
				interpZ_lowY_lowx = CellData[zPos * SizeY * SizeX + yIndexAbove * SizeX + (xIndexAbove - 1)].RawValue;
				interpZ_lowY_highX = CellData[zPos * SizeY * SizeX + yIndexAbove * SizeX + xIndexAbove].RawValue;
				retVal = Mapping.Interpolate1D(inX, AxisDataX[xIndexAbove - 1], AxisDataX[xIndexAbove], interpZ_lowY_lowx, interpZ_lowY_highX);
			}
			else if ((xIndexBelow == 0) && (yIndexBelow == 1))  // y is interpolated using y and y-1
			{
				// Blends the two neighbouring rows of column xIndexAbove along Y.
				interpZ_lowY_lowx = CellData[zPos * SizeY * SizeX + (yIndexAbove - 1) * SizeX + xIndexAbove].RawValue;
				interpZ_highY_lowx = CellData[zPos * SizeY * SizeX + yIndexAbove * SizeX + xIndexAbove].RawValue;
				retVal = Mapping.Interpolate1D(inY, AxisDataY[yIndexAbove - 1], AxisDataY[yIndexAbove], interpZ_lowY_lowx, interpZ_highY_lowx);
			}
			else
			{
				// Both axes blend. The rows at yIndexAbove and yIndexAbove-1 are each interpolated
				// along X, and the two results are then interpolated along Y.
				interpZ_lowY_lowx = CellData[zPos * SizeY * SizeX + yIndexAbove * SizeX + (xIndexAbove - 1)].RawValue;
				interpZ_lowY_highX = CellData[zPos * SizeY * SizeX + yIndexAbove * SizeX + xIndexAbove].RawValue;
				interpZ_highY_lowx = CellData[zPos * SizeY * SizeX + (yIndexAbove - 1) * SizeX + xIndexAbove - 1].RawValue;
				interpZ_highY_highX = CellData[zPos * SizeY * SizeX + (yIndexAbove - 1) * SizeX + xIndexAbove].RawValue;

				interpZ_lowY = Mapping.Interpolate1D(inX, AxisDataX[xIndexAbove - 1], AxisDataX[xIndexAbove], interpZ_lowY_lowx, interpZ_lowY_highX);
				interpZ_highY = Mapping.Interpolate1D(inX, AxisDataX[xIndexAbove - 1], AxisDataX[xIndexAbove], interpZ_highY_lowx, interpZ_highY_highX);

				retVal = Mapping.Interpolate1D(inY, AxisDataY[yIndexAbove - 1], AxisDataY[yIndexAbove], interpZ_highY, interpZ_lowY);
			}

			return retVal;
		}
		public double LookupDisplayValue2D(int zPos, double inY, double inX)
		{
			// Converts the raw result with the same scaling as GetDisplayValue: base multiplier
			// and offset, then display units when a unit type is set.
			double result = LookupRawValue2D(zPos, inY, inX);

			double displayVal = result * BaseDataMultiplier + BaseDataOffset;

			//return base if none
			if (DisplayUnits != null && DisplayUnits.UnitType != UnitsTypes.None)
				return DisplayUnits.GetValue(displayVal);
			else
				return displayVal;
		}

		public double LookupRawValue4D(double inZ, double inY, double inX)
		{
			// check if any NAN
			if (double.IsNaN(inZ))
				return inZ = 0;

			double retval = 0;

			//skip lookup Z if only one Z
			if (SizeZ < 2)
			{
				retval = LookupRawValue2D(0, inY, inX);
			}
			else if (inZ <= AxisDataZ[0])
			{
				retval = LookupRawValue2D(0, inY, inX);
			}
			else if (inZ >= AxisDataZ[SizeZ - 1])
			{
				retval = LookupRawValue2D(SizeZ - 1, inY, inX);
			}
			else
			{
				//do the lookup
				int zIndexBelow = 0;
				int zIndexAbove = 1;

				// Finds the first Z breakpoint not below inZ, then blends the 2D results of the
				// two layers around it. Example: breakpoints 0 and 100, inZ 25 and layer results 8
				// and 12 give 9.
				while ((zIndexAbove < AxisDataZ.Length) && (inZ > AxisDataZ[zIndexAbove])) // increment Z_up until actual table value is above Z_actual  
				{
					zIndexAbove++;
				}

				zIndexBelow = zIndexAbove - 1;

				double _2Dbelow = LookupRawValue2D(zIndexBelow, inY, inX);
				double _2Dabove = LookupRawValue2D(zIndexAbove, inY, inX);

				retval = Mapping.Interpolate1D(inZ, AxisDataZ[zIndexBelow], AxisDataZ[zIndexAbove], _2Dbelow, _2Dabove);
			}

			return retval;
		}
		public double LookupDisplayValue4D(double inZ, double inY, double inX)
		{
			// Applies the same base and display conversion as LookupDisplayValue2D.
			double result = LookupRawValue4D(inZ, inY, inX);

			double displayVal = result * BaseDataMultiplier + BaseDataOffset;

			//return base if none
			if (DisplayUnits != null && DisplayUnits.UnitType != UnitsTypes.None)
				return DisplayUnits.GetValue(displayVal);
			else
				return displayVal;
		}

		/// <summary>
		/// Text layout: a header line, one line per axis with the runtime abbreviation, id and
		/// size, then all active breakpoints, then all active cells rounded to BaseDecimals.
		/// </summary>
		public string CopyToClipboardString()
		{
			var text = "";
			text += $"Valvario 4D Table{Environment.NewLine}";
			if (AxisRuntimeX != null)
				text += $"X:{AxisRuntimeX.Abbreviation}:{AxisRuntimeX.ID}:{SizeX}{Environment.NewLine}";
			else
				text += $"X:None:-1:1{Environment.NewLine}";
			if (AxisRuntimeY != null)
				text += $"Y:{AxisRuntimeY.Abbreviation}:{AxisRuntimeY.ID}:{SizeY}{Environment.NewLine}";
			else
				text += $"Y:None:-1:1{Environment.NewLine}";
			if (AxisRuntimeZ != null)
				text += $"Z:{AxisRuntimeZ.Abbreviation}:{AxisRuntimeZ.ID}:{SizeZ}{Environment.NewLine}";
			else
				text += $"Z:None:-1:1{Environment.NewLine}";

			{
				var count = Math.Min(SizeX + SizeY + SizeZ, AxisData.Length);
				for (int i = 0; i < count; i++)
				{
					// Invariant culture keeps the decimal point independent of locale, so
					// PasteFromClipboardString can parse the values back.
					text += AxisData[i].ToString(CultureInfo.InvariantCulture);
					if (i < count - 1)
						text += ",";
				}
			}
			text += Environment.NewLine;

			var decimals = BaseDecimals;
			{
				var count = Math.Min(SizeZ * (SizeY * SizeX), CellData.Length);
				for (int i = 0; i < count; i++)
				{
					text += Math.Round(CellData[i].RawValue, decimals).ToString(CultureInfo.InvariantCulture);
					if (i < count - 1)
						text += ",";
				}
			}
			text += Environment.NewLine;

			return text;
		}
		public void PasteFromClipboardString(string cbText)
		{
			// Text without the expected header is ignored and nothing changes.
			if (!cbText.StartsWith("Valvario 4D Table"))
				return;

			// The whole import is one cell edit, so one undo step covers the new sizes and values.
			CellEditBegin();

			// Sizes are reset to 1 first, so each incoming size is clamped against the MaxSize
			// computed from the smaller sizes already set.
			SizeX = 1;
			SizeY = 1;
			SizeZ = 1;

			var notEnoughTableSize = false;
			var lines = cbText.Split(Environment.NewLine);
			try
			{
			// Lines are read by position: 1 is X, 2 Y, 3 Z, 4 the axis values and 5 the cells. A
			// malformed number throws out of the loop.
			for (int i = 0; i < lines.Length; i++)
			{
				if (i == 1)//X
				{
					if (!lines[i].StartsWith("X:"))
						continue;

					var row = lines[i].Split(":");
					// With LockAxis set, the existing channel ids are kept and only the size is
					// taken.
					if (!LockAxis)
						AxisModeX = int.Parse(row[2]);

					SizeX = Math.Min(int.Parse(row[3]), MaxSizeX);
				}
				else if (i == 2)//Y
				{
					if (!lines[i].StartsWith("Y:"))
						continue;

					var row = lines[i].Split(":");
					if (!LockAxis)
						AxisModeY = int.Parse(row[2]);
					SizeY = Math.Min(int.Parse(row[3]), MaxSizeY);
				}
				else if (i == 3)//Z
				{
					if (!lines[i].StartsWith("Z:"))
						continue;

					var row = lines[i].Split(":");
					if (!LockAxis)
						AxisModeZ = int.Parse(row[2]);
					SizeZ = Math.Min(int.Parse(row[3]), MaxSizeZ);
				}
				else if (i == 4)//AxisData
				{
					var doubleVals = Array.ConvertAll(lines[i].Split(','), s => double.Parse(s, CultureInfo.InvariantCulture));

					if (doubleVals.Length > AxisData.Length)
						notEnoughTableSize = true;

					// Slots past the pasted values are zeroed, and values past the capacity are
					// dropped and flagged.
					for (int j = 0; j < AxisData.Length; j++)
					{
						if (j < doubleVals.Length)
							AxisData[j] = doubleVals[j];
						else
							AxisData[j] = 0;
					}
				}
				else if (i == 5)//Data
				{
					var doubleVals = Array.ConvertAll(lines[i].Split(','), s => double.Parse(s, CultureInfo.InvariantCulture));

					if (doubleVals.Length > CellData.Length)
						notEnoughTableSize = true;

					// Every cell is recorded for undo and marked for the push, and cells past the
					// pasted values are set to 0.
					for (int j = 0; j < CellData.Length; j++)
					{
						_undoCellRange.AddCell(j, CellData[j].RawValue);
						_cellUpdateRange.Update(j);
						if (j < doubleVals.Length)
							CellData[j].SetValue(doubleVals[j]);
						else
							CellData[j].SetValue(0);
					}
				}
			}

			}
			finally
			{
				// Runs even when parsing throws, so the edit flag is cleared and the partial
				// import is filed and pushed. The exception still propagates afterwards.
				CellEditEnd();
			}

			RaiseValueChangedEvent();

			// The user is told when values were dropped because the table was too small.
			if (notEnoughTableSize)
				Factory.Dialogs.Notify("Table Import", "Imported table was bigger than the receiving table. Data has been clipped and will be incomplete.");
		}

		public override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
		{
			base.WriteTypeSpecificAttributes(ref xmlWriter);

			// The capacities are written so that the XML constructor can size the buffers when the
			// definition is loaded.
			xmlWriter.WriteAttributeString("MaxAxisCells", MaxAxisCells.ToString());
			xmlWriter.WriteAttributeString("MaxDataCells", MaxCellCount.ToString());
		}

		public override void WriteTypeSpecificCalSettings(ref XmlWriter xmlWriter)
		{
			// Writes the channel ids, then an Axis element with sizes, flags and every axis slot,
			// and a Cells element with every cell. LoadFromCalFile reads the same names.
			xmlWriter.WriteAttributeString("AxisX", AxisModeX.ToString());
			xmlWriter.WriteAttributeString("AxisY", AxisModeY.ToString());
			xmlWriter.WriteAttributeString("AxisZ", AxisModeZ.ToString());

			xmlWriter.WriteStartElement("Axis");

			xmlWriter.WriteAttributeString("EnableZ", EnableZ.ToString());
			xmlWriter.WriteAttributeString("SizeZ", SizeZ.ToString());
			xmlWriter.WriteAttributeString("EnableY", EnableY.ToString());
			xmlWriter.WriteAttributeString("SizeY", SizeY.ToString());
			xmlWriter.WriteAttributeString("EnableX", EnableX.ToString());
			xmlWriter.WriteAttributeString("SizeX", SizeX.ToString());

			xmlWriter.WriteAttributeString("Count", AxisData.Length.ToString());
			xmlWriter.WriteAttributeString("Data", AxisData.ToDelimitedString());

			xmlWriter.WriteEndElement();

			xmlWriter.WriteStartElement("Cells");

			xmlWriter.WriteAttributeString("Count", CellData.Length.ToString());
			xmlWriter.WriteAttributeString("Data", CellData.ToDelimitedString());

			xmlWriter.WriteEndElement();
		}

		public override void LoadFromCalFile(XmlNode varNode, bool isModuleImport = false)
		{
			// Returns without changing anything unless the node's DataType attribute parses and
			// matches this variable's type.
			var typeAttrib = varNode.Attributes.GetNamedItem("DataType").Value;
			if (Enum.TryParse(typeAttrib, out VariableTypes varType))
			{
				if (DataType != varType)
					return;
			}
			else
			{
				return;
			}

			// A missing channel attribute loads as 0, unlike the -1 the constructors use.
			AxisModeX = XMLParser.AttributeToInt(varNode, "AxisX", 0, false);
			AxisModeY = XMLParser.AttributeToInt(varNode, "AxisY", 0, false);
			AxisModeZ = XMLParser.AttributeToInt(varNode, "AxisZ", 0, false);

			var axisNode = varNode.SelectSingleNode("Axis");
			if (axisNode != null)
			{
				// Z is set first and X last. Each setter clamps against the axis room left by the
				// sizes already in place, so X and Y are reset to 1 first to leave Z its room.
				SizeX = 1;
				SizeY = 1;
				SizeZ = XMLParser.AttributeToInt(axisNode, "SizeZ", 1, false);
				SizeY = XMLParser.AttributeToInt(axisNode, "SizeY", 1, false);
				SizeX = XMLParser.AttributeToInt(axisNode, "SizeX", 1, false);

				EnableX = XMLParser.AttributeToBool(axisNode, "EnableX", true, false);
				EnableY = XMLParser.AttributeToBool(axisNode, "EnableY", true, false);
				EnableZ = XMLParser.AttributeToBool(axisNode, "EnableZ", true, false);

				var count = XMLParser.AttributeToInt(axisNode, "Count", 0, false);

				var axisData = XMLParser.AttributeToString(axisNode, "Data", "0", false);

				var axisDataArr = axisData.SplitToDoubleArray();
				// All axis slots are zeroed first, so a shorter saved list leaves the rest at 0
				// and a longer one is cut at capacity.
				for (int i = 0; i < AxisData.Length; i++)
					AxisData[i] = 0;
				if (axisDataArr.Length > 0)
					for (int i = 0, len = Math.Min(axisDataArr.Length, AxisData.Length); i < len; i++)
						AxisData[i] = axisDataArr[i];
			}

			var cellsNode = varNode.SelectSingleNode("Cells");
			if (cellsNode != null)
			{
				var count = XMLParser.AttributeToInt(cellsNode, "Count", 0, false);
				//even if the data fails, set 0 matching number of cells
				for (int i = 0; i < CellData.Length; i++)
					CellData[i].SetValue(0);

				var cellData = XMLParser.AttributeToString(cellsNode, "Data", "0", false);
				try
				{
					// A parse error is logged and leaves any cells not yet assigned at the zeros
					// set above.
					var cellDataArr = cellData.SplitToDoubleArray();
					if (CellData.Length > 0)
						for (int i = 0, len = Math.Min(cellDataArr.Length, CellData.Length); i < len; i++)
							CellData[i].SetValue(cellDataArr[i]);
				}
				catch ( Exception ex )
				{
					Factory.Logger.Log(ex, "Error reading table data from cal file", Valvario.Common.LogLevel.Error);
				}
			}

			// Ranges are rebuilt from the loaded cells before the base class applies its own
			// settings.
			UpdateCellRangeInfo();
			base.LoadFromCalFile(varNode, isModuleImport);//run last to force range updates
		}
	}
}
