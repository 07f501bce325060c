/*
 * Carries the result chosen in a three-button dialog; the parameterless constructor leaves it at
 * its default value.
 */
using Valvario.Common;

using System;

namespace CyreZa.Core
{
    public class DialogEventArgs : EventArgs
    {
        public DialogThreeButtons DialogResult { get; set; }

        public DialogEventArgs()
        {
        }


        public DialogEventArgs(DialogThreeButtons dialogResult)
        {
            DialogResult = dialogResult;
        }

    }
}
