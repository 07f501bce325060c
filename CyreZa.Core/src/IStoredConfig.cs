/*
 * Describes one stored configuration entry that is read and written as a string, with typed reads
 * that each take a fallback value, and static path properties shared across implementations.
 */
namespace CyreZa.Core
{
    public interface IStoredConfig
    {
        string ReadValue();
        void WriteValue(string value);
        void WriteValue(object value);

        string FallBackValue { get; set; }
        int ReadInt(int fallback);
        double ReadDouble(double fallback);
        string ReadString(string fallback);
        float ReadFloat(float fallback);
        bool ReadBool(bool fallback);

        public static string RootPath { get; }
        public static string ViewsPath { get; }
        public static string PathsPath { get; }
    }
}
