/*
 * Decodes a device's binary configuration block into a fixed-layout struct of identity, versions,
 * manufacture date, flags and memory sizes. The expected size comes from the struct's marshalled
 * layout, input shorter than that is rejected, and Config hands out a copy of the decoded struct.
 */
using Valvario.Common;
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace CyreZa.Core
{
    /// <summary>
    /// Sequential layout makes the declaration order here the byte order expected in the incoming
    /// data. Reordering or resizing a field changes how every later field is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DeviceConfigInfo
    {
        public ushort ConfigVersion { get; set; }
        public ushort DeviceId { get; set; }
        public ushort VariantId { get; set; }
        public ushort SpareId { get; set; }
        public uint SerialNumber { get; set; }
        public VersionInfo FirmwareVersion { get; set; }
        public VersionInfo BootCodeVersion { get; set; }
        public VersionInfo TopBoardVersion { get; set; }
        public VersionInfo BaseBoardVersion { get; set; }
        public byte ManufactureDay { get; set; }
        public byte ManufactureMonth { get; set; }
        public ushort ManufactureYear { get; set; }
        public uint FeatureFlags { get; set; }
        public uint BuildFlags0 { get; set; }
        public uint BuildFlags1 { get; set; }
        public ushort RuntimesListSize { get; set; }
        public ushort VariablesListSize { get; set; }
        public uint RuntimesCount { get; set; }
        public uint RuntimesDataBufferSize { get; set; }
        public uint VariablesCount { get; set; }
        public uint LoggingMemorySize { get; set; }
        public uint ScriptMemorySize { get; set; }
    }

    public class ValvarioDeviceConfig
    {
        public int ConfigSize => Marshal.SizeOf(typeof(DeviceConfigInfo));

        public DeviceConfigInfo Config => _config;

        public ValvarioDeviceConfig() { }

        public ValvarioDeviceConfig(byte[] data)
        {
            Deserialise(data);
        }

        public bool Deserialise(Span<byte> data)
        {
            // Only a minimum length is enforced. On failure the earlier config is kept, and the
            // byte[] constructor ignores the result, so the config stays at its defaults.
            if (data == null || data.Length < ConfigSize)
            {
                Factory.Logger.Log("Device config data size incorrect",LogLevel.Debug);
                return false;
            }

            _config = ByteConverter.BytesToStruct<DeviceConfigInfo>(data);

            return true;
        }

        private DeviceConfigInfo _config;
    }
}
