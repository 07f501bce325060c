/*
 * Decodes a run-length encoded buffer. The buffer starts with a CompressionHeader giving the
 * expected size and checksum, followed by control bytes. A control byte with the high bit set
 * repeats the next byte as many times as its low seven bits say. With the high bit clear, that
 * many following bytes are copied as they are. Inputs shorter than RLE_MIN_COMPRESSABLE_SIZE are
 * passed through unchanged. After decoding, Decompress checks the produced length against the
 * header and can also compare the checksum from GenerateChecksum.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Valvario.Common.Comms
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [ExcludeFromCodeCoverage]
    public class StreamCompression
    {
        /// <summary>
        /// 0x7F is the largest count the low seven bits of a control byte can hold.
        /// </summary>
        public static int RLE_MAX_RUN_LENGTH = 0x7F;

        // Data sizes below this will not be worth compressing
        public static int RLE_MIN_COMPRESSABLE_SIZE = 0x08;
        /// <summary>
        /// NotCompressed means the input was copied through unchanged and decompressedSize equals
        /// the input length.
        /// </summary>
        public enum CompressionResult
        {
            Ok = 0,
            NotCompressed = 1,
            OutBufferTooSmall = 2,
            DataError = 3
        };

        /// <summary>
        /// Two uint fields, so Marshal.SizeOf gives 8. Decompress reads this header from the start
        /// of the input in native byte order and begins decoding right after it.
        /// </summary>
        public struct CompressionHeader
        {
            public uint UncompressedSize;
            public uint Checksum;
        }

        public static CompressionResult Decompress(Span<byte> inData, Span<byte> outData, out int decompressedSize, bool useChecksum)
        {
            // Decoding starts right after the header.
            int srcPos = Marshal.SizeOf<CompressionHeader>();
            int dstPos = 0;
            decompressedSize = 0;

            // There's not much point in compressing data of less than 8 bytes. In this case it's best to pass the data through uncompressed.
            if (inData.Length < RLE_MIN_COMPRESSABLE_SIZE)
            {
                if (inData.Length > outData.Length)
                {
                    return CompressionResult.OutBufferTooSmall;
                }

                inData.CopyTo(outData);
                decompressedSize = inData.Length;
                return CompressionResult.NotCompressed;
            }

            var header = ByteConverter.BytesToStruct<CompressionHeader>(inData);

            if (outData.Length < header.UncompressedSize)
            {
                return CompressionResult.OutBufferTooSmall;
            }

            while (srcPos < inData.Length && dstPos < outData.Length)
            {
                byte rleByte = inData[srcPos++];

                // Check if the RLE flag is set
                bool rleFlagSet = (rleByte & 0x80) != 0;
                // For example, control byte 0x85 has the flag set with a count of 5, so the next
                // byte is written five times. Control byte 0x03 copies the next three bytes as
                // they are. A count of 0 consumes the control byte and writes nothing.
                int runLength = rleByte & 0x7F;

                if (rleFlagSet && srcPos < inData.Length)
                {
                    byte repeatedByte = inData[srcPos++];

                    if (dstPos + runLength > outData.Length)
                    {
                        decompressedSize = dstPos;
                        return CompressionResult.OutBufferTooSmall;
                    }

                    for (int i = 0; i < runLength; i++)
                    {
                        outData[dstPos++] = repeatedByte;
                    }
                }
                else if (srcPos < inData.Length - runLength + 1)
                {
                    // If the RLE flag is not set, copy runLength bytes directly

                    if (dstPos + runLength > outData.Length)
                    {
                        decompressedSize = dstPos;
                        return CompressionResult.OutBufferTooSmall;
                    }

                    // This branch is reached only when srcPos + runLength <= inData.Length. If the
                    // literal run would pass the end of the input, the control byte is skipped and
                    // the bytes after it are read as further control bytes.
                    for (int i = 0; i < runLength; i++)
                    {
                        outData[dstPos++] = inData[srcPos++];
                    }
                }
            }

            decompressedSize = dstPos;

            if (dstPos > outData.Length)
                return CompressionResult.OutBufferTooSmall;

            // Producing fewer bytes than the header declares counts as a data error, even if the
            // checksum would match.
            if (dstPos < header.UncompressedSize)
                return CompressionResult.DataError;

            if (useChecksum)
            {
                // The checksum covers only the dstPos bytes actually produced.
                uint csTest = GenerateChecksum(outData, dstPos);
                if (header.Checksum != csTest)
                    return CompressionResult.DataError;
            }

            return CompressionResult.Ok;
        }

        /// <summary>
        /// The seed is the length, and each whole 4-byte word, read in native order, is XORed into
        /// it. Any trailing 1 to 3 bytes are not included. For example, length 8 with words A and B
        /// gives 8 ^ A ^ B, and any length below 4 returns the length itself.
        /// </summary>
        public static uint GenerateChecksum(Span<byte> data, int length)
        {
            uint cs = (uint)length;
            if (length < 4)
                return cs;

            int arrLen = length / 4;
            for (int i = 0; i < arrLen; i++)
            {
                var val = ByteConverter.ToUInt32(data, i * 4, false);
                cs ^= val;
            }

            return cs;
        }
    }
}
