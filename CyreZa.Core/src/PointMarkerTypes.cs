#region Usings
using Valvario.Common;
using System.ComponentModel;
#endregion

namespace CyreZa.Core;

[TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
public enum PointMarkerTypes
{
    /// <summary>
    /// Each Description is a FontAwesome glyph code point, shown with that font.
    /// </summary>
    [Description("\uf111")] Circle          = 0,  //FontAweseome Dot Circle
    [Description("\uf0c8")] Square          = 1,  //FontAweseome Square
    [Description("\uf0d8")] Triangle        = 2,  //FontAweseome Triangle
    [Description("\uf0d7")] InverseTriangle = 3,  //FontAweseome Inverted Triangle
    [Description("\uf067")] Cross           = 4,  //FontAweseome Cross
    [Description("\uf00d")] X               = 5   //FontAweseome X
}
