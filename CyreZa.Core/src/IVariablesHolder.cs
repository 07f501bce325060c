#region Usings
using System.Collections.Generic;
#endregion

namespace CyreZa.Core
{
    /// <summary>
    /// The IVariablesHolder Interface holds the complete list of variables in the firmware, the navigation tree, and the variable groups. 
    /// </summary>
    public interface IVariablesHolder
    {
        /// <summary>
        /// FlashPageSize and FlashPageCount bound the flash positions variables may use.
        /// </summary>
        public int FlashPageSize { get; }
        public int FlashPageCount { get; }
        public List<ITuningNavigationItem>? NavigationTree { get; set; }
        public List<IVariable>? Variables { get; set; }
        public List<IVariablesGroup> VariablesGroups { get;}
        /// <summary>
        /// Both finders return null when no variable matches.
        /// </summary>
        public IVariable? FindVariableByID(int id);
        public IVariable? FindVariableByName(string name);
        public IVariablesGroup? FindVariablesGroup(string name);
        /// <summary>
        /// Incremented on changes so views can tell when to refresh.
        /// </summary>
        public int UpdateCounter { get; set; }
        public List<CanFrame>? CANFrames { get; }
        public List<ICanParameter> CANParameters { get; }
        public List<VariableScriptConfig> ScriptConfigs { get; }
        public UndoManager UndoManager { get; }
        public bool CheckForWriteableOnlyRuntimeOptions(string rtName);
    }
}
