/*
 * Distinguishes data frames from remote request frames.
 */
namespace Valvario.Common;

public enum CanMessageTypes
{
    DataFrame,
    RemoteRequest
}
