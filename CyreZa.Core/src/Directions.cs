namespace CyreZa.Core
{
    /// <summary>
    /// Directions
    /// </summary>
    public enum Directions
    {
        /// <summary>
        /// Left direction
        /// </summary>
        Left,

        /// <summary>
        /// Right direction
        /// </summary>
        Right,

        /// <summary>
        /// Up direction
        /// </summary>
        Up,

        /// <summary>
        /// Down direction
        /// </summary>
        Down
    }
}
