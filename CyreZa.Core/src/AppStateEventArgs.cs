/*
 * Event data for a move from PreviousState to NewState, both AllClosed by default, plus a Cancel
 * flag that handlers may set.
 */
using System;

namespace CyreZa.Core;

public class AppStateEventArgs(
    ApplicationStates previousState = ApplicationStates.AllClosed,
    ApplicationStates newState = ApplicationStates.AllClosed) : EventArgs
{
    public ApplicationStates PreviousState { get; set; } = previousState;
    public ApplicationStates NewState { get; set; } = newState;
    public bool Cancel { get; set; } = false;
}
