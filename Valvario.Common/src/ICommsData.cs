/*
 * One poolable unit of link data, holding an ID, a payload, a direction and a timestamp. Its link
 * type is read-only.
 */
namespace Valvario.Common;

public interface ICommsData: IPoolObject
{
    MessageDirections Direction { get; set; }
    TimeSpan TimeStamp { get; set; }
    ConnectionTypes CommsType { get; }
    int Id { get; }
    int Length { get; }
    byte[] Bytes { get; }
}
