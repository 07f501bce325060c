using Valvario.Common;
using System;
using System.Numerics;
using System.Xml;

namespace CyreZa.Core
{
    /// <summary>
    /// The value half of <see cref="VariableType{T}"/>: raw value updates with undo/redo, and the
    /// saved (cal file) and stored (device) comparisons.
    /// </summary>
    public partial class VariableType<T>
    {
        /// <summary>
        /// True while the value differs from the one last written to a cal file.
        /// </summary>
        public override bool SaveRequired => _rawValue != _rawValueSaved;

        /// <summary>
        /// True while the value differs from the one the device last reported as stored.
        /// </summary>
        public override bool StoreRequired => _rawValue != _rawValueStored;

        /// <summary>
        /// Sets the raw value, limited to RawMin..RawMax and rounded for whole-number types. A real
        /// change is recorded for undo (or redo while undoing) and, unless updateDevice is false,
        /// sent to the device.
        /// </summary>
        public override void UpdateRawValue(double newRawValue, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None)
        {
            if (double.IsNaN(newRawValue))
            {
                return;
            }

            newRawValue = newRawValue.LimitToRange(RawMin, RawMax);

            if (!IsFloat)
            {
                newRawValue = Math.Round(newRawValue);
            }

            T newValue = T.CreateSaturating(newRawValue);

            if (newValue == _rawValue)
            {
                return;
            }

            var undoManager = (ParentFirmware as IVariablesHolder)?.UndoManager;

            if (undoRedo == UndoRedoType.Undo)
            {
                undoManager?.AddRedo(new UndoEntryStd<T>(this, _rawValue));
            }
            else
            {
                // A redo re-adds its undo entry without clearing the rest of the redo stack.
                undoManager?.AddUndo(new UndoEntryStd<T>(this, _rawValue), undoRedo == UndoRedoType.None);
            }

            RawValueInternal = newValue;

            RaisePropertyChanged(nameof(SaveRequired));
            RaisePropertyChanged(nameof(StoreRequired));
            RaisePropertyChanged(nameof(ValueColour));

            if (updateDevice)
            {
                UpdateDevice();
                RaiseGlobalVariableChangedEvent();
            }
        }

        /// <summary>
        /// Reads the "Value" attribute that WriteTypeSpecificCalSettings writes. Loading adds no undo
        /// step and sends nothing to the device; uploading a cal file does that afterwards.
        /// </summary>
        public override void LoadFromCalFile(XmlNode varNode, bool isModuleImport = false)
        {
            VariableTypes type = XMLParser.AttributeToEnum(varNode, "DataType", VariableTypes.None, true);

            if (DataType != type)
            {
                Factory.Logger.Log(Label + ": Datatype mismatch in cal file", LogLevel.Error);
                return;
            }

            double value = XMLParser.AttributeToDouble(varNode, "Value", RawValue).LimitToRange(RawMin, RawMax);
            RawValueInternal = T.CreateSaturating(value);

            base.LoadFromCalFile(varNode, isModuleImport);
        }
    }
}
