/*
 * Result of a three-button dialog: Cancel is 0, OK is 1 and the third button is 2.
 */
namespace Valvario.Common;

public enum DialogThreeButtons
{
    Cancel,
    OK,
    Button3
}
