/*
 * Holds the process-wide lists of device constants and device signatures and looks entries up in
 * them. CreateDeviceSignatures fills both lists from Factory and must run before any lookup can
 * find an entry. Each lookup returns the first match in list order, or null when none matches.
 */
using Valvario.Common;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;

namespace CyreZa.Core
{
    public static class Devices
    {
        public static List<DeviceConstants> DeviceConstantsList { get; private set; } = new List<DeviceConstants>();
        public static List<IDeviceSignature> DeviceSignatureList { get; private set; } = new List<IDeviceSignature>();

        /// <summary>
        /// Replaces both lists rather than appending, so calling it again discards earlier entries.
        /// </summary>
        public static void CreateDeviceSignatures()
        {
            DeviceConstantsList = Factory.CreateDeviceConstants();
            DeviceSignatureList = Factory.CreateDeviceSignatures();
        }

        public static DeviceConstants? GetDeviceConstants(DeviceTypes deviceType)
        {
            // Matches the stored integer ID against the enum's numeric value.
            return DeviceConstantsList.Find(d => d.ID == (int)deviceType);
        }

        public static IDeviceSignature? GetDeviceSignature(DeviceTypes deviceType, int revision)
        {
            // Every signature in the list must have Device set, since each one is checked until a
            // match is found.
            return DeviceSignatureList.Find(s => s.Device!.DeviceType == deviceType && s.Device.Revision == revision);
        }

        public static IDeviceSignature? GetDeviceSignature(DeviceTypes deviceType, int revision, int baseAddress)
        {
            // Adds the base address to the match, for devices of one type and revision at
            // different addresses.
            return DeviceSignatureList.Find(s => s.Device!.DeviceType == deviceType && s.Device.Revision == revision && s.Device.BaseAddress == baseAddress);
        }
    }
}
