using System.Collections.ObjectModel;
using Prism.Mvvm;
using Valvario.CAN;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// One frame of an advanced CAN stream: the stream's parameters that carry this frame's
    /// multiplex id, plus the multiplexer and checksum parameters every frame of the stream shares.
    /// </summary>
    public class CanStreamFrameViewModel : BindableBase
    {
        private readonly ObservableCollection<ICanParameter> _parameters = new();
        private int _streamIndex;
        private int _multiplexId;
        private int _maxLength;
        private ICanParameter? _selectedParameter;

        /// <summary>
        /// Raised when a frame's parameters or layout change.
        /// </summary>
        public static event EventHandler<CanStreamFrameViewModel>? FrameChanged;

        /// <summary>
        /// Raised when a frame's selected parameter changes.
        /// </summary>
        public static event EventHandler<CanStreamFrameViewModel>? SelectedParameterChanged;

        public ObservableCollection<ICanParameter> Parameters => _parameters;

        public ICanParameter? MultiplexerParameter { get; private set; }

        public ICanParameter? ChecksumParameter { get; private set; }

        public ICanParameter? SelectedParameter
        {
            get => _selectedParameter;
            set
            {
                if (SetProperty(ref _selectedParameter, value))
                {
                    SelectedParameterChanged?.Invoke(this, this);
                }
            }
        }

        /// <summary>
        /// True when a parameter was added since the frame was loaded, or a parameter has an
        /// unapplied change.
        /// </summary>
        public bool ApplyRequired { get; private set; }

        public string Label => $"Frame {MultiplexId}";

        /// <summary>
        /// Data bytes of the frame, from the stream's DLC.
        /// </summary>
        public int MaxLength => _maxLength;

        /// <summary>
        /// Moving the frame to another stream takes its parameters with it.
        /// </summary>
        public int ParentStreamId
        {
            get => _streamIndex;
            set
            {
                _streamIndex = value;
                foreach (var parameter in _parameters)
                {
                    parameter.ParentStreamId = value;
                }
            }
        }

        /// <summary>
        /// Changing the id moves the frame's parameters to the new id.
        /// </summary>
        public int MultiplexId
        {
            get => _multiplexId;
            set
            {
                if (SetProperty(ref _multiplexId, value))
                {
                    foreach (var parameter in _parameters)
                    {
                        parameter.MultiplexedId = value;
                    }

                    RaisePropertyChanged(nameof(Label));
                    FrameChanged?.Invoke(this, this);
                }
            }
        }

        /// <summary>
        /// One <see cref="CanBitUsageFlags"/> entry per bit of the frame, bit n of byte b at
        /// index b * 8 + n.
        /// </summary>
        public int[] BitUseageFlags
        {
            get
            {
                int[] flags = new int[MaxLength * 8];

                MarkBits(flags, MultiplexerParameter, CanBitUsageFlags.Multiplexor);
                MarkBits(flags, ChecksumParameter, CanBitUsageFlags.Checksum);

                foreach (var parameter in _parameters)
                {
                    MarkBits(flags, parameter, parameter == SelectedParameter ? CanBitUsageFlags.Selected : CanBitUsageFlags.Empty);
                }

                return flags;
            }
        }

        public CanStreamFrameViewModel(int streamIndex, int multiplexId, int dlcMode)
        {
            _streamIndex = streamIndex;
            _multiplexId = multiplexId;
            Refresh(dlcMode);
        }

        /// <summary>
        /// Reloads the frame's parameters from the current firmware and sizes it for the DLC.
        /// </summary>
        public void Refresh(int dlcMode)
        {
            _maxLength = CANTools.GetLengthFromDLC(dlcMode);
            _parameters.Clear();
            MultiplexerParameter = null;
            ChecksumParameter = null;

            if (Factory.AppController?.CurrentDevice?.Firmware is IVariablesHolder firmware)
            {
                foreach (var parameter in firmware.CANParameters.Where(p => p.ParentStreamId == _streamIndex))
                {
                    if (parameter.IsMultiplexer)
                    {
                        MultiplexerParameter ??= parameter;
                    }
                    else if (parameter.IsChecksum)
                    {
                        ChecksumParameter ??= parameter;
                    }
                    else if (parameter.MultiplexedId == _multiplexId)
                    {
                        _parameters.Add(parameter);
                    }
                }
            }

            ApplyRequired = _parameters.Any(p => p.ApplyRequired);
            RaisePropertyChanged(string.Empty);
            FrameChanged?.Invoke(this, this);
        }

        /// <summary>
        /// Puts a parameter on this frame. Returns false when it is already there.
        /// </summary>
        public bool AddParameter(ICanParameter parameter)
        {
            if (parameter == null || _parameters.Contains(parameter))
            {
                return false;
            }

            parameter.ParentStreamId = _streamIndex;
            parameter.MultiplexedId = _multiplexId;
            _parameters.Add(parameter);

            ApplyRequired = true;
            RaisePropertyChanged(nameof(Parameters));
            FrameChanged?.Invoke(this, this);
            return true;
        }

        /// <summary>
        /// The parameter that ends highest in the frame, or null for an empty frame.
        /// </summary>
        public ICanParameter? FindLastParameterOnFrame()
        {
            return _parameters.OrderBy(p => p.StartBit + p.Length).LastOrDefault();
        }

        /// <summary>
        /// Frees every parameter of the frame so it can be used again.
        /// </summary>
        public void ClearParameters()
        {
            foreach (var parameter in _parameters)
            {
                parameter.Reset();
            }

            _parameters.Clear();
            SelectedParameter = null;
            RaisePropertyChanged(nameof(Parameters));
        }

        private static void MarkBits(int[] flags, ICanParameter? parameter, CanBitUsageFlags extraFlag)
        {
            if (parameter == null || flags.Length == 0)
            {
                return;
            }

            for (int bit = parameter.StartBit; bit < parameter.StartBit + parameter.Length; bit++)
            {
                if (bit < 0 || bit >= flags.Length)
                {
                    // Bits past the end mark the last bit as overflowing.
                    flags[^1] |= (int)CanBitUsageFlags.Overflow;
                    continue;
                }

                if ((flags[bit] & (int)CanBitUsageFlags.Used) != 0)
                {
                    flags[bit] |= (int)CanBitUsageFlags.Conflict;
                }

                flags[bit] |= (int)CanBitUsageFlags.Used | (int)extraFlag;
            }
        }
    }
}
