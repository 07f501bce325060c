/*
 * Binds one of the four logic sets, A to D, of a general-purpose logic config to the UI. Each
 * setter snapshots the config with GetCopy and writes the one field. Only if the result differs
 * from the snapshot does it record an undo step, push the config to the device and raise the
 * affected properties; an unchanged write does none of this. Any ValueChanged on the config
 * triggers a full refresh, and labels and activity are derived from LogicMode and its enum name.
 */
using Valvario.Common;
using CyreZa.Core.Languages;
using Prism.Commands;
using Prism.Mvvm;
using System;

namespace CyreZa.Core
{
    public class GpLogicSetModel : BindableBase
    {
        /// <summary>
        /// All reads and writes go through LogicSet(_index), so only this set's fields change here,
        /// while undo snapshots use GetCopy of the config.
        /// </summary>
        private readonly VariableGpLogicConfig _config;
        private readonly GpLogicSetIndex _index;

        /// <summary>
        /// Compares LogicMode by enum value: a set counts as active when the mode is at or above
        /// the first mode that uses that set, so the check depends on GpLogicMode declaring its
        /// modes in that order.
        /// </summary>
        public bool IsActive
        {
            get
            {
                switch (_index)
                {
                    case GpLogicSetIndex.A: return _config.LogicMode >= GpLogicMode.Aonly;
                    case GpLogicSetIndex.B: return _config.LogicMode >= GpLogicMode.AandB;
                    case GpLogicSetIndex.C: return _config.LogicMode >= GpLogicMode.AandBandC;
                    case GpLogicSetIndex.D: return _config.LogicMode >= GpLogicMode.AandBandCandD;
                    default: return false;
                }
            }
        }

        public int Indent
        {
            get
            {
                bool indent = IsIndented(_config.LogicMode, _index);
                int indentCount = 0;
                return indent ? indentCount : 0;
            }
        }

        public string SetIndexLabel => _index.ToString();

        public int InputChannelId
        {
            get => _config.LogicSet(_index).ChannelId;
            set
            {
                // The copy is taken before the write so IsEqual can tell whether the value really
                // changed; the cast to ushort keeps only the low 16 bits, so 65537 becomes 1.
                var undo = _config.GetCopy();
                _config.LogicSet(_index).ChannelId = (ushort)value;

                if (!_config.IsEqual(ref undo))
                {
                    _config.AddUndo(ref undo, true);
                    _config.UpdateDevice();
                    RaisePropertyChanged(nameof(InputChannelId));
                    RaisePropertyChanged(nameof(InputChannelLabel));
                }
            }
        }

        /// <summary>
        /// Falls back to StringsGeneral.None when the current firmware isn't an IValvarioFirmware
        /// or has no runtime for the id.
        /// </summary>
        public string InputChannelLabel => ((Factory.AppController.CurrentDevice.Firmware as IValvarioFirmware)
            ?.Runtimes.GetRuntime(InputChannelId))?.Label ?? StringsGeneral.None;

        public GpLogicOperator Operator
        {
            get => _config.LogicSet(_index).Operator;
            set
            {
                var undo = _config.GetCopy();
                _config.LogicSet(_index).Operator = value;

                if (!_config.IsEqual(ref undo))
                {
                    _config.AddUndo(ref undo, true);
                    _config.UpdateDevice();
                    RaisePropertyChanged(nameof(Operator));
                }
            }
        }

        public bool IsChannelValue
        {
            // The getter tests the CompareChannel flag, while the setter writes bit 0 of Options
            // with BitWrite and leaves the other option bits as they were.
            get => (_config.LogicSet(_index).Options & GpLogicOperatorOptions.CompareChannel) > 0;
            set
            {
                var undo = _config.GetCopy();
                var options = _config.LogicSet(_index).Options;
                _config.LogicSet(_index).Options = (GpLogicOperatorOptions)(byte)ByteConverter.BitWrite((byte)options, 0, (byte)(value ? 1 : 0));

                if (!_config.IsEqual(ref undo))
                {
                    _config.AddUndo(ref undo, true);
                    _config.UpdateDevice();
                    RaisePropertyChanged(nameof(IsChannelValue));
                    RaisePropertyChanged(nameof(IsStaticValue));
                    RaisePropertyChanged(nameof(ComparisonMode));
                }
            }
        }

        /// <summary>
        /// The inverse of IsChannelValue: setting true clears bit 0 and setting false sets it, and
        /// both setters raise each other's property and ComparisonMode.
        /// </summary>
        public bool IsStaticValue
        {
            get => (_config.LogicSet(_index).Options & GpLogicOperatorOptions.CompareChannel) == 0;
            set
            {
                var undo = _config.GetCopy();
                var options = _config.LogicSet(_index).Options;
                _config.LogicSet(_index).Options = (GpLogicOperatorOptions)(byte)ByteConverter.BitWrite((byte)options, 0, (byte)(!value ? 1 : 0));

                if (!_config.IsEqual(ref undo))
                {
                    _config.AddUndo(ref undo, true);
                    _config.UpdateDevice();
                    RaisePropertyChanged(nameof(IsStaticValue));
                    RaisePropertyChanged(nameof(IsChannelValue));
                    RaisePropertyChanged(nameof(ComparisonMode));
                }
            }
        }

        /// <summary>
        /// A two-way view of the same flag as IsChannelValue; it also raises StaticValue and
        /// CompareChannelLabel, since CompareValue is read as a runtime id in channel mode.
        /// </summary>
        public GpLogicComparisonMode ComparisonMode
        {
            get => IsChannelValue ? GpLogicComparisonMode.Channel : GpLogicComparisonMode.Value;
            set
            {
                var undo = _config.GetCopy();
                // The compare-channel bit is written directly, so undo and the device update are
                // recorded once below. The check compares against the snapshot taken before the
                // write, so the state is equal only when nothing changed.
                var options = _config.LogicSet(_index).Options;
                _config.LogicSet(_index).Options = (GpLogicOperatorOptions)(byte)ByteConverter.BitWrite((byte)options, 0, (byte)(value == GpLogicComparisonMode.Channel ? 1 : 0));

                if (!_config.IsEqual(ref undo))
                {
                    _config.AddUndo(ref undo, true);
                    _config.UpdateDevice();
                    RaisePropertyChanged(nameof(ComparisonMode));
                    RaisePropertyChanged(nameof(IsChannelValue));
                    RaisePropertyChanged(nameof(IsStaticValue));
                    RaisePropertyChanged(nameof(StaticValue));
                    RaisePropertyChanged(nameof(CompareChannelLabel));
                }
            }
        }

        /// <summary>
        /// Holds either the static comparison number or, in channel mode, the compare channel id
        /// stored as a float; raising CompareChannelLabel on change keeps the shown channel name
        /// current.
        /// </summary>
        public float StaticValue
        {
            get => _config.LogicSet(_index).CompareValue;
            set
            {
                var undo = _config.GetCopy();
                _config.LogicSet(_index).CompareValue = value;

                if (!_config.IsEqual(ref undo))
                {
                    _config.AddUndo(ref undo, true);
                    _config.UpdateDevice();
                    RaisePropertyChanged(nameof(StaticValue));
                    RaisePropertyChanged(nameof(CompareChannelLabel));
                }
            }
        }

        /// <summary>
        /// The cast to int truncates toward zero, so a stored 12.7 looks up runtime 12.
        /// </summary>
        public string CompareChannelLabel => ((Factory.AppController.CurrentDevice.Firmware as IValvarioFirmware)
            ?.Runtimes.GetRuntime((int)StaticValue))?.Label ?? StringsGeneral.None;

        public string NextLogicLabel => GetNextLogicLabel(_config.LogicMode, _index);

        public DelegateCommand CommandSetInputChannel { get; }
        public DelegateCommand CommandSetCompareChannel { get; }

        public GpLogicSetModel(VariableGpLogicConfig config, GpLogicSetIndex index)
        {
            _config = config;
            _index = index;

            CommandSetInputChannel = new DelegateCommand(SetInputChannel);
            CommandSetCompareChannel = new DelegateCommand(SetCompareChannel);

            // The subscription happens only with a non-null config, and Dispose removes it under
            // the same check.
            if (_config != null) _config.ValueChanged += OnConfigStructChanged;
        }

        /// <summary>
        /// Any config change, including those made by this model's own setters, raises the
        /// empty-name notification so every binding rereads.
        /// </summary>
        private void OnConfigStructChanged(object sender, ValueChangedEventArgs e) => RefreshView();

        /// <summary>
        /// Forces the ViewModel to tell the View it needs to update all UI elements.
        /// </summary>
        public void RefreshView() => RaisePropertyChanged(string.Empty);

        private void SetInputChannel()
        {
            // The dialog's result is cast to int and written through InputChannelId, so undo and
            // the device update run only if it differs.
            InputChannelId = (int)Factory.Dialogs.SelectValue(StringsGeneral.SelectRuntime, 1, InputChannelId);
        }

        private void SetCompareChannel()
        {
            // Ignored in static-value mode, so a typed static number is not replaced by a channel
            // pick.
            if (!IsChannelValue) return;
            StaticValue = Factory.Dialogs.SelectValue(StringsGeneral.SelectRuntime, 1, (int)StaticValue);
        }

        /// <summary>
        /// Looks for underscores next to set letters in the mode's enum name with spaces removed.
        /// Set B is indented when an underscore sits on either side of "B", or when the name has
        /// both "_A" and "C_"; C follows the same pattern with "_B" and "D_". Any other index
        /// returns false.
        /// </summary>
        private static bool IsIndented(GpLogicMode mode, GpLogicSetIndex index)
        {
            string str = mode.ToString().RemoveSpaces();

            switch (index)
            {
                case GpLogicSetIndex.A:
                    {
                        if (str.Contains("_A")) return true;
                        break;
                    }
                case GpLogicSetIndex.B:
                    {
                        if (str.Contains("_B") || str.Contains("B_")) return true;
                        if (str.Contains("_A") && str.Contains("C_")) return true;
                        break;
                    }
                case GpLogicSetIndex.C:
                    {
                        if (str.Contains("_C") || str.Contains("C_")) return true;
                        if (str.Contains("_B") && str.Contains("D_")) return true;
                        break;
                    }
                case GpLogicSetIndex.D:
                    {
                        if (str.Contains("_D") || str.Contains("D_")) return true;
                        break;
                    }
            }

            return false;
        }

        private static string GetNextLogicLabel(GpLogicMode mode, GpLogicSetIndex index)
        {
            // After stripping, the set letter followed by "and" or "or" picks the label, and "And"
            // wins if both appear. For AandBandC, A finds "Aand" and B finds "Band", both giving
            // "And", while C finds neither and gets an empty string; Aonly also gives A an empty
            // label. The checks are case-sensitive.
            string str = mode.ToString().RemoveSpecialCharacters().Replace("_", "");
            string andLabel = "And";
            string orLabel = "Or";

            switch (index)
            {
                case GpLogicSetIndex.A:
                    {
                        if (str.Contains("Aand")) return andLabel;
                        if (str.Contains("Aor")) return orLabel;
                        break;
                    }
                case GpLogicSetIndex.B:
                    {
                        if (str.Contains("Band")) return andLabel;
                        if (str.Contains("Bor")) return orLabel;
                        break;
                    }
                case GpLogicSetIndex.C:
                    {
                        if (str.Contains("Cand")) return andLabel;
                        if (str.Contains("Cor")) return orLabel;
                        break;
                    }
                case GpLogicSetIndex.D:
                    {
                        if (str.Contains("Dand")) return andLabel;
                        if (str.Contains("Dor")) return orLabel;
                        break;
                    }
            }

            return "";
        }

        /// <summary>
        /// Owners must call this when discarding the model; otherwise the config's ValueChanged
        /// handler keeps it reachable and refreshing.
        /// </summary>
        public void Dispose()
        {
            if (_config != null) _config.ValueChanged -= OnConfigStructChanged;
        }
    }
}
