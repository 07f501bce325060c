namespace CyreZa.Core
{
    /// <summary>
    /// All supported types
    /// </summary>
    public enum DeviceTypes : int
    {
        /// <summary>
        /// Zero means no device kind; other members keep explicit values, so stored or transmitted
        /// numbers stay stable.
        /// </summary>
        None = 0,
        User = 001,
        uPDM4 = 150,
        MVIC = 160,
        PraetorPTC = 197,

        CANNetwork = 255,
    }
}
