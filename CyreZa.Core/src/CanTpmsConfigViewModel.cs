/*
 * Configures a CAN tyre-pressure monitoring unit and shows live readings for ten tyre positions.
 * Once OnLoaded subscribes to the CAN interface, OnNewCanMessageReceived routes frames by
 * identifier. Data frames either update the matching TyreData in CanTpmsData or confirm a bit-rate
 * change, and program-reply frames fill in sensor ids. The first data frame after a period without
 * data runs OnTpmsFound, which picks a bit rate and sends a sensor-id query. A two-second timer,
 * restarted by each data frame, marks the unit unavailable when frames stop, and OnUnloaded
 * detaches the frame handler.
 */
using System.Collections.ObjectModel;
using System.Timers;
using Valvario.CAN;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Timer = System.Timers.Timer;

namespace CyreZa.Core
{
    /// <summary>
    /// Holds ten TyreData entries for positions 1 to 10, created once in the constructor; incoming
    /// frames update these entries in place rather than replacing them.
    /// </summary>
    public class CanTpmsData : BindableBase
    {
        TyreData _selectedTyre;

        public ObservableCollection<TyreData> Tyres { get; private set; }

        public TyreData SelectedTyre
        {
            get => _selectedTyre;
            set => SetProperty(ref _selectedTyre, value);
        }

        public CanTpmsData()
        {
            Tyres = new ObservableCollection<TyreData>();
            for (int i = 1; i <= 10; i++)
            {
                Tyres.Add(new TyreData(i));
            }
        }

        /// <summary>
        /// Scans the entries linearly by Position and returns null for any position without an
        /// entry, such as 0 or 11.
        /// </summary>
        public TyreData GetTyreAtPosition(int position)
        {
            foreach (var t in Tyres)
            {
                if (t.Position == position)
                    return t;
            }
            return null;
        }
    }


    public class CanTpmsConfigViewModel : BindableBase
    {
        /// <summary>
        /// CAN identifiers: PgmTx carries commands to the unit, PgmRx the replies handled by
        /// OnProgramReply, and Data the tyre readings and the bit-rate echo.
        /// </summary>
        enum CanTpmsId
        {
            PgmTx = 0x77C,
            PgmRx = 0x77D,
            Data = 0x77E
        }

        CanTpmsData _tpmsData = new CanTpmsData();

        /// <summary>
        /// Bit-rate command sent on PgmTx; SetBitRate overwrites byte 6 with the chosen rate before
        /// each send. Its first byte equals 0xFB, so OnTpmsDataReceived treats a data frame
        /// starting with 0xFB as the echo and compares all eight bytes with this array.
        /// </summary>
        byte[] _bitRateMsg = new byte[] { 251, 136, 136, 0x55, 0x55, 0x55, 0x00, 0x00 };

        bool _tpmsAvailable;
        CanBitRatesTpms _selectedBitRate;
        string _deviceStatus;

        /// <summary>
        /// Watchdog for incoming data: if no data frame arrives for 2000 ms, its Elapsed handler
        /// marks the unit unavailable. It is first started by a data frame, not in the constructor,
        /// and with the default AutoReset it keeps raising Elapsed every 2000 ms on a thread-pool
        /// thread until restarted.
        /// </summary>
        Timer _tpmsTimer;

        public string TitleText => "TPMS Setup";

        public CanTpmsData TpmsData => _tpmsData;

        public bool TpmsAvailable
        {
            get => _tpmsAvailable;
            set => SetProperty(ref _tpmsAvailable, value);
        }

        public CanBitRatesTpms SelectedBitRate
        {
            get => _selectedBitRate;
            set => SetProperty(ref _selectedBitRate, value);
        }

        public string DeviceStatus
        {
            get => _deviceStatus;
            set => SetProperty(ref _deviceStatus, value);
        }

        public DelegateCommand CommandSetBitRate { get; }

        public DelegateCommand CommandApply { get; }

        public CanTpmsConfigViewModel()
        {
            
            CommandSetBitRate = new DelegateCommand(SetBitRate);
            CommandApply = new DelegateCommand(Apply);

            _tpmsTimer = new Timer(2000);
            _tpmsTimer.Elapsed += OnTpmsLost;
        }

        /// <summary>
        /// Sends the command only while a unit is detected and the selection lies between
        /// CanTpms_1M and CanTpms_250K in enum order. The rented frame is returned whether or not
        /// the send succeeds. DeviceStatus first reports only the send, and the unit's echo later
        /// replaces it with a confirmed or error message.
        /// </summary>
        void SetBitRate()
        {
            if (!TpmsAvailable)
                return;
            if (SelectedBitRate < CanBitRatesTpms.CanTpms_1M || SelectedBitRate > CanBitRatesTpms.CanTpms_250K)
                return;
            _bitRateMsg[6] = (byte)SelectedBitRate;
            CanDataStd data = CanDataStd.RentAndFill((int)CanTpmsId.PgmTx, 8, _bitRateMsg);
            if (data != null)
            {
                if (Factory.AppController.CanInterface?.SendCanMessage(data) == true)
                {
                    DeviceStatus = $"Bit Rate Set: {SelectedBitRate.GetDescription()}";
                }
                CanDataStd.Return(data);
            }
        }

        public void Apply()
        {

        }

        /// <summary>
        /// Byte 0 chooses the case: 0 to 10 is a tyre reading, 0xFB is the bit-rate echo, and any
        /// other value only restarts the timer.
        /// </summary>
        void OnTpmsDataReceived(ICanData msg)
        {
            // Stop followed by Start restarts the 2000 ms countdown, so any data frame, even one
            // ignored below, keeps OnTpmsLost from firing.
            _tpmsTimer.Stop();
            _tpmsTimer.Start();
            var pos = msg.Bytes[0];
            if (pos <= 10)
            {
                var tyre = _tpmsData.GetTyreAtPosition(pos);
                if (tyre == null)
                    return;
                // OnTpmsFound runs only on the change from unavailable, so the sensor-id query
                // goes out once per detection, not on every frame.
                if (!TpmsAvailable)
                    OnTpmsFound();
                TpmsAvailable = true;
                // Bytes 1 and 2 are read big-endian: 0x01 followed by 0x2C gives 300.
                tyre.Pressure = ByteConverter.ToUInt16(msg.Bytes, 1, bigEndian: true);
                // Bit 0x10 of byte 5 is a sign flag for byte 3: byte 3 = 25 with byte 5 = 0x10
                // gives -25, so the reachable range is -255 to 255.
                var sign = (msg.Bytes[5] & 0x10) > 0;
                tyre.Temperature = (sign) ? -msg.Bytes[3] : msg.Bytes[3];
                // Byte 4 is in tenths of a volt: a value of 30 gives 3.0.
                tyre.Voltage = msg.Bytes[4] * 0.1f;
                tyre.AirLeak = (msg.Bytes[5] & 0x01) > 0;
                tyre.LowVoltage = (msg.Bytes[5] & 0x08) > 0;
                // A set 0x20 bit means the signal is not OK, so this test is inverted compared
                // with the other flags.
                tyre.SignalOk = (msg.Bytes[5] & 0x20) == 0;
            }
            else if (pos == 0xFB)
            {
                // Any byte that differs from the last command sent, including the rate in byte 6,
                // produces the error status.
                bool ok = true;
                for (int i = 0; i < _bitRateMsg.Length; ++i)
                {
                    if (msg.Bytes[i] != _bitRateMsg[i])
                    { 
                        ok = false;
                        break;
                    }
                }
                if (ok)
                    DeviceStatus = "Bit rate set OK";
                else
                    DeviceStatus = "ERROR: Bit rate not set!";
            }
        }

        /// <summary>
        /// Reads the sensor id for the position in byte 0 from bytes 4 to 7, big-endian; replies
        /// naming no known position are dropped.
        /// </summary>
        void OnProgramReply(ICanData msg)
        {
            if (msg.Id != (int)CanTpmsId.PgmRx)
                return;
            var pos = msg.Bytes[0];
            var tyre = _tpmsData.GetTyreAtPosition(pos);
            if (tyre == null)
                return;
            tyre.SensorId = ByteConverter.ToUInt32(msg.Bytes, 4, bigEndian: true);
            
        }

        /// <summary>
        /// Sends the sensor-id query on PgmTx; the answers arrive as PgmRx frames and are handled
        /// by OnProgramReply.
        /// </summary>
        void QuerySensorIds()
        {
            byte[] b = { 0xFE, 0x88, 0x88, 0, 0, 0, 1, 1 };
            CanDataStd data = CanDataStd.RentAndFill((int)CanTpmsId.PgmTx, 8, b);
            if (data != null)
            {
                if (Factory.AppController.CanInterface?.SendCanMessage(data) == true)
                {
                    CanDataStd.Return(data);
                }
            }
        }

        /// <summary>
        /// Raised by the CAN interface for each received frame; identifiers other than Data and
        /// PgmRx are ignored.
        /// </summary>
        void OnNewCanMessageReceived(object? sender, ICanData e)
        {
            switch (e.Id)
            {
                case (int)CanTpmsId.Data:
                    OnTpmsDataReceived(e);
                    break;
                case (int)CanTpmsId.PgmRx:
                    OnProgramReply(e);
                    break;
            }
        }

        /// <summary>
        /// The bit rate is preselected as 500K only when the interface runs at a nominal 500K; at
        /// any other rate the current selection stays.
        /// </summary>
        void OnTpmsFound()
        {
            if (Factory.AppController.CanInterface == null)
                return;
            DeviceStatus = "TPMS Detected";
            switch (Factory.AppController.CanInterface?.BitRateNominal ?? CanBitRatesNominal.CAN_250K)
            { 
                case CanBitRatesNominal.CAN_500K:
                    SelectedBitRate = CanBitRatesTpms.CanTpms_500K;
                    break;
            }
            TpmsAvailable = true;
            // An empty property name tells bindings that every property changed.
            RaisePropertyChanged(string.Empty);
            QuerySensorIds();
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the timer elapses.
        /// </summary>
        void OnTpmsLost(object? sender, ElapsedEventArgs e)
        {
            TpmsAvailable = false;
            DeviceStatus = "TPMS Unavailable";
        }

        /// <summary>
        /// Subscribes only if an interface exists at load time; OnUnloaded removes the same
        /// handler.
        /// </summary>
        public void OnLoaded()
        {
            if (Factory.AppController.CanInterface != null)
                Factory.AppController.CanInterface.NewCanMessageReceived += OnNewCanMessageReceived;
        }

        public void OnUnloaded()
        {
            if (Factory.AppController.CanInterface != null)
                Factory.AppController.CanInterface.NewCanMessageReceived -= OnNewCanMessageReceived;
        }
    }
}
