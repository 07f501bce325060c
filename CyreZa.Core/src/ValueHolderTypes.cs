/*
 * Names the kinds of source an IValueHolder value can come from, with 255 meaning none is set.
 */
namespace CyreZa.Core;

public enum ValueHolderTypes
{
    Constant = 0,
    Variable = 1,
    Runtime = 2,
    DynamicVariable = 3,
    DynamicRuntime = 4,
    LogicOperator = 5,
    NotSet = 255
}
