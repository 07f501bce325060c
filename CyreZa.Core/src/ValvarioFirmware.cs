/*
 * Firmware description for a device. It holds the variables, groups, navigation items, CAN frames
 * and parameters, script configurations and error codes loaded for one version, alongside the base
 * class's runtimes and enum lists. Variables are found by ID or abbreviation, and groups by name.
 * CreateErrorCodeEnumerations turns the error codes into a value enum for the DtcCode runtime plus
 * a bit-field enum for each DtcReg runtime. Clear disposes and empties variables, navigation items
 * and groups, and also clears runtimes, enum lists and error codes. Disposing the firmware runs
 * Clear.
 */
using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Linq;

using Prism.Mvvm;

using CyreZa.Core.Languages;

namespace CyreZa.Core
{
	public class ValvarioFirmware : FirmwareBase, IValvarioFirmware
	{
		private readonly object _variablesLock = new();
		private readonly object _variablesGroupLock = new();
		private readonly object _navLock = new();
		private readonly object _framesLock = new();
		private readonly object _paramsLock = new();
		private readonly object _unitsLock = new();
		private readonly List<int> _variableIds = new(4096);
		protected readonly List<int> _runtimeIds = new(4096);
		protected readonly List<ErrorCode> _errorCodes = new(1024);
		protected readonly IValvarioDevice pParentDevice;
		protected int _tableConfigDataSize = 24;
		private int _updateCounter = 0;
		protected string _writeOnlyRuntimeVariableKey = "OutRt";
		/// <summary>
		/// Matches the list ID that EnumListCollection resolves through the runtimes collection.
		/// </summary>
		protected int _allRuntimesListId = 1;
		protected int _writeableRuntimesListId;
		protected int _loggedChannelsListId = -1;
		protected readonly UndoManager _undoManager = new();
		private readonly List<IVariablesGroup> _variablesGroups;


		public override IDevice ParentDevice => pParentDevice;
		/// <summary>
		/// Both are 0 when the parent is not an IValvarioDevice.
		/// </summary>
		public int FlashPageSize => (ParentDevice as IValvarioDevice)?.FlashPageSize ?? 0;
		public int FlashPageCount => (ParentDevice as IValvarioDevice)?.FlashPageCount ?? 0;
		public int UpdateCounter { get => _updateCounter; set => SetProperty(ref _updateCounter, value); }
		public List<int> VariableIds => _variableIds;
		public List<int> RuntimeIds => _runtimeIds;
		public List<IVariable> Variables { get; set; }
		public List<IVariablesGroup> VariablesGroups => _variablesGroups;
		public List<ITuningNavigationItem> NavigationTree { get; set; }
		public List<CanFrame> CANFrames { get; private set; }
		public List<ICanParameter> CANParameters { get; private set; }
		public List<VariableScriptConfig> ScriptConfigs { get; private set; }
		public List<ErrorCode> ErrorCodes => _errorCodes;
		public int TableConfigDataSize { get => _tableConfigDataSize; set => _tableConfigDataSize = value.LimitToRange(0, 512); }
		public int AllRuntimesListId { get => _allRuntimesListId; set => _allRuntimesListId = value; }
		public int WriteableRuntimesListId { get => _writeableRuntimesListId; set => _writeableRuntimesListId = value; }
		public int LoggedChannelsListId { get => _loggedChannelsListId; set => _loggedChannelsListId = value; }
		public bool SupportsCanFd { get; private set; }
		public UndoManager UndoManager => _undoManager;

		public ValvarioFirmware(IValvarioDevice parentDevice, int major, int minor, int revision, int build, bool isBeta = false)
		{
			// The parent is stored before Version is set, because the Version setter notifies
			// ParentDevice when the value changes. Each version part is cast to ushort, so 65536
			// becomes 0.
			pParentDevice = parentDevice;
			IsBeta = isBeta;
			Version = new VersionInfo((ushort)major, (ushort)minor, (ushort)revision, (ushort)build);

			Variables = new List<IVariable>();
			_variablesGroups = new List<IVariablesGroup>();
			NavigationTree = new List<ITuningNavigationItem>();
			CANFrames = new List<CanFrame>();
			CANParameters = new List<ICanParameter>();
			ScriptConfigs = new List<VariableScriptConfig>();

			SupportsCanFd = parentDevice.SupportsCanFd;
		}

		public IVariable FindVariableByID(int id)
		{
			if (Variables.Count < 1) return null;

			// Building as True Reference:
			// Allows groups and other elements to reference the same-in-memory Variable using separate entries
			return Variables?.Find(v => v.FindID(id));
		}

		public IVariable FindVariableByName(string name)
		{
			// Matches Abbreviation exactly and returns the first hit.
			if (Variables.Count < 1) return null;
			return Variables?.Find(v => v.Abbreviation == name);
		}

		public IVariablesGroup FindVariablesGroup(string name)
		{
			IVariablesGroup result = null;
			lock (_variablesGroupLock)
			{
				result = _variablesGroups?.Find(vg => vg.Name == name);
			}
			return result;
		}

		public bool CheckForWriteableOnlyRuntimeOptions(string rtName)
		{
			// True when the name contains the write-only key ('OutRt' unless a subclass changes
			// it), ignoring case.
			if (rtName.HasData()
				&& rtName.CaseInsensitiveContains(_writeOnlyRuntimeVariableKey))
			{
				return true;
			}
			return false;
		}

		public void CreateErrorCodeEnumerations()
		{
			if (ErrorCodes.Count < 1) return;

			int errCount = ErrorCodes.Count;
			IRuntime dtcCodeRuntime = Runtimes.FindRuntime("DtcCode");
			if (dtcCodeRuntime == null) return;
			// Stops if an enum list already has the runtime's ID, so repeat calls do not add a
			// second list.
			if (EnumLists.FindEnumListById(dtcCodeRuntime.ID) != null) return;

			// New Error Code enum list
			EnumList dtcCodeList = new EnumList(dtcCodeRuntime.ID, "Error Codes", "DtcCodes");
			foreach (var errCode in ErrorCodes)
			{
				// Code 0 gets its own colour; every other code shares one.
				EnumItem entry = new EnumItem(dtcCodeList, errCode.Code,
					errCode.Label, errCode.Code == 0 ? "#FF00FF00" : "#FFFF0000", null);
				dtcCodeList.AddEnumItem(entry);
			}
			// Add the enums back to the collection and point the runtime
			EnumLists.AddEnumList(dtcCodeList);
			dtcCodeRuntime.EnumListID = dtcCodeList.ID;

			// Bit registers

			// Register Count: Ceiling and if theres a remainder do +1
			int regCount = errCount / 32 + ((errCount % 32 > 0) ? 1 : 0);

			// regCount is the ceiling of errCount/32. For example, 70 codes give 2 + 1 = 3
			// registers, covering codes 0-31, 32-63 and 64-69, with the last register stopping at
			// code 69.
			for (int reg = 0; reg < regCount; reg++)
			{
				IRuntime dtcBitReg = Runtimes.FindRuntime($"DtcReg{reg}");
				// Registers whose DtcReg runtime is missing are skipped.
				if (dtcBitReg != null)
				{
					int start = reg * 32;
					EnumList dtcRegCodeList = new EnumList(dtcBitReg.ID,
						$"DTC Register {reg} - Bits {start}-{start + 31}",
						$"DtcReg{reg}",
						bitField: true);
					for (int bit = 0; bit < 32; bit++)
					{
						int errorCode = start + bit;
						if (errorCode >= errCount)
							break;

						// Bit positions are treated as error codes 0 to errCount-1 and looked up
						// by value in the code list. A missing code gets the generated invalid
						// label.
						string label = dtcCodeList.GetEnumString(errorCode);

						EnumItem entry = new EnumItem(dtcRegCodeList, bit,
							label, errorCode == 0 ? "#FF00FF00" : "#FFFF0000", null);
						// Items go to the bit-field list with the bit index as Value, so
						// GetBitString on this list joins the labels of the set bits.
						dtcRegCodeList.AddEnumItem(entry, addToBitField: true);
					}
					EnumLists.AddEnumList(dtcRegCodeList);
					dtcBitReg.EnumListID = dtcRegCodeList.ID;
				}
			}
		}

		public void Clear()
		{
			// Variables are disposed before the list is cleared, all under the variables lock.
			lock (_variablesLock)
			{
				if (Variables != null)
				{
					foreach (var variable in Variables)
					{
						variable.Dispose();
					}
					Variables?.Clear();
				}
			}
			Runtimes?.ClearRuntimes();
			EnumLists?.ClearEnumLists();
			if (AllNavigationItems != null)
			{
				foreach (var item in AllNavigationItems)
				{
					item.Dispose();
				}
				AllNavigationItems?.Clear();
			}
			if (NavigationTree != null)
			{
				foreach (var tuning in NavigationTree)
				{
					tuning.Dispose();
				}
				NavigationTree?.Clear();
			}
			if (VariablesGroups != null)
			{
				foreach (var group in VariablesGroups)
				{
					group.Dispose();
				}
				VariablesGroups?.Clear();
				// The reference counter is reset only after every group has been disposed and
				// removed.
				VariableReference.ResetCount();
			}
			if (ErrorCodes != null)
			{
				ErrorCodes?.Clear();
			}
		}

		protected override void OnDispose()
		{
			Clear();
		}
	}

}
