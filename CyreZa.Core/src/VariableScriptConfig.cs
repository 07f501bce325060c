/*
 * Exposes one script slot's stored settings as read-only flags and values, and lets them be
 * rewritten from a placed script or cleared. Both writers change the struct in place and then go
 * through OnConfigChanged, which raises change notifications and, when asked, sends the new value
 * to the device.
 */
using System.Xml;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// The device's settings for one script slot: whether it runs, how, and where its code starts
    /// in script memory.
    /// </summary>
    public class VariableScriptConfig : VariableStruct<ScriptConfig>
    {
        public bool IsEnabled => (_struct.ConfigFlags & ScriptConfigFlags.IsEnabled) != 0;

        public bool IsThreaded => (_struct.ConfigFlags & ScriptConfigFlags.IsThreaded) != 0;

        public bool IsHighPriority => (_struct.ConfigFlags & ScriptConfigFlags.IsHighPriority) != 0;

        public bool DebugEnabled => (_struct.ConfigFlags & ScriptConfigFlags.DebugEnabled) != 0;

        public int Interval => _struct.Interval;

        public int StackSize => _struct.StackSize;

        public uint DataOffset => _struct.DataOffset;

        public VariableScriptConfig(IValvarioFirmware parent, XmlNode xmlNode) : base(parent, xmlNode, VariableTypes.Script)
        {
        }

        /// <summary>
        /// Fills the slot from a script placed in script memory and marks it enabled.
        /// </summary>
        public void UpdateFromScriptInstance(ScriptInstance script, bool updateDevice)
        {
            if (script is null)
            {
                return;
            }

            // IsEnabled is set every time, so any slot filled from a script reads as enabled; the
            // other flags are added only when the script has them.
            ScriptConfigFlags flags = ScriptConfigFlags.IsEnabled;

            if (script.IsThreaded)
            {
                flags |= ScriptConfigFlags.IsThreaded;
            }

            if (script.IsHighPriority)
            {
                flags |= ScriptConfigFlags.IsHighPriority;
            }

            if (script.DebugEnabled)
            {
                flags |= ScriptConfigFlags.DebugEnabled;
            }

            _struct.ConfigFlags = flags;
            // Interval and stack size are limited to their field ranges before narrowing, e.g. an
            // interval of 300 is stored as 255.
            _struct.Interval = (byte)script.Interval.LimitToRange(0, byte.MaxValue);
            _struct.StackSize = (ushort)script.StackSize.LimitToRange(0, ushort.MaxValue);
            _struct.DataOffset = (uint)script.DataOffset;

            OnConfigChanged(updateDevice);
        }

        /// <summary>
        /// Empties the slot, which also disables it.
        /// </summary>
        public void Clear(bool updateDevice)
        {
            // A default struct has no flags set, so IsEnabled and the other flag properties read
            // false afterwards.
            _struct = new ScriptConfig();
            OnConfigChanged(updateDevice);
        }

        private void OnConfigChanged(bool updateDevice)
        {
            // An empty name signals that every property may have changed, since all of them read
            // from _struct.
            RaisePropertyChanged(string.Empty);
            RaiseValueChangedEvent();

            // With updateDevice false, the change is raised only in the app and is not sent to the
            // device.
            if (updateDevice)
            {
                UpdateDevice();
            }
        }
    }
}
