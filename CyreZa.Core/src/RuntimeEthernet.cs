using System.Xml;

namespace CyreZa.Core
{
    /// <summary>
    /// An Ethernet channel that adds nothing over the base runtime; both constructors defer
    /// entirely to it.
    /// </summary>
    public class RuntimeEthernet : Runtime
    {
        /// <summary>
        /// Constructor for the mecDLL version
        /// </summary>
        /// <param name="parent">The parent firmware it belongs to.</param>
        /// <param name="rtNode">The XML node.</param>
        public RuntimeEthernet(IFirmware parent, XmlNode rtNode) : base(parent, rtNode)
        {//no follow ups atm

        }

        /// <summary>
        /// Constructor for custom runtimes.
        /// </summary>
        /// <param name="id">The unique id number.</param>
        /// <param name="label">The long label.</param>
        /// <param name="abbreviation">The unique abbreviation label.</param>
        /// <param name="type">Tells the underlying data type size.</param>
        public RuntimeEthernet(IFirmware parent, int id, string label, string abbreviation, Valvario.Common.RuntimeTypes type)
            : base(parent, id, label, abbreviation, type) { }
    }
}
