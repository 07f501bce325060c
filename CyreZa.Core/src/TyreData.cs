/*
 * Holds the latest readings for one tyre position as bindable properties: sensor id, pressure,
 * signed temperature, voltage and three status flags. Each setter goes through SetProperty, so
 * views bound to a TyreData update in place as new frames are decoded.
 */
using Valvario.Common;
using Prism.Mvvm;

namespace CyreZa.Core
{
    public class TyreData : BindableBase
    {
        byte _position;
        uint _sensorId;
        int _pressure;
        int _temperature;
        float _voltage;
        bool _airLeak;
        bool _lowVoltage;
        bool _signalOk;

        /// <summary>
        /// Set only by the constructors; this is the key CanTpmsData uses to match incoming frames
        /// to an entry.
        /// </summary>
        public byte Position
        {
            get => _position;
            private set => SetProperty(ref _position, value);
        }

        public uint SensorId
        {
            get => _sensorId;
            set => SetProperty(ref _sensorId, value);
        }

        public int Pressure
        {
            get => _pressure;
            set => SetProperty(ref _pressure, value);
        }

        public int Temperature
        {
            get => _temperature;
            set => SetProperty(ref _temperature, value);
        }

        public float Voltage
        {
            // The getter returns the stored value passed through Round(1), while the field keeps
            // the value exactly as set.
            get => _voltage.Round(1);
            set => SetProperty(ref _voltage, value);
        }

        public bool AirLeak
        {
            get => _airLeak;
            set => SetProperty(ref _airLeak, value);
        }

        public bool LowVoltage
        {
            get => _lowVoltage;
            set => SetProperty(ref _lowVoltage, value);
        }

        public bool SignalOk
        {
            get => _signalOk;
            set => SetProperty(ref _signalOk, value);
        }

        /// <summary>
        /// Gives position 0, which matches none of the entries CanTpmsData creates for positions 1
        /// to 10.
        /// </summary>
        public TyreData()
        {
            this.Position = 0;
        }

        public TyreData(int position)
        {
            // The int is narrowed to a byte, so in an unchecked context values above 255 wrap: 300
            // becomes 44.
            this.Position = (byte)position;
        }
    }
}
