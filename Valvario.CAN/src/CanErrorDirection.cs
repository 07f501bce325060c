namespace Valvario.CAN
{
    /// <summary>
    /// Direction in which a bus error was seen.
    /// </summary>
    public enum CanErrorDirection: int
    {
        ErrorDuringTransmit = 0,  // Error during transmitting
        ErrorDuringReceive = 1,   // Error during receiving
    }
}
