/*
 * Writes an object to XML. The writer is passed by ref, so an implementation may assign a
 * different writer back to the caller.
 */
using System.Xml;

namespace Valvario.Common;

public interface IXmlReadWritable
{
    void WriteSelfToXML(ref XmlWriter xmlWriter);
}
