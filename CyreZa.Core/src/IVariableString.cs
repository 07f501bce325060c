#region Usings
using Valvario.Common;
#endregion

namespace CyreZa.Core
{
    /// <summary>
    /// The IVariableString Interface is similar to the "IVariable" and is used specifically to store and retrieve string information.
    /// These strings are often useful for naming a firmware, displaying a message or naming a script output.
    /// </summary>
    public interface IVariableString : IVariable
    {        
        /// <summary>
        /// Characters holds the stored text; SetString should not exceed MaxLength.
        /// </summary>
        public char[] Characters { get; }
        /// <summary>
        /// Maximum length is also the default value for a string when no default is provided.
        /// </summary>
        public int MaxLength { get; set; }
        /// <summary>
        /// Use Undo or Redo only when replaying history; updateDevice false changes just the local
        /// copy.
        /// </summary>
        public void SetString(string newString, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None);

    }
}
