using System;

namespace CyreZa.Core
{
    /// <summary>
    /// Runtime Variable Args.
    /// </summary>
    public class VariableEventArgs : EventArgs
    {
        /// <summary>
        /// Runtime Variable.
        /// </summary>
        public IVariable? Variable { get; set; }

        /// <summary>
        /// Message string.
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Variable Event Args Constructor.
        /// </summary>
        /// <param name="variable">Runtime Variable.</param>
        /// <param name="message">Message string.</param>
        public VariableEventArgs(IVariable? variable = null, string? message = null)
        {
            // Both values may stay null when the event has no variable or message.
            Variable = variable;
            Message = message;
        }
    }
}
