/*
 * Exposes one general-purpose logic block's configuration struct as undoable properties: mode,
 * output channel, on and off delays, and two bits of a config byte. Each setter takes a GetCopy
 * snapshot first, and only when the field really changes, reported by SetProperty or by IsEqual
 * for the bit flags, does it add an undo entry and call UpdateDevice.
 */
using System.Xml;
using Valvario.Common;

namespace CyreZa.Core
{
    public class VariableGpLogicConfig: VariableStruct<GpLogicConfigData>
    {
        public GpLogicMode LogicMode
        {
            get { return _struct.LogicMode; }
            set
            {
                var copy = GetCopy();
                if(SetProperty(ref _struct.LogicMode, value))
                {
                    AddUndo(ref copy, true);
                    UpdateDevice();
                }
            }
        }

        public int OutputChanneldId
        {
            get { return _struct.OutputChannelId; }
            set
            {
                var copy = GetCopy();
                if(SetProperty(ref _struct.OutputChannelId, (ushort)value))
                {
                    AddUndo(ref copy, true);
                    UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Limited to 0..65000 before the ushort cast; OffDelay uses the same range.
        /// </summary>
        public int OnDelay
        {
            get { return _struct.OnDelay; }
            set
            {
                var copy = GetCopy();
                if (SetProperty(ref _struct.OnDelay, (ushort)value.LimitToRange(0, 65000)))
                {
                    AddUndo(ref copy, true);
                    UpdateDevice();
                }
            }
        }

        public int OffDelay
        {
            get { return _struct.OffDelay; }
            set
            {
                var copy = GetCopy();
                if(SetProperty(ref _struct.OffDelay, (ushort)value.LimitToRange(0, 65000)))
                {
                    AddUndo(ref copy, true);
                    UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Bit position 0 of the config byte; OutputActiveHigh below uses bit position 1.
        /// </summary>
        public bool Invert
        {
            get { return (_struct.Config & GpLogicConfigFlags.gplInvert) > 0; }
            set
            {
                var copy = GetCopy();
                _struct.Config = (GpLogicConfigFlags)ByteConverter.BitWrite((byte)_struct.Config, (byte)0, value ? (byte)1 : (byte)0);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                }
            }
        }

        public bool OutputActiveHigh
        {
            get { return (_struct.Config & GpLogicConfigFlags.gplActiveHigh) > 0; }
            set
            {
                var copy = GetCopy();
                _struct.Config = (GpLogicConfigFlags)ByteConverter.BitWrite((byte)_struct.Config, (byte)1, value ? (byte)1 : (byte)0);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                }
            }
        }

        public VariableGpLogicConfig(IValvarioFirmware parent, XmlNode xmlNode) : base(parent, xmlNode, VariableTypes.GpLogicConfig)
        {

        }

        public VariableGpLogicConfig(IValvarioFirmware parent, int id, string label) : base(parent, id, label, VariableTypes.GpLogicConfig)
        {

        }

        /// <summary>
        /// Returns a reference into the struct's array at the enum index, so writes through it
        /// change the struct directly without an undo entry or a device update.
        /// </summary>
        public ref GpLogicSet LogicSet(GpLogicSetIndex index)
        {
            return ref _struct.LogicSets[(int)index];
        }
    }
}
