/*
 * Event data carrying an AllowClose flag that starts true and that handlers may clear.
 */
using System;

namespace CyreZa.Core;

public class AppClosingEventArgs() : EventArgs
{
    public bool AllowClose { get; set; } = true;
}
