/*
 * Checks that ByteConverter reads both byte orders, and that 64-bit values survive a write and
 * read, both alone in a buffer and as table cells passed from one Table4D to another built from
 * the same XML.
 */
using System.Xml;
using CyreZa.Core;
using Valvario.Common;

namespace CyreZa.Tests;

public class ByteConverterTests
{
    [Fact]
    public void ReadsBothByteOrders()
    {
        var data = new byte[] { 0x12, 0x34, 0x56, 0x78 };
        // By default the first byte is least significant, so 12 34 56 78 reads as 0x78563412.
        Assert.Equal(0x78563412u, ByteConverter.ToUInt32(data, 0));
        Assert.Equal(0x12345678u, ByteConverter.ToUInt32(data, 0, bigEndian: true));
        // From offset 1, big-endian takes 0x34 then 0x56, giving 0x3456.
        Assert.Equal((ushort)0x3456, ByteConverter.ToUInt16(data, 1, bigEndian: true));
    }

    [Fact]
    public void SixtyFourBitValuesAreWrittenAndReadWhole()
    {
        // Nine bytes place each 8-byte value at offset 1, so ignoring the offset would fail.
        var buffer = new byte[9];
        // 5e9 lies beyond every 32-bit range, so a value cut to 32 bits would not read back equal.
        foreach (var (type, value) in new[] { (DataTypes.Int64, -5e9), (DataTypes.UInt64, 5e9), (DataTypes.Double64, 1.25) })
        {
            ByteConverter.WriteValueToBuffer(type, buffer, 1, value);
            Assert.Equal(value, ByteConverter.GetValueFromBytes(type, buffer, 1));
        }

        // A table of 64-bit cells goes to the device and back at 8 bytes a cell.
        var doc = new XmlDocument();
        doc.LoadXml("<Variable ID=\"1000\" DataType=\"Table\" Abbreviation=\"Map\" MaxAxisCells=\"1\" MaxDataCells=\"2\" DataCellType=\"Double64\" />");
        var sent = (Table4D)Factory.CreateVariable(null, doc.DocumentElement!, VariableTypes.Table);
        sent.CellData[0].SetValue(1.5);
        sent.CellData[1].SetValue(-2.25);
        var bytes = new byte[sent.DataSize];
        sent.WriteToBuffer(bytes);
        var read = (Table4D)Factory.CreateVariable(null, doc.DocumentElement!, VariableTypes.Table);
        Assert.Equal(DataTransferResult.Ok, read.ReadFromBuffer(bytes));
        Assert.Equal(new[] { 1.5, -2.25 }, read.CellData.Select(c => c.RawValue));
    }
}
