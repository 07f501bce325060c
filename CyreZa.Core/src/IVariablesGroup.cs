#region Usings
using Valvario.Common;
using System.Collections.Generic;
using System.Xml;
#endregion

namespace CyreZa.Core
{
    /// <summary>
    /// The IVariablesGroup Interface is used by the firmware to check if a parameter is visible, get a list of visible variable references, and write itself to an XML file.
    /// </summary>
    public interface IVariablesGroup : IListable, IDisposable
    {
        public IFirmware ParentFirmware { get; }
        public string Name { get; }
        public string VisibilityString { get; set; }
        public bool IsVisible { get; }
        public IReadOnlyCollection<IVariableReference> VariablesForDisplay { get; }
        /// <summary>
        /// The writer is passed by ref so elements go into the caller's open document.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter);
    }
}
