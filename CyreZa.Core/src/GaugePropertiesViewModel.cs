/*
 * Edits a gauge's settings in a dialog: Init copies the title, runtimes, range mode, limits and
 * time range from an IGauge into local state. The bindable properties and commands change only
 * that local copy, and ButtonOK writes it back to the gauge. The gauge type decides which parts
 * apply: List and Strip gauges edit a free-form runtime list, while other types edit one or two
 * fixed runtime slots, and the Has properties expose that choice to the view. Limits are held as
 * doubles with NaN meaning unset and are shown as strings. Init must run before the list commands
 * or ButtonOK, since they rely on _gauge and _runtimes.
 */
using Valvario.Common;
using Prism.Mvvm;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyreZa.Core
{
    /// <summary>
    /// Standard gauge options view model
    /// </summary>
    public class GaugePropertiesViewModel : BindableBase
    {
        private ApplicationController _appController;

        private IGauge _gauge;
        private String _gaugeTitle;
        /// <summary>
        /// _runtimes is the working list that ButtonOK saves. GaugeRuntimes is a display copy
        /// rebuilt from it after add and delete, while MoveRuntime goes the other way and rebuilds
        /// _runtimes from GaugeRuntimes.
        /// </summary>
        private List<RuntimeReference> _runtimes;
        private ObservableCollection<RuntimeReference> _gaugeRuntimes;
        private RuntimeReference _selectedGaugeRuntime;
        private RuntimeReference _runtimeOne;
        private RuntimeReference _runtimeTwo;
        private AxisRangeModes _yAxisRangeMode;
        private AxisRangeModes _xAxisRangeMode;
        private double _xAxisMin;
        private double _xAxisMax;
        private double _timeRange;
        /// <summary>
        /// NaN marks a limit as unset: GetDisplayLimitString shows it as empty text, and ButtonOK
        /// turns it into Double.MinValue or Double.MaxValue.
        /// </summary>
        private double _warningMin = Double.NaN;
        private double _warningMax = Double.NaN;
        private double _displayMax = Double.NaN;
        private double _displayMin = Double.NaN;

        public String Title => CyreZa.Core.Languages.StringsGeneral.GaugeProperties + ": " + GaugeTitle;

        public String GaugeTitle
        {
            get => _gaugeTitle;
            set
            {
                SetProperty(ref _gaugeTitle, value);
                // Title is computed from GaugeTitle, so it needs its own notification.
                RaisePropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// True for List, Strip and Target gauges; false for every other type and before Init.
        /// </summary>
        public bool HasTitle
        {
            get
            {
                if (_gauge != null && _gauge.GaugeType == GaugeTypes.List)
                    return true;

                else if (_gauge != null && _gauge.GaugeType == GaugeTypes.Strip)
                    return true;

                else if (_gauge != null && _gauge.GaugeType == GaugeTypes.Target)
                    return true;

                else
                    return false;
            }
        }

        /// <summary>
        /// List and Strip gauges edit runtimes as an ordered list through GaugeRuntimes and the
        /// add, delete and move commands. Every other type uses the RuntimeOne and RuntimeTwo slots
        /// instead.
        /// </summary>
        public bool HasRuntimeList
        {
            get
            {
                if (_gauge != null && _gauge.GaugeType == GaugeTypes.List)
                    return true;

                if (_gauge != null && _gauge.GaugeType == GaugeTypes.Strip)
                    return true;

                return false;
            }
        }

        public ObservableCollection<RuntimeReference> GaugeRuntimes
        {
            get => _gaugeRuntimes;
            set => SetProperty(ref _gaugeRuntimes, value);
        }

        public RuntimeReference SelectedGaugeRuntime
        {
            get => _selectedGaugeRuntime;
            set => SetProperty(ref _selectedGaugeRuntime, value);
        }

        public bool HasManagedRuntimes => HasRuntimeOne || HasRuntimeTwo;

        /// <summary>
        /// The slot editor is shown exactly when the list editor is not, so before Init, with no
        /// gauge, this is true.
        /// </summary>
        public bool HasRuntimeOne => !HasRuntimeList;

        public String RuntimeOneText
        {
            get
            {
                // Target and Dial gauges get type-specific labels; all other types fall back to
                // the generic text.
                if (_gauge != null && _gauge.GaugeType == GaugeTypes.Target)
                    return CyreZa.Core.Languages.StringsGeneral.TargetGaugeRuntimeOne;

                if (_gauge != null && _gauge.GaugeType == GaugeTypes.Dial)
                    return CyreZa.Core.Languages.StringsGeneral.DialGaugeRuntimeOne;

                return CyreZa.Core.Languages.StringsGeneral.RuntimeOne;
            }
        }

        public RuntimeReference RuntimeOne
        {
            get => _runtimeOne;
            set => SetProperty(ref _runtimeOne, value);
        }

        public bool HasRuntimeTwo
        {
            get
            {
                // Only Target and Dial gauges use a second slot; ButtonOK ignores RuntimeTwo for
                // other types.
                if (_gauge != null && (_gauge.GaugeType == GaugeTypes.Target || _gauge.GaugeType == GaugeTypes.Dial))
                    return true;

                return false;
            }
        }

        public String RuntimeTwoText
        {
            get
            {
                if (_gauge != null && _gauge.GaugeType == GaugeTypes.Target)
                    return CyreZa.Core.Languages.StringsGeneral.TargetGaugeRuntimeTwo;

                if (_gauge != null && _gauge.GaugeType == GaugeTypes.Dial)
                    return CyreZa.Core.Languages.StringsGeneral.DialGaugeRuntimeTwo;

                return CyreZa.Core.Languages.StringsGeneral.RuntimeTwo;
            }
        }

        public RuntimeReference RuntimeTwo
        {
            get => _runtimeTwo;
            set => SetProperty(ref _runtimeTwo, value);
        }

        public bool HasRangeModes => HasYRangeModes || HasXRangeModes;

        public bool HasYRangeModes
        {
            get
            {
                if (_gauge != null && _gauge.GaugeType == GaugeTypes.Strip)
                    return true;

                return false;
            }
        }

        public String YRangeModeText => CyreZa.Core.Languages.StringsGeneral.YAxisRangeMode;

        public AxisRangeModes YAxisRangeMode
        {
            get => _yAxisRangeMode;
            set
            {
                SetProperty(ref _yAxisRangeMode, value);
                RaisePropertyChanged(nameof(CustomYRangeEnabled));
            }
        }

        public bool CustomYRangeEnabled
        {
            get
            {
                // Any mode other than the enum's default value enables the custom range inputs.
                if (YAxisRangeMode == default(AxisRangeModes))
                    return false;

                return true;
            }
        }

        public bool HasXRangeModes
        {
            get
            {
                return false;
            }
        }

        public String XRangeModeText => CyreZa.Core.Languages.StringsGeneral.YAxisRangeMode;

        public AxisRangeModes XAxisRangeMode
        {
            get => _xAxisRangeMode;
            set
            {
                SetProperty(ref _xAxisRangeMode, value);
                RaisePropertyChanged(nameof(CustomXRangeEnabled));
            }
        }

        public bool CustomXRangeEnabled
        {
            get
            {
                if (XAxisRangeMode == default(AxisRangeModes))
                    return false;

                return true;
            }
        }

        public double XAxisMin
        {
            get => _xAxisMin;
            set => SetProperty(ref _xAxisMin, value);
        }

        public double XAxisMax
        {
            get => _xAxisMax;
            set => SetProperty(ref _xAxisMax, value);
        }

        public String TimeRangeText => CyreZa.Core.Languages.StringsGeneral.TimeRange;

        public bool HasTimeRange
        {
            get
            {
                if (_gauge != null && _gauge.GaugeType == GaugeTypes.Strip)
                    return true;
                return false;
            }
        }

        public double TimeRange
        {
            get => _timeRange;
            set => SetProperty(ref _timeRange, value);
        }

        public bool HasDisplayLimits
        {
            get
            {
                // Strip and List gauges have no display limits; every other type does, and so does
                // the case with no gauge.
                if (_gauge != null && _gauge.GaugeType == GaugeTypes.Strip)
                    return false;

                if (_gauge != null && _gauge.GaugeType == GaugeTypes.List)
                    return false;

                return true;
            }
        }

        public String DisplayMin
        {
            // Each limit property converts between the stored double and text on every get and
            // set, through GetDisplayLimitString and GetDisplayLimitValue.
            get => GetDisplayLimitString(_displayMin);
            set => SetProperty(ref _displayMin, GetDisplayLimitValue(value));
        }

        public String DisplayMax
        {
            get => GetDisplayLimitString(_displayMax);
            set => SetProperty(ref _displayMax, GetDisplayLimitValue(value));
        }

        public String WarningMin
        {
            get => GetDisplayLimitString(_warningMin);
            set => SetProperty(ref _warningMin, GetDisplayLimitValue(value));
        }

        public String WarningMax
        {
            get => GetDisplayLimitString(_warningMax);
            set => SetProperty(ref _warningMax, GetDisplayLimitValue(value));
        }

        public DelegateCommand<String> CommandChangeRuntime { get; }
        public DelegateCommand CommandAddRuntime { get; }
        public DelegateCommand CommandDeleteRuntime { get; }
        public DelegateCommand CommandDeleteAllRuntimes { get; }
        public DelegateCommand CommandMoveRuntimeUp { get; }
        public DelegateCommand CommandMoveRuntimeDown { get; }

        /// <summary>
        /// The constructor only wires the commands; Init supplies the gauge.
        /// </summary>
        public GaugePropertiesViewModel()
        {
            _appController = ApplicationController.GetInstance();

            CommandChangeRuntime = new DelegateCommand<String>(ChangeRuntime);
            CommandAddRuntime = new DelegateCommand(AddRuntime);
            CommandDeleteRuntime = new DelegateCommand(DeleteRuntime);
            CommandDeleteAllRuntimes = new DelegateCommand(DeleteAllRuntimes);
            CommandMoveRuntimeUp = new DelegateCommand(MoveRuntimeUp);
            CommandMoveRuntimeDown = new DelegateCommand(MoveRuntimeDown);
        }

        /// <summary>
        /// Requires a non-null gauge with a non-null Runtimes sequence. The slots take the first
        /// two runtimes in order: a gauge with runtimes [A, B, C] gives RuntimeOne = A and
        /// RuntimeTwo = B, while the list editor shows all three. A slot is left as it was when
        /// there are fewer runtimes.
        /// </summary>
        public void Init(IGauge gauge)
        {
            _gauge = gauge;
            GaugeTitle = _gauge.Title;

            // Copying keeps edits away from the gauge's own collection until ButtonOK.
            _runtimes = new List<RuntimeReference>(_gauge.Runtimes);
            GaugeRuntimes = new ObservableCollection<RuntimeReference>(_runtimes);
            SelectedGaugeRuntime = null;

            if (_runtimes != null && _runtimes.Count > 0)
                RuntimeOne = _runtimes[0];

            if (_runtimes != null && _runtimes.Count > 1)
                RuntimeTwo = _runtimes[1];

            // These backing fields are written directly, so the four limit notifications below are
            // raised by hand to refresh the string properties.
            _yAxisRangeMode = _gauge.RangeMode;
            _displayMin = _gauge.DisplayMin;
            _displayMax = _gauge.DisplayMax;
            _warningMin = _gauge.WarningMin;
            _warningMax = _gauge.WarningMax;
            RaisePropertyChanged(nameof(DisplayMin));
            RaisePropertyChanged(nameof(DisplayMax));
            RaisePropertyChanged(nameof(WarningMin));
            RaisePropertyChanged(nameof(WarningMax));

            // The gauge's time range is passed through LimitToRange with bounds 2 and 240 before
            // it is shown.
            TimeRange = _gauge.TimeRange.LimitToRange(2, 240);
        }

        /// <summary>
        /// Returns empty text for NaN and for Double.MinValue or Double.MaxValue, which are the
        /// values ButtonOK stores for an open limit. An unset limit therefore still reads as empty
        /// after a save and reload. Any other value uses default formatting for the current
        /// culture.
        /// </summary>
        String GetDisplayLimitString(double value)
        {
            if (value == Double.MinValue || value == Double.MaxValue || Double.IsNaN(value))
                return "";

            return value.ToString();
        }

        /// <summary>
        /// Null or empty text gives NaN, meaning unset; otherwise Double.TryParse decides. For
        /// example, "12.5" gives 12.5 in a culture with a period as its decimal separator. Text
        /// that fails to parse gives 0, because TryParse writes 0 to its out argument on failure
        /// and so replaces the initial NaN.
        /// </summary>
        double GetDisplayLimitValue(String value)
        {
            double result = Double.NaN;

            if (String.IsNullOrEmpty(value))
                return result;

            Double.TryParse(value, out result);

            return result;
        }

        /// <summary>
        /// Called when you want to change a specific runtime.
        /// </summary>
        void ChangeRuntime(string i)
        {
            // The command parameter picks the slot: 0 for RuntimeOne and 1 for RuntimeTwo, and any
            // other number returns early. Text that does not parse leaves index at 0, since
            // TryParse writes 0 on failure.
            int index = -1;
            Int32.TryParse(i, out index);
            
			if (index < 0)
                return;

            if (index > 1)
                return;

            // The picker receives the current device's runtime list, or null if there is no
            // device, firmware or runtime table, with -1 as its third argument; its result is cast
            // to int.
            int selected = (int)Factory.Dialogs.SelectValue(CyreZa.Core.Languages.StringsGeneral.SelectRuntime, Factory.AppController.CurrentDevice?.Firmware?.Runtimes?.GetRuntimeList(), -1);

            // A negative result changes nothing, 0 clears the slot by storing null, and a positive
            // number becomes a new RuntimeReference with that number.
            if (selected >= 0)
            {
                RuntimeReference runtime;

                if (selected > 0)
                    runtime = new RuntimeReference(selected);
                else
                    runtime = null;

                // FindRuntime runs only on a real reference; the null-conditional call skips the
                // cleared case.
                runtime?.FindRuntime();

                if (index == 0)
                {
                    RuntimeOne = runtime;
                }
                else if (index == 1)
                {
                    RuntimeTwo = runtime;
                }
            }
        }

        void AddRuntime()
        {
            // Unlike ChangeRuntime, only a positive selection adds anything; 0 and negative
            // results do nothing.
            int selected = (int)Factory.Dialogs.SelectValue(CyreZa.Core.Languages.StringsGeneral.SelectRuntime, Factory.AppController.CurrentDevice?.Firmware?.Runtimes?.GetRuntimeList(), -1);

            if (selected > 0)
            {

                _runtimes.Add(new RuntimeReference(selected));
                // Reassigning the property hands the view a new collection through the setter,
                // which raises its change notification.
                GaugeRuntimes = new ObservableCollection<RuntimeReference>(_runtimes);
            }
        }

        void DeleteRuntime()
        {
            if (SelectedGaugeRuntime == null)
                return; // noting to do

            var runtime = SelectedGaugeRuntime;

            // Remove drops only the first entry equal to the selection, so other copies of the
            // same runtime stay in the list.
            if (_runtimes.Contains(runtime))
            {
                _runtimes.Remove(runtime);
                GaugeRuntimes = new ObservableCollection<RuntimeReference>(_runtimes);
            }
        }

        void DeleteAllRuntimes()
        {
            _runtimes.Clear();
            GaugeRuntimes = new ObservableCollection<RuntimeReference>(_runtimes);
        }

        void MoveRuntimeUp()
        {
            MoveRuntime(-1);
        }

        void MoveRuntimeDown()
        {
            MoveRuntime(1);
        }

        /// <summary>
        /// change is -1 for up and +1 for down. Example: with [A, B, C] and B selected, moving up
        /// gives index 1 and target 0, so the list becomes [B, A, C]. Moving A up from index 0
        /// gives target -1, and the method returns without a change.
        /// </summary>
        void MoveRuntime(int change)
        {
            if (SelectedGaugeRuntime == null)
                return; // noting to do

            if (GaugeRuntimes == null)
                return;

            if (GaugeRuntimes.Count < 2)
                return;

            // IndexOf returns -1 if the selection is not in the list; then there is nothing to
            // move.
            int index = GaugeRuntimes.IndexOf(SelectedGaugeRuntime);

            if (index < 0)
                return;

            int targetIndex = index + change;

            if (targetIndex < 0 || targetIndex >= GaugeRuntimes.Count)
                return;

            // The move happens in place on the bound collection, and _runtimes is then rebuilt
            // from it so that ButtonOK saves the new order. The explicit GaugeRuntimes
            // notification follows because the property itself was not reassigned.
            GaugeRuntimes.Move(index, targetIndex);
            _runtimes = new List<RuntimeReference>(GaugeRuntimes);

            RaisePropertyChanged(nameof(GaugeRuntimes));
        }

        /// <summary>
        /// Button to OK changes
        /// </summary>
        public bool ButtonOK()
        {
            // Returns false without touching any gauge when Init never ran.
            if (_gauge == null)
                return false;

            // The title is written before the runtime check below, so it stays on the gauge even
            // when ButtonOK returns false.
            _gauge.Title = GaugeTitle;

            // For slot-based gauges the list is rebuilt from the slots: RuntimeOne first, then
            // RuntimeTwo only for Target and Dial gauges. For List and Strip gauges, _runtimes
            // already holds the edited list.
            if (HasRuntimeOne)
            {
                if (_runtimes == null)
                    _runtimes = new List<RuntimeReference>();

                _runtimes.Clear();

                if (RuntimeOne != null)
                    _runtimes.Add(RuntimeOne);

                if (HasRuntimeTwo && RuntimeTwo != null)
                    _runtimes.Add(RuntimeTwo);
            }
            // With no runtime at all, the gauge keeps its previous runtimes, range mode, limits
            // and time range, and the caller gets false.
            if (_runtimes.Count < 1)
                return false; // nothing to do!

            _gauge.CopyRuntimesFromList(_runtimes);

            _gauge.RangeMode = _yAxisRangeMode;

            // Unset limits become open ends: a NaN minimum is saved as Double.MinValue and a NaN
            // maximum as Double.MaxValue, and GetDisplayLimitString later shows both as empty
            // text.
            if (!Double.IsNaN(_displayMin))
                _gauge.DisplayMin = _displayMin;
            else
                _gauge.DisplayMin = Double.MinValue;

            if (!Double.IsNaN(_displayMax))
                _gauge.DisplayMax = _displayMax;
            else
                _gauge.DisplayMax = Double.MaxValue;

            if (!Double.IsNaN(_warningMin))
                _gauge.WarningMin = _warningMin;
            else
                _gauge.WarningMin = Double.MinValue;

            if (!Double.IsNaN(_warningMax))
                _gauge.WarningMax = _warningMax;
            else
                _gauge.WarningMax = Double.MaxValue;

            _gauge.TimeRange = _timeRange;

            return true;
        }

        /// <summary>
        /// Cancel button pressed.
        /// </summary>
        public void ButtonCancel()
        {
            // nothing to reset.
        }
    }
}
