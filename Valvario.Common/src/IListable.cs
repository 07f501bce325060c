/*
 * Something with a numeric ID and a label, where both are changed together in a single call.
 */
namespace Valvario.Common;

public interface IListable
{
    int ID { get; }
    string Label { get; }
    void UpdateIdentity(int newID, string newLabel);
}
