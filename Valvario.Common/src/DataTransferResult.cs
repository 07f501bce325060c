/*
 * Outcome codes of a data transfer step. Ok comes first, with the value 0.
 */
namespace Valvario.Common;

public enum DataTransferResult
{
    Ok,
    NextDataRequired,
    Error,
    NotEnoughData,
    DataOutOfOrder
}
