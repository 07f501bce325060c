/*
 * Exposes a fixed key and path, and a string value that callers can read and replace.
 */
namespace CyreZa.Core
{
    public interface IRegistryAccess
    {
        string Key { get; }
        string Path { get; }
        string Value { get; set; }
    }
}
