/*
 * Polls the current device's diagnostic trouble code registers and shows which of the firmware's
 * error codes are active. The constructor discovers the registers once, then the timer is created
 * but not started. OnLoaded updates once and starts the 500 ms timer. Each tick posts a rebuild to
 * the dispatcher, which maps every error code to a register bit. OnUnloaded stops polling.
 */
using Valvario.Common;
using Valvario.Common.MVVM;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace CyreZa.Core
{
    public class DtcViewModel : BindableBase
    {
        private const int DtcPollIntervalMs = 500;
        private readonly System.Timers.Timer        _dtcPollTimer;
        /// <summary>
        /// Kept in index order, so position N holds runtime DtcRegN; the code-to-register mapping
        /// depends on this.
        /// </summary>
        private List<IRuntime> _dtcRegisters = new List<IRuntime>();
        private const int BitsPerDtcRegister = 32;
        private ObservableCollection<ErrorCode> _activeDtcList = new ObservableCollection<ErrorCode>();

        public ObservableCollection<ErrorCode> ActiveDtcList
        {
            get => _activeDtcList;
            set => SetProperty(ref _activeDtcList, value);
        }

        public DelegateCommand CommandClearDtcs { get; }

        public DtcViewModel()
        {
            CommandClearDtcs = new DelegateCommand(ClearDeviceErrorCodes);

            _dtcRegisters.Clear();
            _activeDtcList.Clear();

            _dtcPollTimer = new System.Timers.Timer(DtcPollIntervalMs);
            _dtcPollTimer.Elapsed += OnDtcPollTimerElapsed;

            var firmware = Factory.AppController.CurrentDevice?.ValvarioFirmware;
            if (firmware != null)
            {
                int regIndex = 0;
                // Probes DtcReg0, DtcReg1 and so on, and stops at the first name that is missing,
                // so a gap ends discovery. Without a current device at construction the list stays
                // empty and no code is ever shown active.
                while (true)
                {
                    var runtime = firmware.Runtimes.FindRuntime($"DtcReg{regIndex}");
                    if (runtime == null) break;
                    _dtcRegisters.Add(runtime);
                    regIndex++;
                }
            }
        }

        private void UpdateActiveDtcList()
        {
            var errorCodes = Factory.AppController.CurrentDevice?.ValvarioFirmware?.ErrorCodes;
            // A new collection is built on every pass and swapped in whole, rather than the bound
            // list being edited.
            var activeDtcs = new ObservableCollection<ErrorCode>();

            if (errorCodes != null)
            {
                foreach (var errorCode in errorCodes)
                {
                    // Each register holds 32 codes; code 37, for example, maps to register 1, bit
                    // 5.
                    int registerIndex = errorCode.Code / BitsPerDtcRegister;
                    int bitIndex     = errorCode.Code % BitsPerDtcRegister;

                    // Negative codes are skipped because truncating division would give -1 / 32 =
                    // 0 and a remainder of -1. Codes beyond the discovered registers are ignored.
                    if (errorCode.Code >= 0 && registerIndex < _dtcRegisters.Count)
                    {
                        uint regValue = (uint)_dtcRegisters[registerIndex].RawValue;
                        if (ByteConverter.BitRead(regValue, bitIndex) != 0)
                            activeDtcs.Add(errorCode);
                    }
                }
            }

            ActiveDtcList = activeDtcs; // Automatically raises PropertyChanged, triggering UI update
        }

        private void ClearDeviceErrorCodes()
        {
            // Does nothing without a current device; the list only changes on a later poll.
            Factory.AppController.CurrentDevice?.ClearErrorCodes();
        }

        private void OnDtcPollTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer runs on a worker thread; the bound list is rebuilt on the UI dispatcher.
            Factory.RunDispatcherAction(UpdateActiveDtcList);
        }

        /// <summary>
        /// When DTC screen is shown, initialize values from firmware and start polling
        /// </summary>
        public void OnLoaded()
        {
            UpdateActiveDtcList();
            // Updating once before starting the timer fills the screen at once instead of after
            // the first 500 ms interval.
            _dtcPollTimer.Start();
        }

        /// <summary>
        /// When navigated away, stop polling
        /// </summary>
        public void OnUnloaded()
        {
            _dtcPollTimer.Stop();
        }
    }
}
