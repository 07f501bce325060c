#region Usings
using Valvario.Common;
using System;
#endregion

namespace CyreZa.Core
{
    /// <summary>
    /// The IVariableReference Interface is used by the firmware VariablesGroup list to tell UpDateToolApp which variables should be visualized.
    /// Beyond the IVariable reference, this interface also exposes a range of other features needed for visualization that are not available on the standard IVariable.
    /// </summary>
    public interface IVariableReference : IXmlReadWritable, IListable
    {
        /// <summary>
        /// A view of one variable, or of a bit field of it chosen by BitMask and BitOffset, for
        /// display in a group.
        /// </summary>
        public string NeutralLabel { get; }
        public IValvarioFirmware ParentFirmware { get; }
        public VariableReferenceTypes Type { get; }
        public UInt32 BitMask { get; }
        public int BitOffset { get; }
        public int VariableID { get; set; }
        public string VisibilityString { get; }
        public bool IsVisible { get; }
        public string IconString { get; }
        public string IconColour { get; }
        public bool IsReadOnly { get; }
        /// <summary>
        /// Null when VariableID finds no variable, so callers must check before use.
        /// </summary>
        public IVariable? Variable { get; }

        public double DisplayValue { get; }
        public string DisplayValueString { get; }
        public string ValueColour { get; }
        public void ChangeValue(VariableChangeModes changeMode, double changeValue);
        public void UpdateValue(double newValue);
        public void UpdateRawValue(double newRawValue);
        public int EnumListID { get; }
        public IEnumList? Enumerations { get; }
        public double RawValue { get; }
        public double RawMin { get; }
        public double RawMax { get; }
        /// <summary>
        /// Multiplier and Offset turn RawValue into DisplayValue; DisplayMin and DisplayMax are
        /// RawMin and RawMax converted the same way.
        /// </summary>
        public double Multiplier { get; }
        public double Offset { get; }
        public int Decimals { get; }
        public double DisplayMin { get; }
        public double DisplayMax { get; }

        public string Key { get; }
        public string HelpKey { get; }
        public string HelpImage { get; }
        public string HelpUrl { get; }


        /// <summary>
        /// Call after a change that may affect VisibilityString so bound views refresh IsVisible.
        /// </summary>
        public void NotifyVisibilityChanged();

        public bool ShowVariableId { get; }
        /// <summary>
        /// Each Is and Not pair holds opposite values, kept separate for direct binding.
        /// </summary>
        public bool IsExpression { get;  }
        public bool IsNotExpression { get; }
        public bool ExpressionEditEnabled { get; }
        public bool ExpressionEditDisabled { get; }
        public string ExpressionEditButtonIcon { get; }
        public string ExpressionString { get; }



    }
}
