/*
 * Identifies a runtime by its target device together with an ID, an abbreviation or both. Equals
 * requires the device to match and then accepts a match on either field, while EqualsAbreviation,
 * EqualsID and EqualsDevice each test one field alone. The two keyed constructors differ only in
 * which field is required; the other defaults to -1 or an empty string.
 */
using Valvario.Common;

namespace CyreZa.Core
{
    public class RuntimeKey : IEquatable<RuntimeKey>
    {
        /// <summary>
        /// With no access modifier this is private, so only the keyed constructors set it; the
        /// parameterless constructor leaves it at the enum's default value.
        /// </summary>
        DeviceTypes TargetDevice { get; set; }
        public int ID { get; set; }
        public string Abreviation { get; set; }

        public RuntimeKey()
        {

        }
        public RuntimeKey(DeviceTypes device, string abreviation, int id = -1)
        {
            TargetDevice = device;
            Abreviation = abreviation;
            ID = id;
        }

        public RuntimeKey(DeviceTypes device, int id, string abreviation = "")
        {
            TargetDevice = device;
            ID = id;
            Abreviation = abreviation;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as RuntimeKey);
        }

        public bool Equals(RuntimeKey? other)
        {
            // Equal when devices match and either the abbreviation or the ID matches. Only the
            // device feeds the hash, so keys that Equals accepts always hash alike.
            return other != null &&
                   TargetDevice == other.TargetDevice &&
                   (Abreviation == other.Abreviation ||
                   ID == other.ID);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(TargetDevice);
        }

        public bool EqualsAbreviation(RuntimeKey? other)
        {
            return other != null && Abreviation == other.Abreviation;
        }
        public bool EqualsID(RuntimeKey? other)
        {
            return other != null && ID == other.ID;
        }

        public bool EqualsDevice(RuntimeKey? other)
        {
            return other != null && TargetDevice == other.TargetDevice;
        }
    }
}
