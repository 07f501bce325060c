using System;

namespace CyreZa.Core
{
    /// <summary>
    /// A structure to hold the X, Y, and Z table indices. Depending on the table type, the
    /// Z may be the only valid index, or the X and Y index. For an ND table the X Y and Z can
    /// refer to ND indicies. To represent that, the X index should be the base index, and the Y
    /// should be the index / number of ND columns results in the row. The modulus of the index with
    /// the number of ND columns gives the result for Z.
    /// X = Index
    /// Y = Index / NDColumns
    /// Z = Index % NDColumns
    /// </summary>
    public record struct TableIndex(int X, int Y, int Z) { }
}
