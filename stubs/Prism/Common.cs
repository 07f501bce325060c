// Stands in for Prism (Prism.Common, Prism.Navigation): the key/value store behind navigation and dialog
// parameters, and the one type of Prism.Navigation (the code only imports that namespace).
using System.Collections;

namespace Prism.Common
{
    /// <summary>An ordered list of key/value parameters.</summary>
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        /// <summary>The value of the first entry with the key, or null.</summary>
        public object? this[string key] => _entries.FirstOrDefault(e => e.Key == key).Value;

        /// <summary>Adds an entry.</summary>
        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        /// <summary>Tells whether an entry has the key.</summary>
        public bool ContainsKey(string key) => _entries.Any(e => e.Key == key);

        /// <summary>The value under the key as T, or default(T) when absent or not convertible.</summary>
        public T GetValue<T>(string key)
        {
            return TryGetValue(key, out T value) ? value : default!;
        }

        /// <summary>Gives the value under the key as T; false when absent or not convertible.</summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            value = default!;
            if (!ContainsKey(key))
            {
                return false;
            }

            var raw = this[key];
            if (raw is T typed)
            {
                value = typed;
                return true;
            }
            if (raw is null)
            {
                return default(T) is null;
            }

            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                value = (T)(target.IsEnum ? Enum.Parse(target, raw.ToString()!) : Convert.ChangeType(raw, target));
                return true;
            }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException or ArgumentException)
            {
                return false;
            }
        }

        /// <inheritdoc/>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Prism.Navigation
{
    /// <summary>An object that releases its resources when its view is done with.</summary>
    public interface IDestructible
    {
    }
}
