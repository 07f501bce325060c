using System.Globalization;

namespace CyreZa.Core
{
    public static partial class Factory
    {
        /// <summary>
        /// Creates a setting stored under the given path and key of the app's settings store,
        /// reading as <paramref name="fallbackValue"/> until something is written.
        /// </summary>
        public static IStoredConfig CreateStoredConfig(StoragePaths path, string key, string fallbackValue)
        {
            return new StoredConfig(path, key, fallbackValue);
        }
    }

    /// <summary>
    /// One setting of <see cref="Factory.AppConfigStorage"/>; StoragePaths.Root is the store's top
    /// level, every other path the sub-key of its name.
    /// </summary>
    public class StoredConfig : IStoredConfig
    {
        private readonly string _path;
        private readonly string _key;

        public string FallBackValue { get; set; }

        public StoredConfig(StoragePaths path, string key, string fallbackValue)
        {
            _path = path == StoragePaths.Root ? "" : path.ToString();
            _key = key;
            FallBackValue = fallbackValue;
        }

        public string ReadValue() => Factory.AppConfigStorage.Read(_path, _key, FallBackValue);

        public void WriteValue(string value) => Factory.AppConfigStorage.Write(_path, _key, value);

        public void WriteValue(object value) => WriteValue(Convert.ToString(value, CultureInfo.InvariantCulture));

        public int ReadInt(int fallback) => int.TryParse(ReadValue(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        public double ReadDouble(double fallback) => double.TryParse(ReadValue(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        public float ReadFloat(float fallback) => float.TryParse(ReadValue(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        public bool ReadBool(bool fallback) => bool.TryParse(ReadValue(), out var v) ? v : fallback;

        public string ReadString(string fallback)
        {
            var value = ReadValue();
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
