using Prism.Mvvm;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// One runtime channel offered to, or logged by, the on-device data logger, with the rate it
    /// is logged at.
    /// </summary>
    public class LoggedChannelInfo : BindableBase
    {
        private LoggingRates _loggingRate;

        /// <summary>
        /// Raised for any channel whose logging rate changes, so totals can be recalculated.
        /// </summary>
        public static event EventHandler<LoggedChannelInfo> ChannelDataChanged;

        public int ChannelId { get; }

        /// <summary>
        /// The label of the current device's runtime with this id.
        /// </summary>
        public string ChannelName => Runtime?.Label ?? $"Channel {ChannelId}";

        /// <summary>
        /// Bytes one sample of this channel takes in the log.
        /// </summary>
        public int BytesPerSample => Runtime?.DataSize ?? 0;

        public LoggingRates LoggingRate
        {
            get => _loggingRate;
            set
            {
                if (SetProperty(ref _loggingRate, value))
                {
                    ChannelDataChanged?.Invoke(this, this);
                }
            }
        }

        private IRuntime Runtime => Factory.AppController?.CurrentDevice?.Firmware?.Runtimes?.GetRuntime(ChannelId);

        public LoggedChannelInfo(ushort channelId, LoggingRates loggingRate)
        {
            ChannelId = channelId;
            _loggingRate = loggingRate;
        }

        /// <summary>
        /// Samples per second of a logging rate, e.g. 25 for Rate25Hz.
        /// </summary>
        public static int LogRateSetToFrequency(LoggingRates rate) => rate switch
        {
            LoggingRates.Rate1Hz => 1,
            LoggingRates.Rate2Hz => 2,
            LoggingRates.Rate5Hz => 5,
            LoggingRates.Rate10Hz => 10,
            LoggingRates.Rate25Hz => 25,
            LoggingRates.Rate50Hz => 50,
            LoggingRates.Rate100Hz => 100,
            LoggingRates.Rate250Hz => 250,
            LoggingRates.Rate500Hz => 500,
            LoggingRates.Rate1000Hz => 1000,
            _ => 0
        };
    }
}
