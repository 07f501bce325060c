/*
 * Marks variables that need special handling. Normal is 0 and the default, while the other members
 * name specific fields.
 */
namespace Valvario.Common;

public enum SpecialVariableTypes
{
    Normal,
    FirmwareVersionInfo,
    BootCodeVersionInfo,
    HardwareVersionInfo,
    ManufactureDateInfo,
    CanChannelMode,
    BuildKey,
    Password,
    CalFileName,
    CalFileNotes,
    MappedInputSource,
    DeviceName,
    ReceiveStream
}
