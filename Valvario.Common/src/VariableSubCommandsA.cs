/*
 * Sub-command codes backed by byte, so each fits one byte; the read and write members come in
 * single and bulk forms.
 */
namespace Valvario.Common;

public enum VariableSubCommandsA : byte
{
    vscaReadCount = 0x63,
    vscaReadList = 0x6C,
    vscaReadSingle = 0x72,
    vscaReadBulk = 0x52,
    vscaWriteSingle = 0x77,
    vscaWriteBulk = 0x57,
    vscaStore = 0x73,
    vscaBulkWriteBegin = 0x62,
    vscaBulkWriteEnd = 0x65
}
