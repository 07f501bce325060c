/*
 * Message payload for USB-type comms; each instance owns a fixed 8192-byte buffer exposed through
 * Bytes, and instances are recycled through the shared static Pool.
 */
using Valvario.Common;
using Valvario.Common.Utils;

namespace CyreZa.Core
{
    public class SerialCommsData : CommsData<CommsHeaderInfo>
    {
        public static readonly ObjectPool<SerialCommsData> Pool = ObjectPool<SerialCommsData>.GetInstance();
        public const int BufferSize = 8192;

        public override ConnectionTypes CommsType => ConnectionTypes.USB;

        /// <summary>
        /// A fixed 8192-byte buffer per instance, which is reused through the pool.
        /// </summary>
        private readonly byte[] _data = new byte[BufferSize];
        /// <summary>
        /// The same array is always returned, so Length, not the array size, marks how much data is
        /// valid.
        /// </summary>
        public override byte[] Bytes => _data;

        /// <summary>
        /// Hands the instance back to the shared pool and passes on the pool's result; the buffer
        /// is not cleared here.
        /// </summary>
        public static bool Return(SerialCommsData commsData)
        {
            return Pool.Return(commsData);
        }

        public SerialCommsData() { }
    }
}
