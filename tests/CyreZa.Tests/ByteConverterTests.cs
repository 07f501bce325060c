using Valvario.Common;

namespace CyreZa.Tests;

public class ByteConverterTests
{
    [Fact]
    public void ReadsBothByteOrders()
    {
        var data = new byte[] { 0x12, 0x34, 0x56, 0x78 };
        // The default order is low byte first.
        Assert.Equal(0x78563412u, ByteConverter.ToUInt32(data, 0));
        Assert.Equal(0x12345678u, ByteConverter.ToUInt32(data, 0, bigEndian: true));
        // Big-endian from offset 1 reads 0x34 then 0x56.
        Assert.Equal((ushort)0x3456, ByteConverter.ToUInt16(data, 1, bigEndian: true));
    }
}
