namespace Valvario.CAN
{
    public enum CanErrorType: int
    {
        /// <summary>
        /// Zero means no error bit is set, only a counter change.
        /// </summary>
        CounterUpdate = 0,               // counter update
        /// <summary>
        /// The remaining values are single bits.
        /// </summary>
        BitError = 1 << 0,               // Bit Error
        FormError = 1 << 1,              // Form Error
        StuffError = 1 << 2,             // Stuff Error
        OtherError = 1 << 3              // Other Error
    }
}
