/*
 * Kinds of log sink. IAppLogger.LoggerType reports one of these, and
 * IAppLoggerFactory.SetLoggerLevel can target a kind.
 */
namespace Valvario.Common;

public enum AppLoggerTypes
{
    Debug,
    File,
    Server,
    FrontEnd
}
