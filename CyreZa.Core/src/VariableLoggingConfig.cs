using System.Runtime.InteropServices;
using System.Xml;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// Device layout of the on-device logging configuration: one channel count per logging rate,
    /// then the channel (runtime) ids grouped by rate, ended by a zero id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LoggingConfigData
    {
        public LoggingConfigBits Config;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = VariableLoggingConfig.RATE_COUNT)]
        public byte[] DataSetCounts;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = VariableLoggingConfig.MAX_CHANNELS)]
        public ushort[] ChannelIds;
    }

    /// <summary>
    /// The on-device logging configuration (the firmware's DataLoggingConfig variable).
    /// </summary>
    public class VariableLoggingConfig : VariableStruct<LoggingConfigData>
    {
        /// <summary>
        /// One count per <see cref="LoggingRates"/> member.
        /// </summary>
        public const int RATE_COUNT = 10;

        public const int MAX_CHANNELS = 64;

        /// <summary>
        /// Channel count per logging rate, indexed by <see cref="LoggingRates"/>.
        /// </summary>
        public byte[] DataSetCounts => _struct.DataSetCounts;

        /// <summary>
        /// Channel ids grouped by rate in the order of <see cref="DataSetCounts"/>.
        /// </summary>
        public ushort[] ChannelIds => _struct.ChannelIds;

        public VariableLoggingConfig(IValvarioFirmware parent, XmlNode xmlNode) : base(parent, xmlNode, VariableTypes.LoggingConfig)
        {
            _struct.DataSetCounts = new byte[RATE_COUNT];
            _struct.ChannelIds = new ushort[MAX_CHANNELS];
        }

        /// <summary>
        /// Replaces the channel counts and ids; a real change adds one undo step and is sent to
        /// the device.
        /// </summary>
        public void SetChannels(byte[] dataSetCounts, ushort[] channelIds)
        {
            var config = GetCopy();
            config.DataSetCounts = dataSetCounts;
            config.ChannelIds = channelIds;
            if (IsEqual(ref config))
                return;

            var oldConfig = GetCopy();
            _struct = config;
            AddUndo(ref oldConfig);
            RaisePropertyChanged(string.Empty);
            RaiseValueChangedEvent();
            UpdateDevice();
        }
    }
}
