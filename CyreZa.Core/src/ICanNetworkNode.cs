namespace CyreZa.Core;

/// <summary>
/// A node of a CAN network: the item that owns the messages one device sends or receives.
/// </summary>
public interface ICanNetworkNode : ICanNetworkItem
{
}
