/*
 * Numbers the kinds of object, from runtimes to units, as values 0 to 7.
 */
#region Usings
#endregion

namespace CyreZa.Core
{
    public enum ObjectTypes
    {
        Runtimes         = 0,
        Variables        = 1,
        StatusLists      = 2,
        StatusItems      = 3,
        NavTreeItems     = 4,
        VariablesGroups  = 5,
        VariableReferences = 6,
        Units              = 7
    };
}
