/*
 * Keeps two byte buffers the size of the device's script memory: one mirrors device memory and the
 * other holds the packed layout of the scripts in its list. Scripts sit back to back from offset
 * zero in list order, with unused bytes set to 0xFF, and _bytesUsed marks the end of the last
 * script. RefreshFromDevice rebuilds the list by walking the firmware's script configs over the
 * mirrored device bytes. Adding and removing repack the layout first, which renumbers Ids from 1
 * and moves each DataOffset.
 */
using Valvario.Common;
using System;
using System.Collections.Generic;

namespace CyreZa.Core
{
    public class DeviceScriptManager
    {
        /// <summary>
        /// Span over the current array; a span taken before UpdateDeviceStats reallocates still
        /// refers to the old array.
        /// </summary>
        public Span<byte> Data => _scriptMemory;
        public Span<byte> DeviceData => _deviceMemory;
        public int Size => _scriptMemory.Length;
        public int BytesUsed => _bytesUsed;
        public int BytesFree => _scriptMemory.Length - _bytesUsed;
        public List<ScriptInstance> Scripts => _scripts;
        public DeviceScriptSystemStats DeviceSystemStats => _deviceSystemStats;

        readonly List<ScriptInstance> _scripts = new List<ScriptInstance>(32);
        readonly IValvarioDevice _device;

        DeviceScriptSystemStats _deviceSystemStats;

        byte[] _scriptMemory;
        byte[] _deviceMemory;

        int _bytesUsed = 0;

        public DeviceScriptManager(IValvarioDevice device)
        {
            this._device = device;

            _scriptMemory = new byte[device.ScriptMemorySize];
            _deviceMemory = new byte[device.ScriptMemorySize];

            // Starts the script buffer in the 0xFF erased state; the device buffer starts as
            // zeros.
            this.EraseAll();
        }

        /// <summary>
        /// Integer hash that spreads structured serial numbers into well-mixed key values.
        /// </summary>
        private static uint GenerateKey(uint serial)
        {
            uint ConstA = 0x008ACB03;
            uint hash = serial;
            hash = ((hash >> 16) ^ hash) * ConstA;
            hash = ((hash >> 16) ^ hash) * ConstA;
            hash = ((hash >> 16) ^ hash);
            return hash;
        }


        /// <summary>
        /// Stores the reported stats and reallocates both buffers only when the reported size
        /// differs from the device buffer length, which discards their earlier contents.
        /// </summary>
        public void UpdateDeviceStats(ref DeviceScriptSystemStats stats)
        {
            _deviceSystemStats = stats;
            if (_deviceSystemStats.MemorySize != _deviceMemory.Length)
            {
                _deviceMemory = new byte[_deviceSystemStats.MemorySize];
                _scriptMemory = new byte[_deviceSystemStats.MemorySize];
            }
        }

        /// <summary>
        /// Copies bytes from the address onward and stops at the end of device memory; for example,
        /// with 100 bytes of memory, address 96 and an 8-byte block copy 4 bytes and return 4.
        /// </summary>
        public int UpdateDeviceMemory(int address, Span<byte> block)
        {
            int count = 0;

            for (int i = 0; i < block.Length; i++)
            {
                int pos = address + i;

                if (pos >= _deviceMemory.Length)
                    break;

                _deviceMemory[address + i] = block[i];
                count++;
            }
            return count;
        }


        /// <summary>
        /// Leaves everything unchanged when the device or its firmware is null or not an
        /// IValvarioFirmware; otherwise clears the list before loading.
        /// </summary>
        public void RefreshFromDevice()
        {
            IValvarioFirmware? firmware = _device?.Firmware as IValvarioFirmware;

            if (firmware == null)
                return;

            _scripts.Clear();
            _bytesUsed = 0;

            Array.Copy(_deviceMemory, _scriptMemory, _deviceMemory.Length);

            // Disabled configs and configs with no positive stack size hold no script bytes, so
            // they are skipped without moving the offset.
            foreach (VariableScriptConfig cfg in firmware.ScriptConfigs)
            {
                if (!cfg.IsEnabled)
                    continue;

                if (cfg.StackSize <= 0)
                    continue;

                // Each script is read from the mirrored bytes starting at the running offset, so
                // scripts of 40 and 24 bytes are read from offsets 0 and 40 and end with BytesUsed
                // at 64.
                ScriptInstance? script = ScriptInstance.LoadFromVariable(cfg, _deviceMemory.AsSpan(_bytesUsed));

                // Ends the walk; scripts already added stay in the list, and _bytesUsed stays
                // counted.
                if (script == null)
                    return; //opps!

                // The loaded script's own offset must match the running offset, which requires the
                // device to store its scripts packed in config order.
                if (script.DataOffset != _bytesUsed)
                {
                    Factory.Logger.Log("Script memory layout invalid!");
                    return; //opps!
                }
                script.Id = _scripts.Count + 1;
                _scripts.Add(script);

                _bytesUsed += script.Size;
            }
        }

        /// <summary>
        /// Only the script buffer and the list are reset; the device mirror keeps its bytes.
        /// </summary>
        public void EraseAll()
        {
            _scriptMemory.Fill(0xFF);
            _bytesUsed = 0;
            _scripts.Clear();
        }

        public bool AddFromFile(string? filePath = null)
        {
            //make sure everything is packed and ready
            RefreshScriptLayout();

            ScriptInstance? script = ScriptInstance.LoadFromFile(filePath);

            if (script == null)
                return false;

            if (script.Size > BytesFree)
            {
                Factory.Dialogs.Notify("Load Script", $"Script too large to load into remaining storage. \nFile size = {script.Size}, free memory = {BytesFree}", "", "#FF000000", "OK", 0);
                return false;
            }

            if (AddScriptToMemory(script))
            {
                _scripts.Add(script);
                return true;
            }

            return false;
        }

        public bool RemoveScript(ScriptInstance script)
        {
            if (!_scripts.Remove(script))
                return false;

            // Repacking moves every later script down to close the gap and gives the remaining
            // scripts Ids from 1 in list order.
            RefreshScriptLayout();
            return true;
        }


        /// <summary>
        /// Places the script at the current end of the layout and advances _bytesUsed by one per
        /// byte copied, so it ends at DataOffset plus Size.
        /// </summary>
        private bool AddScriptToMemory(ScriptInstance script)
        {
            script.DataOffset = _bytesUsed;

            if (script.Size > BytesFree)
                return false;

            for (int i = 0; i < script.Size; i++)
            {
                _scriptMemory[script.DataOffset + i] = script.Data[i];
                _bytesUsed++;
            }

            return true;
        }

        private void RefreshScriptLayout()
        {
            // Every byte past the packed scripts stays 0xFF after this.
            _scriptMemory.Fill(0xFF);
            _bytesUsed = 0;

            int id = 1;

            foreach (ScriptInstance script in _scripts)
            {
                script.Id = id++;
                AddScriptToMemory(script);
            }
        }
    }
}
