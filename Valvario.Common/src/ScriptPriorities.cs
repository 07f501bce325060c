/*
 * Script priority levels: Normal is 0 and High is 1.
 */
namespace Valvario.Common;

public enum ScriptPriorities
{
    Normal = 0,
    High = 1
}
