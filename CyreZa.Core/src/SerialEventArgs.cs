using Valvario.Common;
using System;

namespace CyreZa.Core
{
    /// <summary>
    /// Provides data and access methods for message received and error events.
    /// </summary>
    public class SerialEventArgs : EventArgs
    {
        /// <summary>
        /// Port number for the last received text.
        /// </summary>
        public int Port { get; protected set; } = -1;

        /// <summary>
        /// Message to be returned via custom error report.
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Is the retrieved data in valid. Can be used for fail to parse receive events.
        /// </summary>
        public bool DataIsValid { get; set; }

        /// <summary>
        /// Used for expecting more bytes rather than failing a packet at
        /// end of buffer.
        /// </summary>
        public int WaitForMoreBytes { get; set; }

        /// <summary>
        /// Length of the buffer.
        /// </summary>
        public int Length
        {
            get
            {
                // Length is 0 until Init has supplied a buffer.
                if (_data == null)
                {
                    return 0;
                }
                else
                {
                    return _length;
                }
            }
        }

        /// <summary>
        /// Provides byte access for <c>this</c> instance.
        /// </summary>
        /// <remarks>
        /// Returned <see cref="Span{T}"/>'s length is set to <see cref="_length"/>.
        /// </remarks>
        public Span<byte> Bytes
        {
            // The span length is clamped to between 1 and the buffer size. A zero length still
            // yields a span of one byte, and Init must run first.
            get => new Span<byte>(_data, _offset, _length.LimitToRange(1, _data.Length));
        }

        /// <summary>
        /// The caller's buffer is kept by reference, not copied, so it must not be reused while
        /// handlers are still reading it.
        /// </summary>
        public void Init(int port, byte[] data, int offset, int length, bool valid = true)
        {
            Port = port;
            DataIsValid = valid;
            // Each Init clears any earlier request to wait for more bytes.
            WaitForMoreBytes = 0;

            _data = data;
            _offset = offset;
            _length = length;
        }

        private int _offset;
        private int _length;
        private byte[] _data;
    }
}
