/*
 * Chooses how ChangeValue combines a value with the current one, with Invalid at 0.
 */
namespace CyreZa.Core;

public enum VariableChangeModes
{
    Invalid = 0,
    Equals = 1,
    Divide = 2,
    Multiply = 3,
    Add = 4,
    Subtract = 5,
    Exponent = 6
}
