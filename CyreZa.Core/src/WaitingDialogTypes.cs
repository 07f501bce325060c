/// <summary>
/// Defines the types of waiting dialogs
/// </summary>
namespace CyreZa.Core;
/// <summary>
/// The bracketed notes name the wait action that closes each dialog.
/// </summary>
public enum WaitingDialogTypes
{
    Anything = 0,           //Catch all for any type of dialog or error
    DeviceReconnection = 1, //Shows a dialog waiting for the device to reattach to the computer [Trigger = WaitActions = AnyConnectionTypeChange()]
    BootloaderEntry = 2,   //Shows a dialog waiting for the device to boot to the bootloader [Trigger = WaitActions = BootloaderEntered()]
    ApplyingCanStream = 3,   //Shows with a cancel button so that you can cancel out of applying can streams on a MVIC [Trigger = WaitActions = ReadyToLoad()]
    Store = 4,   //Shows with a store messages on devices that contacted us via network or can [Trigger = storecommand]
    LoadLogFile = 5,   //Shows when loading a log file and decompressing it
    UploadCalFile = 6   //Shows when uploading a cal file to a device

}
