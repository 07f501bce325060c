/*
 * Contract for a CAN adapter driver. Its events report hardware discovery, connection, status,
 * configuration and error changes, as well as received and transmitted frames. Its properties
 * expose configuration, data-rate mode, bit rates and counters. Its commands drive scanning,
 * connection, configuration and sending.
 */
using Valvario.CAN;

namespace Valvario.Common
{
    public interface ICanInterface
    {
        #region Event Handlers
        event EventHandler<CanInterfaceEventArgs> InterfaceFound;
        event EventHandler<CanInterfaceEventArgs> InterfaceLost;
        event EventHandler<CanInterfaceEventArgs> StatusChanged;
        event EventHandler<CanInterfaceEventArgs> ConfigChanged;
        event EventHandler<CanInterfaceEventArgs> InterfaceConnected;
        event EventHandler<CanInterfaceEventArgs> InterfaceDisconnected;
        event EventHandler<CanInterfaceEventArgs> ErrorDetected;

        /// <summary>
        /// Frame events carry the ICanData frame itself as the argument, while the interface events
        /// above use CanInterfaceEventArgs.
        /// </summary>
        event EventHandler<ICanData> NewCanMessageReceived;
        event EventHandler<ICanData> NewCanMessageTransmitted;
        #endregion Event Handlers

        #region Properties - Interface Types
        CanInterfaceTypes InterfaceType { get; }
        #endregion Properties - Interface Types

        #region Properties - Device Info 
        CanInterfaceConfig Config { get; } 
        CanDriverStatus DriverStatus { get; }
        CanInterfaceStatus Status { get; }
        bool SupportsCanFd { get; }
        bool CanSetHardware { get; }
        #endregion Properties - Device Info

        #region Properties - Communication Parameters
        CanDataRateModes DataRateMode { get; }
        CanBitRatesNominal BitRateNominal { get; }
        CanBitRatesFast BitRateFast { get; }
        #endregion Properties - Communication Parameters

        #region Properties - Stats
        int RxCount { get; }
        int TxCount { get; } 
        int RxError { get; }    
        int TxError { get; }    
        #endregion Properties - Stats

        #region Commands
        /// <summary>
        /// Init, Connect, Disconnect, SetConfig and SendCanMessage return a bool, while
        /// CheckInterfaceIsAvailable returns an int.
        /// </summary>
        bool Init();
        void StartScanningForHardware(int interval = 1000);
        void StopScanningForHardware();
        int CheckInterfaceIsAvailable();
        bool Connect(int channel = -1, bool useFd = false);
        bool Disconnect();
        void Shutdown();
        bool SetConfig(CanInterfaceConfig config);
        /// <summary>
        /// Takes the same ICanData type that the frame events deliver, so a received frame can be
        /// passed back in for sending.
        /// </summary>
        bool SendCanMessage(ICanData message);
        #endregion Commands
    }
}
