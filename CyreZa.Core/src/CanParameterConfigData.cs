using System.Runtime.InteropServices;

namespace CyreZa.Core
{
    /// <summary>
    /// Config to pass to device for CAN Parameter
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CanParameterConfigData
    {
        /// <summary>
        /// Channel ID
        /// </summary>
        public ushort ChannelId;
        /// <summary>
        /// CAN stream (0-7)
        /// </summary>
        public byte StreamId;
        /// <summary>
        /// Config flags
        /// </summary>
        public CanParameterConfigFlags ConfigFlags;
        /// <summary>
        /// Start bit (0-63)
        /// </summary>
        public ushort StartBit;
        /// <summary>
        /// Length (1-64)
        /// </summary>
        public byte Length;
        /// <summary>
        /// Multiplexed ID (if multiplexer present) (0-255)
        /// </summary>
        public byte MultiplexedId;
        /// <summary>
        /// Multiplication factor for units conversion
        /// </summary>
        public float Factor;
        /// <summary>
        /// Offset factor for units conversion
        /// </summary>
        public float Offset;
    }

    /// <summary>
    /// Parameter config flags
    /// </summary>
    public enum CanParameterConfigFlags : byte
    {
        /// <summary>
        /// Default state
        /// </summary>
        Default = 0,

        /// <summary>
        /// Most significant bit first
        /// </summary>
        MsbFirst = 1,

        /// <summary>
        /// Signed
        /// </summary>
        IsSigned = 1 << 1,

        /// <summary>
        /// Float
        /// </summary>
        IsFloat = 1 << 2,

        /// <summary>
        /// Zero on CAN Timeout
        /// </summary>
        ZeroOnTimeout = 1 << 3,

        /// <summary>
        /// Param type bit 0 (ParamType masked to 0x30 >> 4))
        /// </summary>
        ParamTypeBit0 = 1 << 4,

        /// <summary>
        /// Param type bit 1 (ParamType masked to 0x30 >> 4))
        /// </summary>
        ParamTypeBit1 = 1 << 5,

        /// <summary>
        /// Mask for param type
        /// </summary>
        ParamTypeMask = (ParamTypeBit0 | ParamTypeBit1)
    }

    /// <summary>
    /// Parameter types
    /// </summary>
    
    public enum CanParameterType : byte
    {
        /// <summary>
        /// Normal channel value
        /// </summary>
        ChannelValue,

        /// <summary>
        /// Multiplexer
        /// </summary>
        Multiplexer,

        /// <summary>
        /// Static value (use factor for value)
        /// </summary>
        StaticValue,

        /// <summary>
        /// Checksum
        /// </summary>
        Checksum
    }
}
