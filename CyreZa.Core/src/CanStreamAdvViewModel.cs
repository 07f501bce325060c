/*
 * Presents and edits one CAN stream of the connected device, whose parameters come from a shared
 * firmware pool of CAN parameters. Frames are keyed by multiplex ID. OnNavigatedTo takes the
 * stream index, label variable and DLC and sequential-ID variables from the navigation parameters,
 * then ShowCanStream rebuilds the frames from every pool parameter whose ParentStreamId matches.
 * The commands change that frame dictionary and the multiplexer and checksum parameters, then
 * republish the frames through RefreshFrames, while ApplyRequired marks edits not yet sent to the
 * device. Streams are exported to and imported from a password-protected zip holding one XML
 * entry, and OnLoaded and OnUnloaded must be called as a pair to attach and detach event handlers.
 */
using CyreZa.Core.Languages;

using Valvario.Common;

using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Xml;

namespace CyreZa.Core
{
    // ------------------------------------------------
    // Contains objects used to display CAN stream list:

    public class CanStreamAdvViewModel : TuningNavBase
    {
        /// <summary>
        /// Both services are read from Factory when the instance is built, so later replacements in
        /// Factory are not seen by this view model.
        /// </summary>
        private readonly IDialogs _dialogs = Factory.Dialogs;
        private readonly IRegionManager _regionManager = Factory.Regions;

        private bool _listBoxIsFocused = false;
        /// <summary>
        /// Stays -1 until navigation supplies an index; CanAddParameters reports false while it is
        /// negative.
        /// </summary>
        private int _streamIndex = -1;
        /// <summary>
        /// Cached counts filled only by CalculateCanUsed and shown through ParameterStatsString, so
        /// they are stale until that method runs.
        /// </summary>
        private int _parametersUsed = 0;
        private int _parametersTotal = 0;
        private bool _helpIsVisible = true;
        private IVariableString _streamLabel;
        /// <summary>
        /// Firmware variable ID of the stream label, set to -1 in OnNavigatedTo when no navigation
        /// item is passed; ShowCanStream resolves it to _streamLabel.
        /// </summary>
        private int _streamLabelVarId = -1;
        private ICanParameter _selectedParameter = null;
        private ICanParameter _multiplexerParameter = null;
        private ICanParameter? _checksumParameter = null;
        private bool _applyRequired = false;
        /// <summary>
        /// Snapshot rebuilt by RefreshFrames from the sorted dictionary, so its order is ascending
        /// multiplex ID; DeleteFrame and AddFrame pick frames by position in it.
        /// </summary>
        private ObservableCollection<CanStreamFrameViewModel>? _visibleFrames = null;

        // Contains references to all available frames in stream:
        private readonly SortedDictionary<int, CanStreamFrameViewModel> _streamFrames = [];
        private CanStreamFrameViewModel _selectedFrame;

        /// <summary>
        /// Both references are set in OnNavigatedTo; while null, StreamSequentialId reads false,
        /// StreamDlcMode reads 0, and their setters write nothing.
        /// </summary>
        private IVariableReference? _varSequentialId;
        private IVariableReference? _varDlc;

        /// <summary>
        /// Written as the Version attribute on export and used as the default when an imported file
        /// lacks that attribute.
        /// </summary>
        private const double CAN_EXPORT_VERSION = 1.0d;

        /// <summary>
        /// Choice lists for the DLC selector: 9 entries for classic CAN and 16 when the firmware
        /// reports CAN FD support, as chosen by DlcOptions.
        /// </summary>
        public static string[] DlcOptionsStd = ["0", "1", "2", "3", "4", "5", "6", "7", "8"];
        public static string[] DlcOptionsFd = ["0", "1", "2", "3", "4", "5", "6", "7", "8", "12 (FD)", "16 (FD)", "20 (FD)", "24 (FD)", "32 (FD)", "48 (FD)", "64 (FD)"];

        /// <summary>
        /// The commands are created without CanExecute predicates, so they stay enabled and each
        /// handler does its own guard checks.
        /// </summary>
        public CanStreamAdvViewModel()
        {
            CommandToggleHelp = new DelegateCommand(ToggleHelpView);
            CommandAddFrame = new DelegateCommand(AddFrame);
            CommandDeleteFrame = new DelegateCommand(DeleteFrame);
            CommandClearFrames = new DelegateCommand(ClearFrames);
            CommandEditStreamLabel = new DelegateCommand(EditStreamLabel);
            CommandChangeFrameId = new DelegateCommand(ChangeSelectedFrameId);
            CommandExportStream = new DelegateCommand(ExportStream);
            CommandImportStream = new DelegateCommand(ImportStream);
            CommandAddParameter = new DelegateCommand(AddParameter);
            CommandDeleteParameter = new DelegateCommand(DeleteParameter);
            CommandClearParameters = new DelegateCommand(ClearParameters);
            CommandApplyStreamChanges = new DelegateCommand(ApplyStreamChanges);
        }

        /// <summary>
        /// Adds an empty frame whose ID is one above the highest existing ID, e.g. frames 0, 1 and
        /// 4 give a new frame 5.
        /// </summary>
        private void AddFrame()
        {
            if (!CanAddFrames)
            {
                // Not available.
                return;
            }

            // Checking for other frames with multiplex index:
            int nextFrameId = GetNextFrameId();
            // GetNextFrameId caps its result at 255, so when 255 is already taken the capped ID
            // collides here and the user is told instead.
            if (_streamFrames.ContainsKey(nextFrameId))
            {
                _dialogs.Notify("Add CAN Frame", $"CAN frame with ID:{nextFrameId} already exists.", "", "#FF000000", "OK", 0);
                return;
            }

            CanStreamFrameViewModel frame = new(StreamIndex, nextFrameId, StreamDlcMode);
            _streamFrames?.TryAdd(frame.MultiplexId, frame);
            // Recomputed after the add because reaching two frames is what makes a multiplexer
            // parameter necessary.
            SetMultiplexerParam();
            RefreshFrames();
            ApplyRequired = true;
            if (StreamFrames?.Count > 0)
            {
                // The last item of the ascending list is the highest ID, which is the frame just
                // added.
                SelectedFrame = StreamFrames?[StreamFrames.Count - 1];
            }
        }

        /// <summary>
        /// Scans the visible list for the highest multiplex ID; starting from -1 means an empty
        /// stream yields 0.
        /// </summary>
        private int GetNextFrameId()
        {
            int nextId = -1;
            foreach (var frame in StreamFrames)
            {
                if (frame.MultiplexId > nextId)
                {
                    nextId = frame.MultiplexId;
                }
            }
            nextId++;

            // Bounded to 0..255, the same range ChangeSelectedFrameId accepts for a manual ID.
            return nextId.LimitToRange(0, 255);
        }

        /// <summary>
        /// Removes the selected frame after confirmation and selects its previous neighbour; the
        /// multiplexer and checksum checks below run even when the user cancels.
        /// </summary>
        private void DeleteFrame()
        {
            if (SelectedFrame == null)
            {
                return;
            }

            if (_dialogs.AskQuestion("Delete CAN Frame", StringsGeneral.DeleteFrameFromStream, "OK", "Cancel"))
            {
                // The position is taken before removal, so after the rebuild deleting index 2 of
                // four frames selects index 1, and deleting index 0 selects the new first frame.
                int selectedIdx = _visibleFrames.IndexOf(SelectedFrame);
                // The frame's parameters are cleared while the frame is still in the dictionary,
                // before it is dropped.
                SelectedFrame.ClearParameters();
                _streamFrames?.Remove(SelectedFrame.MultiplexId);
                RefreshFrames();
                if (StreamFrames.Count > 0)
                {
                    SelectedFrame = StreamFrames[selectedIdx > 0 ? selectedIdx - 1 : 0];
                }
                else
                {
                    SelectedFrame = null;
                }
                ApplyRequired = true;
            }

            SetMultiplexerParam();

            // When there are no frames left, clear checksum:
            if (StreamFrames.Count < 1)
            {
                ClearChecksumParameter();
            }
        }

        /// <summary>
        /// Parameterless overload so the command can bind to it; it always asks the user first.
        /// </summary>
        private void ClearFrames()
        {
            ClearFrames(false);
        }

        /// <summary>
        /// silent=true skips the confirmation; ImportStream uses it to empty the stream before
        /// loading a file.
        /// </summary>
        private void ClearFrames(bool silent = false)
        {
            if (silent || _dialogs.AskQuestion("Clear Frames", StringsGeneral.ClearFramesFromStream, "OK", "Cancel"))
            {
                foreach (var frame in _streamFrames.Values)
                {
                    frame.ClearParameters();
                    frame.ParentStreamId = 0;
                    frame.MultiplexId = 0;
                    ApplyRequired = true;
                }
                // The dictionary is emptied only after every frame had its parameters cleared and
                // its stream and multiplex IDs zeroed.
                _streamFrames.Clear();
                RefreshFrames();
                SetMultiplexerParam();
                // With no frames left the checksum parameter is released through the no-frame
                // path, which only clears the property.
                ClearChecksumParameter();
                SelectedFrame = null;
            }
        }

        /// <summary>
        /// Each frame recalculates with the current DLC mode, then a new collection replaces
        /// StreamFrames so bindings receive a fresh list rather than incremental changes.
        /// </summary>
        private void RefreshFrames()
        {
            foreach (var frame in _streamFrames.Values)
            {
                frame.Refresh(StreamDlcMode);
            }

            StreamFrames = new ObservableCollection<CanStreamFrameViewModel>(_streamFrames.Values);
            RaisePropertyChanged("StreamHasFrames");
            // CanImport and CanExport are computed from the dictionary, so they are re-raised
            // whenever the frame list is rebuilt.
            RaisePropertyChanged("CanImport");
            RaisePropertyChanged("CanExport");
        }

        /// <summary>
        /// Lets the user retype the selected frame's multiplex ID within 0..255, ignoring an
        /// unchanged ID and refusing one another frame already uses.
        /// </summary>
        private void ChangeSelectedFrameId()
        {
            if (SelectedFrame == null)
            {
                return;
            }

            int newFrameId = (int)_dialogs.DirectEntryNumeric("Change CAN Frame ID", "", SelectedFrame.MultiplexId, 0, 255);
            if(newFrameId == SelectedFrame.MultiplexId)
            {
                // No change needed at all
                return;
            }

            if (_streamFrames.ContainsKey(newFrameId))
            {
                _dialogs.Notify("Change CAN Frame ID", $"CAN Frame with ID: {newFrameId} already exists.", "", "#FF000000", "OK", 0);
                return;
            }

            // After the ID change the whole view is rebuilt from the firmware, which also clears
            // ApplyRequired and the selected parameter.
            SelectedFrame.MultiplexId = newFrameId;
            ShowCanStream();
        }

        /// <summary>
        /// Returns the first pool parameter with IsAvailable set, or null after telling the user
        /// the limit is reached; it is also null when the device firmware is not an
        /// IValvarioFirmware, so every caller must handle null.
        /// </summary>
        private ICanParameter GetNextAvailableCanParameter()
        {
            ICanParameter canParameter = null;
            if (_appController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
            {
                foreach (var param in firmware.CANParameters)
                {
                    if (param.IsAvailable)
                    {
                        canParameter = param;
                        break;
                    }
                }
            }

            if (canParameter == null)
            {
                _dialogs.Notify("Get Next CAN Parameter", StringsGeneral.CanParameterLimitReached, "", "#FF000000", "OK", 0);
            }

            return canParameter;
        }

        /// <summary>
        /// A multiplexer parameter is kept only with two or more frames and sequential IDs off;
        /// e.g. one frame, or three frames with StreamSequentialId true, releases it and reloads
        /// the stream.
        /// </summary>
        private void SetMultiplexerParam()
        {
            if (_streamFrames?.Count < 2 || StreamSequentialId)
            {
                // Not needed.
                if (MultiplexerParameter != null)
                {
                    _multiplexerParameter?.Reset();
                    MultiplexerParameter = null;
                    ShowCanStream();
                }
                return;
            }

            // The first frame (lowest multiplex ID) is the source of an existing multiplexer
            // parameter; only when it has none is a new one taken from the pool.
            ICanParameter canParameter = _streamFrames?.Values?.First()?.MultiplexerParameter;
            if (canParameter == null)
            {
                canParameter = GetNextAvailableCanParameter();
                if (canParameter == null)
                {
                    return;
                }
                canParameter.Reset(null, StreamIndex, -1, true);
            }
            MultiplexerParameter = canParameter;
            CalculateCanUsed();
            // An empty property name tells bindings that every property may have changed.
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Reuses the first frame's checksum parameter or claims a free one and marks it as a
        /// checksum, then reloads the stream.
        /// </summary>
        private void AddChecksumParameter()
        {
            ICanParameter canParameter = _streamFrames?.Values?.First()?.ChecksumParameter;
            if (canParameter == null)
            {
                canParameter = GetNextAvailableCanParameter();
                if (canParameter == null)
                {
                    return;
                }
                canParameter.Reset(null, StreamIndex, -1, false);
                canParameter.ParameterType = CanParameterType.Checksum;
            }
            ChecksumParameter = canParameter;
            // The reload runs SetChecksumParameter, so after it ChecksumParameter is read back
            // from the first frame rather than kept from the assignment above.
            ShowCanStream();
        }

        /// <summary>
        /// With no frames only the property is cleared; otherwise the first frame's checksum
        /// parameter is reset before the stream is reloaded.
        /// </summary>
        private void ClearChecksumParameter()
        {
            if (_streamFrames.Count < 1)
            {
                ChecksumParameter = null;
                return;
            }

            var f = _streamFrames?.Values?.First();
            ICanParameter? canParameter = f?.ChecksumParameter;
            if (canParameter != null)
            {
                canParameter?.Reset();
                ChecksumParameter = null;
            }
            ShowCanStream();
        }

        /// <summary>
        /// Mirrors the first frame's checksum parameter into ChecksumParameter without claiming or
        /// resetting anything.
        /// </summary>
        private void SetChecksumParameter()
        {
            if (_streamFrames?.Count < 1)
            {
                ChecksumParameter = null;
            }
            else
            {
                ChecksumParameter = _streamFrames?.Values?.First()?.ChecksumParameter;
            }
            RaisePropertyChanged("ChecksumEnabled");
        }

        /// <summary>
        /// Claims a free pool parameter, asks the user for a runtime from the list for this
        /// stream's direction, and binds the parameter to the selected frame.
        /// </summary>
        private void AddParameter()
        {
            if (SelectedFrame == null)
            {
                return;
            }

            ICanParameter canParameter = GetNextAvailableCanParameter();
            if (canParameter != null)
            {
                var enumList = _appController.CurrentDevice?.Firmware?.Runtimes?.GetRuntimeList(IsRxStream);
                if (enumList != null)
                {
                    int selected_runtime = (int)_dialogs.SelectValue(StringsGeneral.SelectRuntime, enumList, 0);
                    // Index 0 of the selection is treated as no choice, in which case the claimed
                    // parameter is left untouched.
                    if (selected_runtime > 0)
                    {
                        ICanParameter lastParam = SelectedFrame?.FindLastParameterOnFrame();
                        if (lastParam != null)
                        {
                            // When the frame already has parameters, the new one is reset from the
                            // last of them before its channel is set.
                            canParameter.Reset(lastParam);
                        }
                        canParameter.ChannelId = selected_runtime;
                        // The OR keeps ApplyRequired set once any earlier edit has set it,
                        // whatever AddParameter returns.
                        ApplyRequired |= SelectedFrame.AddParameter(canParameter);
                        SelectedCanParameter = canParameter;
                    }
                }
            }
            // Statistics are refreshed even when nothing was added.
            CalculateCanUsed();
        }

        /// <summary>
        /// Frees the selected parameter (Reset puts it back on no stream) after the user agrees.
        /// </summary>
        private void DeleteParameter()
        {
            if (SelectedFrame == null || SelectedCanParameter == null)
            {
                return;
            }

            if (_dialogs.AskQuestion("Delete Parameter", StringsGeneral.DeleteParameterFromFrame, "OK", "Cancel"))
            {
                // Unlike ClearParameters, this path also rebuilds the frame list so the frame
                // reflects the removed parameter.
                SelectedCanParameter.Reset();
                SelectedCanParameter = null;
                RefreshFrames();
                ApplyRequired = true;
            }
            CalculateCanUsed();
        }

        /// <summary>
        /// Frees every parameter of the selected frame after the user agrees.
        /// </summary>
        private void ClearParameters()
        {
            if (SelectedFrame == null)
            {
                return;
            }

            if (_dialogs.AskQuestion("Clear Parameters", StringsGeneral.ClearParametersFromFrame, "OK", "Cancel"))
            {
                SelectedFrame.ClearParameters();
                SelectedCanParameter = null;
                ApplyRequired = true;
            }
            CalculateCanUsed();
        }

        /// <summary>
        /// Sends every parameter of this stream to the device again.
        /// </summary>
        private void ApplyStreamChanges()
        {
            // Walks the whole pool and pushes every parameter bound to this stream; ApplyRequired
            // is cleared afterwards without checking the individual writes.
            if (_appController.CurrentDevice?.Firmware is not IValvarioFirmware firmware)
            {
                return;
            }

            foreach (var param in firmware.CANParameters)
            {
                if (param.ParentStreamId == StreamIndex)
                {
                    param.UpdateDevice();
                }
            }
            ApplyRequired = false;
        }

        private void ToggleHelpView()
        {
            HelpIsVisible = !HelpIsVisible;
        }

        /// <summary>
        /// Does nothing without a label variable; a null result from the text entry is taken as
        /// cancel.
        /// </summary>
        private void EditStreamLabel()
        {
            if (_streamLabel == null)
            {
                return;
            }

            string newLabel = _dialogs.DirectEntryText(_streamLabel.Label, "", _streamLabel.DisplayValueString, _streamLabel.MaxLength);
            if (newLabel != null)
            {
                StreamLabel = newLabel;
            }
        }

        /// <summary>
        /// Reads the pool-wide used and total counts from VariableCanParameterConfig and raises
        /// every property that depends on them.
        /// </summary>
        private void CalculateCanUsed()
        {
            _parametersUsed = VariableCanParameterConfig.UsedParameters;
            _parametersTotal = VariableCanParameterConfig.TotalParameters;

            RaisePropertyChanged("ParameterStatsString");
            RaisePropertyChanged("CanAddParameters");
            RaisePropertyChanged("CanAddFrames");
            RaisePropertyChanged("StreamHasFrames");
        }

        /// <summary>
        /// Rebuilds all state from the firmware: frames are created only for multiplex IDs used by
        /// at least one parameter of this stream, so a frame without parameters does not survive a
        /// reload.
        /// </summary>
        private void ShowCanStream()
        {
            SelectedCanParameter = null;
            _streamLabel = null;
            ApplyRequired = false;
            _streamFrames.Clear();
            if (_appController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
            {
                _supportsCanFd = firmware.SupportsCanFd;
                foreach (var param in firmware.CANParameters)
                {
                    if (param.ParentStreamId == _streamIndex)
                    {
                        // Each matching parameter caches its state before it is grouped into a
                        // frame.
                        param.CacheState();

                        int mulId = param.MultiplexedId;
                        if (!_streamFrames.ContainsKey(mulId))
                        {
                            CanStreamFrameViewModel frame = new(StreamIndex, mulId, StreamDlcMode);
                            _streamFrames?.TryAdd(mulId, frame);
                        }
                    }
                }

                var variable = firmware.FindVariableByID(_streamLabelVarId);
                _streamLabel = variable as IVariableString;
            }

            // Frames must be rebuilt before SetChecksumParameter, which reads its value from the
            // first frame.
            RefreshFrames();
            SetChecksumParameter();
            CalculateCanUsed();
            ShowHelp();
            RaisePropertyChanged(string.Empty);

            // Always select first frame:
            if (SelectedFrame == null && StreamFrames.Count > 0)
            {
                SelectedFrame = StreamFrames[0];
            }
        }

        public bool Developer
        {
            get => AppConfig.DeveloperMode;
        }

        /// <summary>
        /// FrameChanged is a static event, so the handler added here keeps this instance reachable
        /// until OnUnloaded removes it.
        /// </summary>
        public void OnLoaded()
        {
            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
            CanStreamFrameViewModel.FrameChanged += OnCanFrameChanged;
        }

        public void OnUnloaded()
        {
            _appController.NewDeviceLoaded -= OnNewDeviceLoaded;
            CanStreamFrameViewModel.FrameChanged -= OnCanFrameChanged;
        }

        /// <summary>
        /// Raised from the SelectedFrame setter on every assignment, including null.
        /// </summary>
        public event EventHandler<CanStreamFrameViewModel>? SelectedFrameLayoutChanged;

        /// <summary>
        /// Merges a frame's pending-apply flag into ApplyRequired with OR, so a frame can set the
        /// flag but never clear it.
        /// </summary>
        private void OnCanFrameChanged(object sender, CanStreamFrameViewModel e)
        {
            if (e != null)
            {
                ApplyRequired |= e.ApplyRequired;
                CalculateCanUsed();
            }
        }

        #region Properties
        // ------------------------------------------------
        // Properties

        public ICanParameter MultiplexerParameter
        {
            get => _multiplexerParameter;
            set
            {
                SetProperty(ref _multiplexerParameter, value);
                // HasMultiplexerParam has no backing field of its own, so its change is raised
                // here.
                RaisePropertyChanged("HasMultiplexerParam");
            }
        }

        public bool HasMultiplexerParam
        {
            get => _multiplexerParameter != null;
        }

        public ICanParameter ChecksumParameter
        {
            get => _checksumParameter;
            set
            {
                SetProperty(ref _checksumParameter, value);
                // HasChecksumParam has no backing field of its own, so its change is raised here.
                RaisePropertyChanged("HasChecksumParam");
            }
        }

        public bool HasChecksumParam
        {
            get => _checksumParameter != null;
        }

        public bool StreamHasLabel
        {
            get => _streamLabel != null;
        }

        /// <summary>
        /// Shows a fixed fallback text when no label variable exists; the setter then writes
        /// nothing but still raises the change.
        /// </summary>
        public string StreamLabel
        {
            get
            {
                if (_streamLabel != null)
                {
                    return _streamLabel.DisplayValueString;
                }
                return "Label Data Not Found!";
            }
            set
            {
                _streamLabel?.SetString(value);
                RaisePropertyChanged("StreamLabel");
            }
        }

        /// <summary>
        /// Uses the selected frame's label when a frame is selected, otherwise a generic title.
        /// </summary>
        public string FrameLayoutTitle
        {
            get
            {
                if (_selectedFrame != null)
                    return $"{_selectedFrame.Label} {StringsGeneral.Layout}";
                else
                    return StringsGeneral.FrameLayout;
            }
        }

        public bool CanSetLabel
        {
            get => _streamLabel != null;
        }

        /// <summary>
        /// Falls back to 16 characters when no label variable is loaded.
        /// </summary>
        public int MaxLabelLength
        {
            get => _streamLabel != null ? _streamLabel.MaxLength : 16;
        }

        public int StreamIndex
        {
            get => _streamIndex;
            set
            {
                SetProperty(ref _streamIndex, value);
            }
        }

        /// <summary>
        /// The setter is protected; RefreshFrames is the path that replaces this collection.
        /// </summary>
        public ObservableCollection<CanStreamFrameViewModel> StreamFrames
        {
            get => _visibleFrames;
            protected set
            {
                SetProperty(ref _visibleFrames, value);
            }
        }

        public bool ListBoxIsFocused
        {
            set
            {
                SetProperty(ref _listBoxIsFocused, value);
            }
            get => _listBoxIsFocused;
        }

        /// <summary>
        /// False while the collection is null or empty.
        /// </summary>
        public bool StreamHasFrames
        {
            get => StreamFrames?.Count > 0;
        }

        public string ParameterStatsString
        {
            get => $"{StringsGeneral.CANParametersUsed}: {_parametersUsed}/{_parametersTotal}";
        }

        public bool HelpIsVisible
        {
            get => _helpIsVisible;
            set
            {
                SetProperty(ref _helpIsVisible, value);
            }
        }

        public ICanParameter? SelectedCanParameter
        {
            get => _selectedParameter;
            set
            {
                SetProperty(ref _selectedParameter, value);
            }
        }

        /// <summary>
        /// Computed on every read by scanning the firmware channel variables through
        /// IsStreamOnRxChannel.
        /// </summary>
        public bool IsRxStream
        {
            get => IsStreamOnRxChannel(_streamIndex);
        }

        public bool ApplyRequired
        {
            get => _applyRequired;
            set
            {
                SetProperty(ref _applyRequired, value);
            }
        }

        public bool ShowApplyButton
        {
            // Constant false, so the apply button is never shown through this binding.
            get => false;
        }

        public bool CanAddFrames
        {
            // A null collection compares as false, so frames cannot be added before the first
            // RefreshFrames.
            get => StreamFrames?.Count < 254;
        }

        public bool CanAddParameters
        {
            // Requires a free pool parameter and a non-negative stream index.
            get => VariableCanParameterConfig.AvailableParameters > 0 && StreamIndex >= 0;
        }

        public CanStreamFrameViewModel SelectedFrame
        {
            get => _selectedFrame;
            set
            {
                // The event and title change are raised even when SetProperty finds the value
                // unchanged.
                SetProperty(ref _selectedFrame, value);
                SelectedFrameLayoutChanged?.Invoke(this, _selectedFrame);
                RaisePropertyChanged("FrameLayoutTitle");
            }
        }

        private bool _supportsCanFd;
        public bool AllowCanFd
        {
            get => _supportsCanFd;
        }

        public bool StreamSequentialId
        {
            // Any display value above 0 counts as enabled; with no variable reference it reads
            // false.
            get => (int)(_varSequentialId?.DisplayValue ?? 0) > 0;
            set
            {
                _varSequentialId?.UpdateRawValue(value ? 1 : 0);
                // Turning sequential IDs on releases the multiplexer parameter; turning them off
                // may claim one when two or more frames exist.
                SetMultiplexerParam();
                RefreshFrames();
                RaisePropertyChanged("StreamSequentialId");
            }
        }

        public string[] DlcOptions
        {
            get => AllowCanFd ? DlcOptionsFd : DlcOptionsStd;
        }

        public int StreamDlcMode
        {
            // Reads the DLC variable's display value as an int, 0 when the variable is missing.
            get => (int)(_varDlc?.DisplayValue ?? 0);
            set
            {
                _varDlc?.UpdateRawValue(value);
                RaisePropertyChanged("StreamDlcMode");
                // Frames are refreshed so each one recalculates with the new DLC mode.
                RefreshFrames();
            }
        }

        public bool ChecksumAvailable
        {
            // Constant true, so ChecksumEnabled depends only on whether a checksum parameter is
            // set.
            get => true;
        }

        /// <summary>
        /// Setting true claims or reuses a checksum parameter; setting false releases it; both
        /// paths reload the stream.
        /// </summary>
        public bool ChecksumEnabled
        {
            get => ChecksumAvailable && ChecksumParameter != null;
            set
            {
                if (value)
                {
                    AddChecksumParameter();
                }
                else
                {
                    ClearChecksumParameter();
                }
                RaisePropertyChanged("ChecksumEnabled");
            }
        }

        public bool CanImport
        {
            get => true;
        }
        public bool CanExport
        {
            // Export is offered only when the first frame (lowest multiplex ID) has parameters,
            // although ExportStream writes every parameter of the stream.
            get => (_streamFrames.Count > 0 && _streamFrames.Values.First().Parameters.Count > 0);
        }
        #endregion

        #region Commands

        public DelegateCommand CommandAddFrame { get; }
        public DelegateCommand CommandDeleteFrame { get; }
        public DelegateCommand CommandClearFrames { get; }

        public DelegateCommand CommandAddParameter { get; }
        public DelegateCommand CommandDeleteParameter { get; }
        public DelegateCommand CommandClearParameters { get; }

        public DelegateCommand CommandToggleHelp { get; }

        public DelegateCommand CommandEditStreamLabel { get; }
        public DelegateCommand CommandApplyStreamChanges { get; }

        public DelegateCommand CommandChangeFrameId { get; }

        public DelegateCommand CommandExportStream { get; }
        public DelegateCommand CommandImportStream { get; }
        #endregion

        #region Navigation
        // ------------------------------------------------
        // Navigation stuffs.

        private void ShowHelp()
        {
            NavigationParameters navParams = new();
            navParams.Add("HelpTitle", StringsGeneral.Help + ": " + StringsGeneral.UserCANStream);
            navParams.Add("HelpKey", "CANUserStream");
            _regionManager.RequestNavigate("RegionHelpCANStream", "HelpView", navParams);
        }

        /// <summary>
        /// Returns false for any stream ID of 0 or below; otherwise checks channels 1..16 on CAN
        /// buses 0 and 1.
        /// </summary>
        public static bool IsStreamOnRxChannel(int streamId)
        {
            if (streamId <= 0)
            {
                return false;
            }

            int cans = 2;
            int chCount = 16;

            if (Factory.AppController.CurrentDevice.Firmware is IValvarioFirmware firmware)
            {
                for (int canId = 0; canId < cans; canId++)
                {
                    for (int chId = 1; chId <= chCount; chId++)
                    {
                        string varNameTX = $"Can{canId}ChConfig{chId}";
                        var varTx = firmware.FindVariableByName(varNameTX);
                        if (varTx != null)
                        {
                            // A channel qualifies when bit 0 of its config value is clear; e.g.
                            // Can1ChConfig3 = 0x02 with Can1ChMode3 = 5 makes stream 5 return
                            // true.
                            if (((byte)varTx.RawValue & 0x01) <= 0)
                            {
                                // Is Tx - find streamId:
                                string varNameId = $"Can{canId}ChMode{chId}";
                                var varId = firmware.FindVariableByName(varNameId);
                                if (varId.RawValue == streamId)
                                {
                                    return true;
                                }

                            }
                        }
                    }
                }
            }
            return false;
        }

        private void ExportStream()
        {
            // When the label has no data the default name uses the stream index, e.g.
            // CAN_Stream_3; without a label variable StreamLabel returns its fallback text, which
            // then becomes the file name.
            string fileName = StreamLabel.HasData(false) ? StreamLabel : $"CAN_Stream_{StreamIndex}";
            if (Factory.Files.CanStreamFile.SaveFileDialog(fileName))
            {
                ExportStream(Factory.Files.CanStreamFile.FullPath);
            }
        }

        /// <summary>
        /// Builds the XML in memory, then hands the stream to FileHandler to write an encrypted zip
        /// entry named CAN_Stream.xml at the path.
        /// </summary>
        private void ExportStream(string filePath)
        {
            if (filePath == null)
            {
                return;
            }

            if (Factory.AppController.CurrentDevice.Firmware is not IValvarioFirmware firmware)
            {
                return;
            }

            Factory.Logger.Log($"Writing CAN Stream to file: {filePath}", LogLevel.Verbose);

            XmlWriter xmlWriter = null;
            MemoryStream memoryStream = null;
            bool success = false;
            try
            {
                // Create XML:
                memoryStream = new MemoryStream();
                // CloseOutput=false lets the writer be closed while the memory stream stays open
                // for the zip step.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    CloseOutput = false,
                    Async = true,
                };

                xmlWriter = XmlWriter.Create(memoryStream, settings); 
                
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("ValvarioCanStream");
                // The stream settings are stored as root attributes so ImportStream can reapply
                // them before reading the parameters.
                xmlWriter.WriteAttributeString("Version", CAN_EXPORT_VERSION.ToString());
                xmlWriter.WriteAttributeString("Index", StreamIndex.ToString());
                xmlWriter.WriteAttributeString("Label", StreamLabel);
                xmlWriter.WriteAttributeString("DLC", StreamDlcMode.ToString());
                xmlWriter.WriteAttributeString("IsRxStream", IsStreamOnRxChannel(StreamIndex).ToString());
                xmlWriter.WriteAttributeString("SequentialId", StreamSequentialId.ToString());
                xmlWriter.WriteAttributeString("Checksum", ChecksumEnabled.ToString());
                xmlWriter.WriteStartElement("Parameters");
                
                foreach (var param in firmware.CANParameters)
                {
                    if (param.ParentStreamId == StreamIndex)
                    {
                        // Each parameter bound to this stream writes its own XML element inside
                        // the Parameters element.
                        param.ExportToXml(ref xmlWriter);
                    }
                }

                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();

                // Closing flushes the remaining buffered XML into the memory stream before it is
                // encrypted.
                xmlWriter.Close();

                success = FileHandler.EncryptStreamToZip(filePath, memoryStream, "CAN_Stream.xml", FileHandler.GetZipPassword());
            }
            catch (Exception ex)
            {
                Factory.Logger.Log(ex, LogLevel.Error);
                // An exception is only logged; the failure dialog below is reached only when the
                // zip step returns false.
                return;
            }
            finally
            {
                xmlWriter?.Dispose();
                memoryStream?.Close();
                memoryStream?.Dispose();
            }

            if (success)
            {
                Factory.Logger.Log("CAN Stream written to file.", LogLevel.Success);
            }
            else
            {
                Factory.Dialogs.Notify("Export CAN Stream", "Failed to export CAN Stream.", okText: "OK");
            }
        }

        /// <summary>
        /// Asks for a file, confirms overwriting when the stream already has frames, then imports
        /// and reports the result by log and dialog.
        /// </summary>
        private void ImportStream()
        {
            Factory.Logger.Log("Importing CAN Stream", LogLevel.Verbose);

            if (Factory.Files.CanStreamFile.OpenFileDialog())
            {
                // This will erase our current stream, confirm this action to user before we do something stupid:
                if (StreamFrames.Count > 0)
                {
                    if (!Factory.Dialogs.AskQuestion("Import CAN Stream", "Importing a CAN Stream will overwrite the current stream. Do you want to continue?", "Yes", "No"))
                    {
                        Factory.Logger.Log("CAN Stream import cancelled by user.", LogLevel.Verbose);
                        return; // User cancelled import operation.
                    }
                }

                var filePath = Factory.Files.CanStreamFile.FullPath;
                if (filePath != null)
                {
                    if (ImportStream(filePath))
                    {
                        Factory.Logger.Log("CAN Stream imported successfully.", LogLevel.Success);
                    }
                    else
                    {
                        Factory.Logger.Log("Failed to import CAN Stream.", LogLevel.Error);
                        Factory.Dialogs.Notify("Import CAN Stream", "Failed to import CAN Stream.", okText: "OK");
                    }
                }
            }
        }

        /// <summary>
        /// The current frames are cleared silently before the file is read, and the parameters are
        /// always bound to the current StreamIndex; the file's Index attribute is not read.
        /// </summary>
        private bool ImportStream(string filePath)
        {
            if (filePath == null)
            {
                return false;
            }

            if (Factory.AppController.CurrentDevice.Firmware is not IValvarioFirmware firmware)
            {
                return false;
            }

            Factory.Logger.Log($"Importing CAN Stream from file: {filePath}", LogLevel.Verbose);
            bool success = false;

            ClearFrames(true);

            Stream? stream = FileHandler.DecryptStreamFromZip(filePath, "CAN_Stream.xml", FileHandler.GetZipPassword());
            if (stream == null)
            {
                return false;
            }

            try
            {
                var doc = new XmlDocument();
                // Stream attributes are applied through the property setters, so the label, DLC
                // and sequential-ID values are written to the device variables and trigger their
                // side effects.
                doc.Load(stream);
                var canNode = doc.SelectSingleNode("ValvarioCanStream");
                if (canNode == null)
                {
                    Factory.Logger.Log("Failed to find CAN Stream node in XML.", LogLevel.Error);
                    return false;
                }
                var version = XMLParser.AttributeToDouble(canNode, "Version", CAN_EXPORT_VERSION);
                StreamLabel = XMLParser.AttributeToString(canNode, "Label");
                StreamDlcMode = XMLParser.AttributeToInt(canNode, "DLC");
                var isRxStream = XMLParser.AttributeToBool(canNode, "IsRxStream");
                StreamSequentialId = XMLParser.AttributeToBool(canNode, "SequentialId");
                var checksum = XMLParser.AttributeToBool(canNode, "Checksum");
                var parametersXml = canNode.SelectSingleNode("Parameters");
                if (parametersXml == null)
                {
                    return false;
                }
                var parameterNodes = parametersXml.SelectNodes("Parameter");
                if (parameterNodes == null)
                {
                    return false;
                }
                foreach (XmlNode parameterNode in parameterNodes)
                {
                    // Each Parameter node claims the next free pool parameter; when the pool runs
                    // out the user is told, the remaining nodes are skipped, and the import still
                    // reports success.
                    var param = GetNextAvailableCanParameter();
                    if (param == null)
                    {
                        Factory.Dialogs.Notify("Import CAN Stream", "Not enough available CAN Parameters to import stream.", okText: "OK");
                        break;
                    }

                    param.ImportFromXml(parameterNode, StreamIndex);
                }
                success = true;
            }
            catch (Exception ex)
            {
                Factory.Logger.Log(ex, LogLevel.Error);
            }
            finally
            {
                stream.Close();
                stream.Dispose();
            }
            // The view is rebuilt from the firmware after parsing or after an exception, but the
            // early returns inside the try skip this rebuild.
            ShowCanStream();
            return success;
        }

        /// <summary>
        /// Both variable references are reset first, then taken from the first variable group of
        /// the navigation item by bit mask: 0x0F selects the DLC variable and 0x80 the
        /// sequential-ID variable.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            _varDlc = null;
            _varSequentialId = null;
            if (navigationContext.Parameters.TryGetValue("NavItem", out ITuningNavigationItem navItem))
            {
                _streamLabelVarId = navItem.LabelVariableID;
                if (navItem.VariablesGroups.Count > 0)
                {
                    foreach (var varRef in navItem.VariablesGroups[0].VariablesForDisplay)
                    {
                        if (varRef.BitMask == 0x0F)
                        {
                            _varDlc = varRef;
                        }
                        else if (varRef.BitMask == 0x80)
                        {
                            _varSequentialId = varRef;
                        }
                    }
                }
            }
            else
            {
                _streamLabelVarId = -1;
            }

            if (navigationContext.Parameters.TryGetValue("Index", out int index))
            {
                StreamIndex = index;
            }
            else
            {
                // A missing index falls back to stream 0 and is logged as an error.
                StreamIndex = 0;
                Factory.Logger.Log("Failed to get index of CAN Stream to display", LogLevel.Error);
            }

            // InitView runs before ShowCanStream so the rebuild works on the freshly initialised
            // view.
            InitView();
            ShowCanStream();
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
        }

        private void OnNewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            // The device event may arrive on another thread; the reload runs through the
            // UI dispatcher.
            Factory.RunDispatcherActionAndWait(() =>
            {
                // The navigation item is cleared and the view rebuilt for the new device, with the
                // calling thread waiting until the dispatcher has run it.
                MasterNavItem = null;
                InitView();
                ShowCanStream();
            });
        }
        #endregion Navigation
    }
}
