/*
 * Output thresholds tied to LogLevel numbers. Critical equals Warning, and Nothing is 7, above
 * every LogLevel value.
 */
namespace Valvario.Common;

public enum LogOutputLevel
{
    Debug = (int)LogLevel.Debug,
    Verbose = (int)LogLevel.Verbose,
    Informative = (int)LogLevel.Informative,
    Critical = (int)LogLevel.Warning,
    Nothing = (int)LogLevel.Success + 1
}
