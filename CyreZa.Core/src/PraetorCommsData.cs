/*
 * Pooled Ethernet message whose payload lives in a fixed 1400-byte buffer owned by each instance.
 * Bytes exposes that same array, so after an instance is returned its contents may be overwritten
 * by the next user.
 */
using Valvario.Common;
using Valvario.Common.Utils;

namespace CyreZa.Core
{
    public class PraetorCommsData : CommsData<CommsHeaderInfo>
    {
        public static readonly ObjectPool<PraetorCommsData> Pool = ObjectPool<PraetorCommsData>.GetInstance();

        public override ConnectionTypes CommsType => ConnectionTypes.Ethernet;

        private readonly byte[] _data = new byte[1400];
        public override byte[] Bytes => _data;

        public static bool Return(PraetorCommsData commsData)
        {
            return Pool.Return(commsData);
        }

        public PraetorCommsData() { }
    }
}
