using System;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// One block of variable data on its way to or from a device. The device address of the block
    /// is ID plus DataOffset; Data holds the bytes in the device's byte order.
    /// </summary>
    public class VariableDataPacket
    {
        /// <summary>
        /// The variable ID, or the byte address of the first byte for a partial block.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// The numeric value of the variable's <see cref="VariableTypes"/>.
        /// </summary>
        public int DataType { get; set; }

        /// <summary>
        /// Offset added to ID to address a member inside the variable.
        /// </summary>
        public int DataOffset { get; set; }

        /// <summary>
        /// The data bytes of the block.
        /// </summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// The data type as a <see cref="VariableTypes"/> member.
        /// </summary>
        public VariableTypes VariableType => (VariableTypes)DataType;

        public VariableDataPacket(int id)
        {
            ID = id;
        }

        public VariableDataPacket(int dataType, int id, int dataOffset, byte[] data)
        {
            DataType = dataType;
            ID = id;
            DataOffset = dataOffset;
            Data = data ?? Array.Empty<byte>();
        }

        /// <summary>
        /// True when a device reply confirms this packet: same address, same type and the same
        /// bytes over the length both carry. A reply may carry its whole data field while the
        /// request carried only the variable's size, or the other way round.
        /// </summary>
        public bool IsMatch(VariableDataPacket other)
        {
            if (other is null)
            {
                return false;
            }

            if (ID + DataOffset != other.ID + other.DataOffset || DataType != other.DataType)
            {
                return false;
            }

            int length = Math.Min(Data.Length, other.Data.Length);

            return Data.AsSpan(0, length).SequenceEqual(other.Data.AsSpan(0, length));
        }

        /// <summary>
        /// Packets are equal when they would write the same bytes to the same address, so the
        /// update queue can tell a packet that is already waiting.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is VariableDataPacket other && Data.Length == other.Data.Length && IsMatch(other);
        }

        public override int GetHashCode() => HashCode.Combine(ID + DataOffset, DataType);
    }
}
