/*
 * Plain record of one CAN error event: both error counters plus the error's type, direction and
 * position.
 */
namespace Valvario.CAN;

public class CanErrorMessage
{
	public int RxErrorCount { get; set; }
	public int TxErrorCount { get; set; }
	public CanErrorType ErrorType { get; set; }
	public CanErrorDirection ErrorDirection { get; set; }
	public CanErrorStreamPosition ErrorPosition { get; set; }
}
