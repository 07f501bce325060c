/*
 * Static helpers that read and write single bits in integers, read fixed-width numbers from byte
 * spans in either byte order, move values between a DataTypes tag and a double, pull a bit range
 * out of a byte array, and copy structs to and from raw bytes. The typed readers check the length
 * first. When bigEndian is set they read a reversed copy made by InvertBytes. Otherwise they read
 * the slice directly in the host's native order. GetValueFromBytes and WriteValueToBuffer choose a
 * reader or a WriteToBuffer call from the DataTypes tag. ParseBitsToBytes combines BitRead,
 * BitToBytePos and BitWrite. The struct helpers marshal through an unmanaged block of
 * Marshal.SizeOf bytes that is freed in a finally block.
 */
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Valvario.Common
{
    public static class ByteConverter
    {
        /// <summary>
        /// Returns 1 if the bit is set and 0 if it is not. For example, value 0x05 with bit 2 masks
        /// to 0x04 and returns 1. The mask is an int shift, so a bit index from 8 to 31 falls
        /// outside the byte and reads 0.
        /// </summary>
        public static byte BitRead(byte value, byte bit)
        {
            byte temp = (byte)(value & (1 << bit));
            if (temp == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// C# reduces an int shift count modulo 32, so bit 32 reads the same bit as bit 0. Bit 31
        /// gives a negative but nonzero result, which still returns 1.
        /// </summary>
        public static int BitRead(int value, int bit)
        {
            int temp = value & (1 << bit);
            if (temp == 0)
                return 0;
            return 1;
        }
        /// <summary>
        /// For bit 31, 1 &lt;&lt; 31 is int.MinValue, and the cast to uint turns it into
        /// 0x80000000, so the top bit reads correctly.
        /// </summary>
        public static int BitRead(uint value, int bit)
        {
            uint temp = value & (uint)(1 << bit);
            if (temp == 0)
                return 0;
            return 1;
        }

        public static int BitRead(long value, int bit)
        {
            int temp = (int)(value & (1 << bit));
            if (temp == 0)
                return 0;
            return 1;
        }
        /// <summary>
        /// A val of 0 clears the bit and any nonzero val sets it. For example, data 0x0F with bit 1
        /// and val 0 gives 0x0D. The input is a value type, so the caller must use the returned
        /// value.
        /// </summary>
        public static byte BitWrite(byte data, byte bit, byte val)
        {
            byte temp = data;

            if (val == 0)
                temp &= (byte)~(1 << bit);
            else
                temp |= (byte)(1 << bit);

            return temp;
        }

        /// <summary>
        /// Follows the same rule as the byte overload: 0 clears the bit, anything else sets it, and
        /// the result is returned rather than written in place.
        /// </summary>
        public static int BitWrite(int data, byte bit, byte val)
        {
            int temp = data;

            if (val == 0)
                temp &= ~(1 << bit);
            else
                temp |= (1 << bit);

            return temp;
        }

        /// <summary>
        /// ~(1 &lt;&lt; bit) is a negative int, and the cast to uint keeps its bit pattern, so the
        /// clear mask has every bit set except the target bit.
        /// </summary>
        public static uint BitWrite(uint data, byte bit, byte val)
        {
            uint temp = data;

            if (val == 0)
                temp &= (uint)~(1 << bit);
            else
                temp |= (uint)(1 << bit);

            return temp;
        }

        /// <summary>
        /// Throws when the span holds fewer than start + 2 bytes. A negative start passes that
        /// check, but Slice then throws. For example, bytes {0x12, 0x34} with bigEndian set are
        /// reversed to {0x34, 0x12}, and on a little-endian host this reads as 0x1234.
        /// </summary>
        public static short ToInt16(this Span<byte> data, int start, bool bigEndian = false)
        {
            if (data.Length < start + 2)
                throw new Exception("Input data array too short.");

            // InvertBytes allocates a new reversed array, so the caller's span is never changed.
            // The array converts implicitly to the read-only span that MemoryMarshal.Read takes.
            var temp = bigEndian ? MemoryMarshal.Read<short>(InvertBytes(data.Slice(start, 2))) : MemoryMarshal.Read<short>(data.Slice(start, 2));
            return temp;
        }
        public static ushort ToUInt16(this Span<byte> data, int start, bool bigEndian = false)
        {
            if (data.Length < start + 2)
                throw new Exception("Input data array too short.");

            var temp = bigEndian ? MemoryMarshal.Read<ushort>(InvertBytes(data.Slice(start, 2))) : MemoryMarshal.Read<ushort>(data.Slice(start, 2));
            return temp;
        }

        /// <summary>
        /// Like the 16-bit readers, but it needs start + 4 bytes and reverses four bytes when
        /// bigEndian is set.
        /// </summary>
        public static int ToInt32(Span<byte> data, int start, bool bigEndian = false)
        {
            if (data.Length < start + 4)
                throw new Exception("Input data array too short.");

            var temp = bigEndian ? MemoryMarshal.Read<int>(InvertBytes(data.Slice(start, 4))) : MemoryMarshal.Read<int>(data.Slice(start, 4));
            return temp;
        }
        public static uint ToUInt32(Span<byte> data, int start, bool bigEndian = false)
        {
            if (data.Length < start + 4)
                throw new Exception("Input data array too short.");

            var temp = bigEndian ? MemoryMarshal.Read<uint>(InvertBytes(data.Slice(start, 4))) : MemoryMarshal.Read<uint>(data.Slice(start, 4));
            return temp;
        }

        public static long ToInt64(Span<byte> data, int start, bool bigEndian = false)
        {
            if (data.Length < start + 8)
                throw new Exception("Input data array too short.");

            var temp = bigEndian ? MemoryMarshal.Read<long>(InvertBytes(data.Slice(start, 8))) : MemoryMarshal.Read<long>(data.Slice(start, 8));
            return temp;
        }

        public static ulong ToUInt64(Span<byte> data, int start, bool bigEndian = false)
        {
            if (data.Length < start + 8)
                throw new Exception("Input data array too short.");

            var temp = bigEndian ? MemoryMarshal.Read<ulong>(InvertBytes(data.Slice(start, 8))) : MemoryMarshal.Read<ulong>(data.Slice(start, 8));
            return temp;
        }

        /// <summary>
        /// MemoryMarshal.Read reinterprets the four bytes as the bit pattern of an IEEE 754 single.
        /// It does not convert the value numerically.
        /// </summary>
        public static float ToFloat(Span<byte> data, int start, bool bigEndian = false)
        {
            if (data.Length < start + 4)
                throw new Exception("Input data array too short.");

            var temp = bigEndian ? MemoryMarshal.Read<float>(InvertBytes(data.Slice(start, 4))) : MemoryMarshal.Read<float>(data.Slice(start, 4));
            return temp;
        }

        public static double ToDouble(Span<byte> data, int start, bool bigEndian = false)
        {
            if (data.Length < start + 8)
                throw new Exception("Input data array too short.");

            var temp = bigEndian ? MemoryMarshal.Read<double>(InvertBytes(data.Slice(start, 8))) : MemoryMarshal.Read<double>(data.Slice(start, 8));
            return temp;
        }
        /// <summary>
        /// Always reads little-endian. A type without a case falls through to a single-byte read.
        /// </summary>
        public static double GetValueFromBytes(DataTypes dataType, Span<byte> buffer, int startPos)
        {
            // Every result is widened to double. Int64 and UInt64 values above 2^53 can't all be
            // represented exactly, so they are rounded to a nearby double.
            switch (dataType)
            {
                case DataTypes.UInt8:
                    return buffer[startPos];
                case DataTypes.Int16:
                    return ToInt16(buffer, startPos);
                case DataTypes.UInt16:
                    return ToUInt16(buffer, startPos);
                case DataTypes.Int32:
                    return ToInt32(buffer, startPos);
                case DataTypes.UInt32:
                    return ToUInt32(buffer, startPos);
                case DataTypes.Float32:
                    return ToFloat(buffer, startPos);
                case DataTypes.Double64:
                    return ToDouble(buffer, startPos);
                case DataTypes.Int64:
                    return ToInt64(buffer, startPos);
                case DataTypes.UInt64:
                    return ToUInt64(buffer, startPos);
                default:
                    return buffer[startPos];
            }
        }

        /// <summary>
        /// Converting a double to an integer truncates toward zero. For example, 3.9 with Int16
        /// writes 3, and -2.7 with Int32 writes -2. The default case writes one byte directly
        /// without calling WriteToBuffer.
        /// </summary>
        public static void WriteValueToBuffer(DataTypes dataType, Span<byte> buffer, int startPos, double val)
        {
            switch (dataType)
            {
                case DataTypes.UInt8:
                    buffer.WriteToBuffer((byte)val, startPos);
                    break;
                case DataTypes.Int16:
                    buffer.WriteToBuffer((short)val, startPos);
                    break;
                case DataTypes.UInt16:
                    buffer.WriteToBuffer((ushort)val, startPos);
                    break;
                case DataTypes.Int32:
                    buffer.WriteToBuffer((int)val, startPos);
                    break;
                case DataTypes.UInt32:
                    buffer.WriteToBuffer((uint)val, startPos);
                    break;
                case DataTypes.Float32:
                    buffer.WriteToBuffer((float)val, startPos);
                    break;
                case DataTypes.Double64:
                    buffer.WriteToBuffer(val, startPos);
                    break;
                case DataTypes.Int64:
                    buffer.WriteToBuffer((long)val, startPos);
                    break;
                case DataTypes.UInt64:
                    buffer.WriteToBuffer((ulong)val, startPos);
                    break;

                default:
                    buffer[startPos] = (byte)val; break;
            }
        }

        /// <summary>
        /// Integer division maps a bit index to the byte that holds it. For example, bit 13 is in
        /// byte 1, and bits 0 to 7 are in byte 0.
        /// </summary>
        public static int BitToBytePos(int bit)
        {
            int ret = bit / 8;
            return ret;
        }

        /// <summary>
        /// Returns a new array in reverse order, so {1, 2, 3} becomes {3, 2, 1}. The source array
        /// is left unchanged.
        /// </summary>
        public static byte[] SwapBytes(byte[] source)
        {
            byte[] dest = new byte[source.Length];
            for (int i = 0; i < source.Length; i++)
                dest[source.Length - 1 - i] = source[i];

            return dest;
        }

        /// <summary>
        /// Bit i of the source means bit i % 8 of byte i / 8, so bits are counted from the least
        /// significant end of each byte. For example, data {0xAB, 0xCD} with bitStart 4 and
        /// bitLength 8 takes 0xA from the first byte into the low nibble and 0xD into the high
        /// nibble, giving {0xDA}.
        /// </summary>
        public static byte[] ParseBitsToBytes(byte[] data, int bitStart, int bitLength, ByteOrders byteOrder = ByteOrders.LSB)
        {
            // Rounds up to whole bytes, so 12 bits need 2 output bytes.
            int byteLength = bitLength / 8;
            if (bitLength % 8 != 0)
                byteLength += 1;

            byte[] outData = new byte[byteLength];

            int bitEnd = bitStart + bitLength;

            // Bits beyond the end of data are never read, so the output bits they would fill stay
            // 0.
            int maxBits = Math.Min(bitEnd, data.Length * 8);
            int count = 0;
            for (int i = bitStart; i < maxBits; i++)
            {
                int j = BitToBytePos(i);
                int val = BitRead(data[j], i % 8);

                // The output position follows count, not i, so the extracted bits always start at
                // bit 0 of outData[0].
                j = BitToBytePos(count);
                outData[j] = (byte)BitWrite(outData[j], (byte)(count % 8), (byte)val);

                count++;
            }

            // MSB reverses only the order of the output bytes. The bit order inside each byte
            // stays the same.
            if (byteOrder == ByteOrders.MSB)
                return SwapBytes(outData);

            return outData;
        }

        /// <summary>
        /// Marshal.SizeOf gives the unmanaged (marshalled) size, which can differ from the managed
        /// layout, and the array is allocated at exactly that size.
        /// </summary>
        public static byte[] StructToBytes<T>(T str) where T : struct
        {
            int size = Marshal.SizeOf(str);
            byte[] arr = new byte[size];
            IntPtr ptr = nint.Zero;

            try
            {
                ptr = Marshal.AllocHGlobal(size);
                // fDeleteOld is false because the block has just been allocated and holds no
                // earlier structure to release.
                Marshal.StructureToPtr(str, ptr, false);
                Marshal.Copy(ptr, arr, 0, size);
            }
            finally
            {
                // If AllocHGlobal throws, ptr is still zero here, and FreeHGlobal does nothing for
                // IntPtr.Zero.
                Marshal.FreeHGlobal(ptr);
            }
            return arr;
        }

        /// <summary>
        /// Returns false without writing anything if the span is smaller than the marshalled size.
        /// Bytes past that size in a larger span are left as they were.
        /// </summary>
        public static unsafe bool StructToSpan<T>(T str, Span<byte> bytes) where T : struct
        {
            int size = Marshal.SizeOf(str);

            if (bytes.Length < size)
                return false;

            IntPtr ptr = nint.Zero;

            try
            {
                ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(str, ptr, false);
                var temp = new Span<byte>(ptr.ToPointer(), size);
                temp.CopyTo(bytes);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return true;
        }

        /// <summary>
        /// Only the first Marshal.SizeOf bytes are used. Marshal.Copy throws if the array is
        /// shorter than that.
        /// </summary>
        public static T BytesToStruct<T>(byte[] bytes) where T : struct
        {
            T str = new();

            int size = Marshal.SizeOf(str);
            IntPtr ptr = nint.Zero;

            try
            {
                ptr = Marshal.AllocHGlobal(size);
                Marshal.Copy(bytes, 0, ptr, size);

                // Turns a null result from PtrToStructure into an exception, so callers never
                // receive a default struct by mistake.
                str = (T)(Marshal.PtrToStructure(ptr, typeof(T)) ?? throw new Exception("Failed to create struct"));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return str;
        }

        /// <summary>
        /// Works like the array overload, but copies through a span that wraps the unmanaged block.
        /// </summary>
        public static unsafe T BytesToStruct<T>(Span<byte> bytes) where T : struct
        {
            T str = new();

            int size = Marshal.SizeOf(str);
            // Slice throws if the input span is shorter than the marshalled size of T.
            var newBytes = bytes.Slice(0, size);

            IntPtr ptr = nint.Zero;

            try
            {
                ptr = Marshal.AllocHGlobal(size);

                var span = new Span<byte>(ptr.ToPointer(), size);
                newBytes.CopyTo(span);

                str = (T)(Marshal.PtrToStructure(ptr, str.GetType()) ?? throw new Exception("Failed to create struct"));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return str;
        }

        /// <summary>
        /// Reverses into a new array and leaves the input unchanged. An empty span gives an empty
        /// array.
        /// </summary>
        public static byte[] InvertBytes(Span<byte> data)
        {
            var length = data.Length;
            var inv = new byte[length];

            for (int i = 0; i < length; i++)
            {
                inv[i] = data[length - 1 - i];
            }

            return inv;
        }
    }
}
