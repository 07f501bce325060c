/*
 * Message severities numbered from Debug at 1 up to Success at 6.
 */
namespace Valvario.Common;

public enum LogLevel
{
    Debug = 1,
    Verbose,
    Informative,
    Warning,
    Error,
    Success
}
