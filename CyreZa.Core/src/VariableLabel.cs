using System.Xml;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// A text variable that names something shown elsewhere, such as a CAN stream or a logic
    /// block.
    /// </summary>
    public class VariableLabel : VariableString
    {
        public VariableLabel(IValvarioFirmware parent, int id, string label)
            : base(parent, id, label, VariableTypes.Label)
        {
        }

        public VariableLabel(IValvarioFirmware parent, XmlNode xmlNode)
            : base(parent, xmlNode, VariableTypes.Label)
        {
        }
    }
}
