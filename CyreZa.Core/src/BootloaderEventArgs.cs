/*
 * Event data pairing a bootloader with progress, a message and an entry mode. Each constructor
 * fills only the fields it takes, and Status is read live from the bootloader.
 */
using System;
using CyreZa.Core;

namespace CyreZa.Core;

public class BootloaderEventArgs : EventArgs
{
    public BootloaderEventArgs()
    {
        Progress = 0;
    }

    public BootloaderEventArgs(IBootloader bootloader)
    {
        Bootloader = bootloader;
    }

    public BootloaderEventArgs(int progress)
    {
        Progress = progress;
    }

    public BootloaderEventArgs(IBootloader bootloader, double progress)
    {
        Bootloader = bootloader;
        Progress = progress;
    }

    public IBootloader Bootloader { get; set; }
    public double Progress { get; set; }
    public string Message { get; set; }
    public Bootloader.BootloaderEntryOptions BootloaderEntryMode { get; set; }
    /// <summary>
    /// Evaluated on each access, so it follows the bootloader's current status; with no bootloader
    /// set it reports Disabled.
    /// </summary>
    public Bootloader.BootloaderStatus Status => Bootloader?.Status ?? CyreZa.Core.Bootloader.BootloaderStatus.Disabled;
}
