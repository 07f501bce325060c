/*
 * A parameter carried in a CAN frame or stream combines variable, value-holder, list, XML and
 * disposal contracts. Its position in the data is given by StartBit, Length, ByteOrder and
 * DataFormat, and its scaling by Multiplier, Divisor, Factor and Offset.
 */
using Valvario.Common;
using System.Xml;


namespace CyreZa.Core;

/// <summary>
/// A parameter carried within a CAN frame or stream.
/// </summary>
public interface ICanParameter : IVariable, IXmlReadWritable, IListable, IValueHolder, IDisposable
{
    #region Attributes

    int ParentFrameId { get; set; }

    int ParentStreamId { get; set; }

    int ChannelId { get; set; }

    bool IsMultiplexer { get; set; }

    bool IsStaticValue { get; set; }

    bool IsChannel { get; }

    bool IsChecksum { get; }

    int StaticValue { get; set; }

    bool IsValueType { get; }

    CanParameterType ParameterType { get; set; }

    CanParameterValueType ParameterValueType { get; set; }

    int MultiplexedId { get; set; }

    bool IsSigned { get; set; }

    bool IsFloat { get; set; }

    CanDataFormats DataFormat { get; set; }

    ByteOrders ByteOrder { get; set; }

    int StartBit { get; set; }

    int Length { get; set; }

    int Multiplier { get; set; }

    int Divisor { get; set; }

    double Factor { get; set; }

    double Offset { get; set; }

    bool ZeroOnTimeout { get; set; }

    bool HoldOnTimeout { get; set; }

    bool ApplyRequired { get; }

    int Version { get; }

    bool IsAvailable { get; }

    bool ChannelIsWriteable { get; }

    string ChannelReadWriteStatus { get; }

    #endregion


    #region Methods

    void CacheState();

    void DiscardChanges();

    /// <summary>
    /// Every argument is optional; the defaults are copyFrom null, streamId 0, channelId -1 and
    /// multiplexor false.
    /// </summary>
    void Reset(ICanParameter copyFrom = null, int streamId = 0, int channelId = -1, bool multiplexor = false);

    /// <summary>
    /// The writer is passed by ref, so an implementation may replace the caller's XmlWriter
    /// instance.
    /// </summary>
    void ExportToXml(ref XmlWriter xmlWriter);

    /// <summary>
    /// The stream id is passed separately from the XML node.
    /// </summary>
    void ImportFromXml(XmlNode paramNode, int streamId);

    #endregion
}
