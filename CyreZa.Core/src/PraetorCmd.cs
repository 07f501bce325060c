using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
/// Command and sub-command codes of the Praetor PTC protocol. The PTC speaks the same framed
/// protocol as the other Valvario devices, so each code takes the value of its counterpart in
/// <see cref="CommsCommand"/>, <see cref="VariableSubCommandsA"/> or <see cref="RuntimeSubCommandsA"/>.
/// </summary>
public enum PraetorCmd : byte
{
    // Commands
    DEVICE_CMD_READ_CONFIG = CommsCommand.ccReadDeviceConfig,
    DEVICE_CMD_RUNTIME = CommsCommand.ccRuntimes,
    DEVICE_CMD_VAR = CommsCommand.ccVariables,

    // Sub-commands of DEVICE_CMD_VAR
    DEVICE_CMD_VAR_LIST = VariableSubCommandsA.vscaReadList,
    DEVICE_CMD_VAR_READ = VariableSubCommandsA.vscaReadSingle,
    DEVICE_CMD_VAR_WRITE = VariableSubCommandsA.vscaWriteSingle,
    DEVICE_CMD_SAVE = VariableSubCommandsA.vscaStore,

    // Sub-command of DEVICE_CMD_RUNTIME
    DEVICE_CMD_VAR_RUNTIME_LIST = RuntimeSubCommandsA.rscaNormalList,

    // Status in the reply to DEVICE_CMD_SAVE
    DEV_CONF_SAVE_COMPLETE = 0,
}
