/*
 * Backs a view that edits one CAN stream of the loaded device firmware: the frames assigned to it,
 * the parameters inside each frame, the shared multiplex position and the stream's label.
 * Navigation supplies the stream index, and ShowCANStream rebuilds the frame list from the
 * firmware frames whose StreamIndex matches it. Frames and parameters come from shared firmware
 * pools, where a StreamIndex or ParentFrameId of 0 marks an entry as free, and usage counts come
 * from static counters on CanFrame and CANParameter. Edits change only the in-memory objects and
 * set ApplyRequired; ApplyStreamChanges writes them to the device on a background task, and
 * leaving the view either applies or discards them. OnLoaded and OnUnloaded must be called in
 * pairs because the handlers attach to static events.
 */
using CyreZa.Core.Languages;
using Valvario.Common;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CyreZa.Core;

public class CANStreamViewModel : TuningNavBase
{
    private IDialogs                                _dialogs;
    private IRegionManager                          _regionManager;
    private bool                                    _listBoxIsFocused  = false;
    /// <summary>
    /// Usage counts are copied from the static pool counters by CalculateCANUsed, and only then
    /// read by the two stats strings, so the strings are only as fresh as its last call.
    /// </summary>
    private int                                     _framesUsed        = 0;
    private int                                     _framesTotal       = 0;
    private int                                     _parametersUsed    = 0;
    private int                                     _parametersTotal   = 0;
    private CanFrame?                               _selectedFrame     = null;
    private ICanParameter?                          _selectedParameter = null;
    private ObservableCollection<CanFrame>?         _streamFrames      = null;
    private int                                     _frameIDPos        = 0;
    private IVariableString?                         _streamLabel       = null;
    private bool                                    _helpIsVisible     = true;
    /// <summary>
    /// Starts at -1, meaning no stream is shown yet; CanAddFrames and CanAddParameters stay false
    /// while it is negative.
    /// </summary>
    private int                                     _streamIndex       = -1;
    private bool                                    _isRxStream        = false;
    /// <summary>
    /// Set by any edit to a frame, parameter or multiplex position, and cleared only after an apply
    /// or a discard; OnNavigatedFrom reads it to decide whether to ask the user.
    /// </summary>
    private bool                                    _applyRequired     = false;
    /// <summary>
    /// Raised on every SelectedFrame assignment, carrying the new frame, which may be null.
    /// </summary>
    public  event EventHandler<CANFrameEventArgs>?  SelectedFrameLayoutChanged;

    public string    FrameLayoutTitle
    {
        get
        {
            if (_selectedFrame != null)
                return _selectedFrame.Label + " " + StringsGeneral.Layout;
            return StringsGeneral.FrameLayout;
        }
    }

    public bool      Developer
    {
        get
        {
            return AppConfig.DeveloperMode;
        }
    }

    public ObservableCollection<CanFrame>?      StreamFrames
    {
        get
        {
            return _streamFrames;
        }

        set
        {
            SetProperty( ref _streamFrames, value );
        }
    }

    public int      StreamIndex
    {
        get
        {
            return _streamIndex;
        }

        set
        {
            SetProperty( ref _streamIndex, value );
        }
    }

    public bool     ListBoxIsFocused
    {
        get
        {
            return _listBoxIsFocused;
        }

        set
        {
            SetProperty( ref _listBoxIsFocused, value );
        }
    }

    public bool     StreamHasFrames
    {
        get
        {
            if (StreamFrames != null)
            {
                if (StreamFrames.Count > 0 )
                    return true;
            }
            return false;
        }
    }

    public string   FrameStatsString
    {
        get
        {
            string usedTitle = StringsGeneral.CANFramesUsed;
            return $"{usedTitle}: {_framesUsed}/{_framesTotal}";
        }
    }

    public string   ParameterStatsString
    {
        get
        {
            string paramsTitle = StringsGeneral.CANParametersUsed;
            return $"{paramsTitle}: {_parametersUsed}/{_parametersTotal}";
        }
    }

    public string   StreamLabel
    {
        get
        {
            // Without a label variable in the firmware this shows fixed fallback text, and
            // CanSetLabel is false, so the editor is disabled.
            if (_streamLabel != null)
                return _streamLabel.DisplayValueString;
            else
                return "Label Data Not Found!";
        }

        set
        {
            // The value is written into the firmware string variable; with no variable it is
            // dropped, yet the change is still raised so the view re-reads the fallback.
            if (_streamLabel != null)
                _streamLabel.SetString( value );
            RaisePropertyChanged( nameof( StreamLabel ) );
        }
    }

    public bool     CanSetLabel
    {
        get
        {
            if (_streamLabel != null)
                return true;
            else
                return false;
        }
    }

    public int MaxLabelLength
    {
        get
        {
            if (_streamLabel != null)
                return _streamLabel.MaxLength;
            else
                return 16;
        }
    }

    public   DelegateCommand                CommandAddFrame                 { get; }
    public   DelegateCommand                CommandDeleteFrame              { get; }
    public   DelegateCommand                CommandClearFrames              { get; }
    public   DelegateCommand                CommandAddParameter             { get; }
    public   DelegateCommand                CommandDeleteParameter          { get; }
    public   DelegateCommand                CommandClearParameters          { get; }
    public   DelegateCommand                CommandToggleHelp               { get; }
    public   DelegateCommand                CommandEditStreamLabel          { get; }
    public   DelegateCommand                CommandApplyStreamChanges       { get; }

    public  CanFrame?       SelectedFrame
    {
        get
        {
            return _selectedFrame;
        }

        set
        {
            // The event and FrameLayoutTitle notification run even when SetProperty finds the
            // value unchanged.
            SetProperty( ref _selectedFrame, value );
            SelectedFrameLayoutChanged?.Invoke( this, new CANFrameEventArgs( _selectedFrame ) );
            RaisePropertyChanged( nameof( FrameLayoutTitle ) );
        }
    }

    public int  FrameIDPos
    {
        get
        {
            return _frameIDPos;
        }

        set
        {
            // The value passes through LimitToRange(0, 9) before it is stored, and the stored
            // value is then pushed to every frame of the stream, because all frames in one stream
            // share one multiplex position.
            SetProperty( ref _frameIDPos, value.LimitToRange(0, 9) );
            foreach (CanFrame f in StreamFrames)
            {
                f.MultiplexPos  = _frameIDPos;
                // OR keeps ApplyRequired set once any frame reports a pending change; a frame that
                // reports none cannot clear it.
                ApplyRequired  |= f.ApplyRequired;
            }
        }
    }

    public bool CanAddFrames
    {
        get
        {
            // Both the free-frame count in the shared pool and a valid stream index are needed; an
            // index of -1 from a failed navigation disables adding.
            if (CanFrame.AvailableFrames > 0 && _streamIndex >= 0)
                return true;
            return false;
        }
    }

    public bool CanAddParameters
    {
        get
        {
            if (CANParameter.AvailableParameters > 0 && _streamIndex >= 0)
                return true;
            return false;
        }
    }

    public bool HelpIsVisible
    {
        get
        {
            return _helpIsVisible;
        }
        set
        {
            SetProperty( ref _helpIsVisible, value );
        }
    }

    public ICanParameter?   SelectedCANParameter
    {
        get
        {
            return _selectedParameter;
        }

        set
        {
            SetProperty( ref _selectedParameter, value );
        }
    }

    public bool IsRxStream
    {
        get
        {
            return _isRxStream;
        }
        set
        {
            // Plain assignment with no change notification; the value is read by AddParameter to
            // pick the runtime list.
            _isRxStream = value;
        }
    }

    public bool ApplyRequired
    {
        get
        {
            return _applyRequired;
        }
        set
        {
            SetProperty( ref _applyRequired, value );
        }
    }

    public CANStreamViewModel(IDialogs dialog, IRegionManager regionManager)
    {
        //  Store region manager
        _regionManager                  = regionManager;

        //  Set dialog service store
        _dialogs                        = dialog;

        CommandAddFrame                 = new DelegateCommand( AddFrame );
        CommandDeleteFrame              = new DelegateCommand( DeleteFrame );
        CommandClearFrames              = new DelegateCommand( ClearFrames );
        CommandAddParameter             = new DelegateCommand( AddParameter );
        CommandDeleteParameter          = new DelegateCommand( DeleteParameter );
        CommandClearParameters          = new DelegateCommand( ClearParameters );
        CommandToggleHelp               = new DelegateCommand( ToggleHelpView );
        CommandEditStreamLabel          = new DelegateCommand( EditStreamLabel );
        CommandApplyStreamChanges       = new DelegateCommand( ApplyStreamChanges );
    }

    private void ToggleHelpView()
    {
        HelpIsVisible = !HelpIsVisible;
    }

    private void ShowCANStream()
    {
        //  Clear stream frames collection
        StreamFrames = new ObservableCollection<CanFrame>();
        // Clears state from a previously shown stream before the list is rebuilt, so a stale label
        // or parameter never survives a stream or device change.
        SelectedCANParameter = null;
        _streamLabel = null;
        // Reset here so that only frames reporting changes through the FrameIDPos setter below can
        // set it again.
        ApplyRequired = false;

        //  Get the firmware
        if (_appController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
        {
            // Set to true whenever firmware is present; this is the value AddParameter passes to
            // GetRuntimeList.
            IsRxStream = true;

            //  Cache CAN Parameter/Channel State before frames
            foreach (ICanParameter canParam in firmware.CANParameters)
            {
                // Parameter state is cached before any frame loads its variables, as the existing
                // comment requires; frames loaded first would work from uncached parameter state.
                canParam.CacheState();
            }

            //  Find the frames belonging to this stream
            int lowIndex = -1;
            foreach (CanFrame cf in firmware.CANFrames)
            {
                // Every frame in the firmware reloads its variables, not only the frames of this
                // stream, so the StreamIndex test below reads current values.
                cf.LoadFrameVariables();
                if (cf.StreamIndex == StreamIndex)
                {
                    cf.FindParameters(firmware);
                    StreamFrames.Add(cf);
                    // lowIndex takes the MultiplexPos of the first matching frame in firmware
                    // order, not the smallest one; if no frame matches it stays -1 and goes to
                    // FrameIDPos, whose setter limits it to the range 0 to 9.
                    if (lowIndex < 0)
                        lowIndex = cf.MultiplexPos;
                }
            }

            FrameIDPos = lowIndex;

            // The label variable is located by abbreviation, e.g. stream 2 looks for "LblCANStr2";
            // if none matches, _streamLabel stays null and the label falls back.
            string labelVar = $"LblCANStr{StreamIndex}";
            _streamLabel = firmware.Variables.Find((IVariable v) => v is IVariableString && v.Abbreviation == labelVar) as IVariableString;
        }

        CalculateCANUsed();

        ShowHelp();

        RaisePropertyChanged( nameof(StreamHasFrames) );
        RaisePropertyChanged( nameof(CanSetLabel) );
        RaisePropertyChanged( nameof(StreamLabel) );
        RaisePropertyChanged( nameof(MaxLabelLength) );
        RaisePropertyChanged( nameof(FrameIDPos) );

        //  Select first frame
        if( SelectedFrame == null && StreamFrames.Count > 0 )
            SelectedFrame = StreamFrames[0];
    }

    private void ShowHelp()
    {
        //  Show help in the help region
        NavigationParameters helpParams = new NavigationParameters();
        helpParams.Add("HelpTitle", $"{StringsGeneral.Help}: {StringsGeneral.UserCANStream}");
        helpParams.Add("HelpKey", "CANUserStream");
        // Passes the title and help key as navigation parameters to HelpView in the stream's help
        // region.
        _regionManager.RequestNavigate("RegionHelpCANStream", "HelpView", helpParams);
    }

    private void CalculateCANUsed()
    {
        //  Update frame and parameter usage counts for display
        //  above the view.
        _framesUsed         = CanFrame.UsedFrames;
        // These counters are static, so the figures cover every stream of the firmware, not just
        // this one.
        _framesTotal        = CanFrame.TotalFrames;
        _parametersUsed     = CANParameter.UsedParameters;
        _parametersTotal    = CANParameter.TotalParameters;

        // CanAddParameters and CanAddFrames depend on the pool counts, so they are re-raised with
        // the stats.
        RaisePropertyChanged( nameof(CanAddParameters) );
        RaisePropertyChanged( nameof(CanAddFrames) );
        RaisePropertyChanged( nameof(FrameStatsString) );
        RaisePropertyChanged( nameof(ParameterStatsString) );
        RaisePropertyChanged( nameof(StreamHasFrames) );
    }

    private void AddFrame()
    {
        if (!CanAddFrames)
            return;
         
        //  Find an unused frame, use it to build selected frame
        CanFrame? frame = null;
        if (_appController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
        {
            foreach (CanFrame f in firmware.CANFrames)
            {
                // A StreamIndex of 0 marks a frame as free, which means stream index 0 can never
                // own frames; the first free frame in firmware order is taken.
                if (f.StreamIndex == 0)
                {
                    frame = f;
                    break;
                }
            }
        }

        if (frame != null)
        {
            //  Link CAN Frame Variables
            frame.StreamIndex   = StreamIndex;
            frame.MultiplexPos  = FrameIDPos;
            // GetNextFrameID reads StreamFrames before the new frame is added, so the frame's own
            // old MultiplexID does not affect the result.
            frame.MultiplexID   = GetNextFrameID();
            StreamFrames.Add( frame );
            RaisePropertyChanged( nameof(StreamFrames) );
            RaisePropertyChanged( nameof(StreamHasFrames) );
            SelectedFrame   = frame;
            CalculateCANUsed();
        }

        // Set even when no free frame was found, since the guard above only checks the pool count.
        ApplyRequired = true;

        //  Select the last frame in the list
        if (StreamFrames.Count > 0)
            SelectedFrame       = StreamFrames[StreamFrames.Count - 1];
    }

    private int GetNextFrameID()
    {
        // Starting at -1 makes an empty stream yield 0; for frames with IDs 0 and 3 the highest is
        // 3 and the result is 4, then passed through LimitToRange(0, 255).
        int usedId = -1;

        //  Find highest used ID
        foreach (CanFrame f in StreamFrames)
        {
            if (f.MultiplexID > usedId)
                usedId = f.MultiplexID;
        }

        //  Increment and return
        usedId++;
        return usedId.LimitToRange(0, 255);
    }

    private void DeleteFrame()
    {
        if (SelectedFrame == null)
            return;

        // Nothing changes unless the user confirms; the counts below are refreshed either way.
        if (_dialogs.AskQuestion("Delete Frame", StringsGeneral.DeleteFrameFromStream, "OK", "Cancel" ))
        {
            //  Clear parameters from frame
            SelectedFrame.ClearParameters();

            //  Remove variables from frame
            SelectedFrame.StreamIndex   = 0;
            SelectedFrame.MultiplexID   = 0;
            SelectedFrame.MultiplexPos  = 0;

            StreamFrames?.Remove( SelectedFrame );
            // Cleared before the list is checked, so when no frames remain the selection stays
            // null and SelectedFrameLayoutChanged reports a null frame.
            SelectedFrame = null;

            ApplyRequired = true;

            //  Select new last item
            if (StreamFrames.Count > 0)
                SelectedFrame = StreamFrames[StreamFrames.Count - 1];

            RaisePropertyChanged( nameof(StreamFrames) );
            RaisePropertyChanged( nameof(StreamHasFrames) );
        }

        CalculateCANUsed();
    }

    /// <summary>
    /// Each frame is released by resetting its stream fields to 0, the same marker AddFrame uses to
    /// find free frames. Its parameters are cleared first, as DeleteFrame does.
    /// </summary>
    private void ClearFrames()
    {
        if (_dialogs.AskQuestion("Clear Frames", StringsGeneral.ClearFramesFromStream, "OK", "Cancel" ))
        {
            foreach (CanFrame f in StreamFrames)
            {
                //  Clear parameters from frame
                f.ClearParameters();

                //  Remove variables from frame
                f.StreamIndex   = 0;
                f.MultiplexID   = 0;
                f.MultiplexPos  = 0;

                ApplyRequired = true;
            }
            StreamFrames.Clear();
        }

        CalculateCANUsed();

        RaisePropertyChanged( nameof(StreamFrames)    );
        RaisePropertyChanged( nameof(StreamHasFrames) );
        SelectedFrame = null;
        ApplyRequired = true;
    }

    private void AddParameter()
    {
        if (SelectedFrame == null)
            return;

        //  Find an unused parameter, add it to the selected frame
        ICanParameter? parameter = null;
        if (_appController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
        {
            foreach (ICanParameter p in firmware.CANParameters)
            {
                // A ParentFrameId of 0 marks a parameter as unassigned; the first one in firmware
                // order is used.
                if (p.ParentFrameId == 0)
                {
                    parameter = p;
                    break;
                }
            }
        }

        if (parameter != null)
        {
            var availableRuntimes = _appController.CurrentDevice?.Firmware?.Runtimes?.GetRuntimeList( IsRxStream );
            if (availableRuntimes != null)
            {
                // SelectValue returns the chosen list index, or a non-int when the user cancels,
                // in which case nothing is assigned.
                int?  userSelect = (int?)_dialogs.SelectValue( StringsGeneral.SelectRuntime, availableRuntimes );
                if (userSelect is int selectedIndex)
                {
                    // Index 0 is never accepted as a channel; DeleteParameter uses ChannelId 0 to
                    // release a parameter, so an assigned one must hold a positive id.
                    if (selectedIndex > 0)
                    {
                        parameter.ChannelId = selectedIndex;
                        // The frame's result is ORed in, so a call that reports no change leaves
                        // an existing pending apply in place.
                        ApplyRequired |= SelectedFrame.AddParameter( parameter );
                        SelectedCANParameter = parameter;
                    }
                }
            }
        }

        CalculateCANUsed();
    }

    private void DeleteParameter()
    {
        if (SelectedCANParameter == null)
            return;
        if (SelectedFrame == null)
            return;
        // Returns unless a parameter and a frame are selected and a device with firmware is
        // loaded.
        var device = ApplicationController.GetInstance().CurrentDevice;
        if (device is null)
            return;
        IFirmware? firmware = device.Firmware;
        if (firmware is null)
            return;

        if (_dialogs.AskQuestion("Delete Parameter", StringsGeneral.DeleteParameterFromFrame, "OK", "Cancel" ))
        {
            // The channel is reset to 0 before removal, so the parameter reads as unassigned after
            // RemoveParameter.
            SelectedCANParameter.ChannelId = 0;
            ApplyRequired |= SelectedFrame.RemoveParameter( SelectedCANParameter );

            SelectedCANParameter = null;
        }
    }

    private void ClearParameters()
    {
        if (SelectedFrame == null)
            return;

        if (_dialogs.AskQuestion("Clear Parameters", StringsGeneral.ClearParametersFromFrame, "OK", "Cancel" ))
        { 
            //  Remove parameters from frame
            SelectedFrame.ClearParameters();
            SelectedCANParameter = null;
            ApplyRequired = true;
        }
    }

    private void EditStreamLabel()
    {
        if (_streamLabel == null)
            return;

        // The dialog starts from the current display value and caps input at the variable's
        // MaxLength; a null result means the user cancelled.
        string? newValue = _dialogs.DirectEntryText(_streamLabel.Label, "", _streamLabel.DisplayValueString, _streamLabel.MaxLength);

        // Assigning through StreamLabel writes the firmware variable and raises the change.
        if (newValue != null)
            StreamLabel = newValue;
    }

    public void ShowVariableProperties(IVariableReference varRef)
    {
        _dialogs.ShowVariableProperties(varRef.Variable);
    }

    private void ApplyStreamChanges()
    {
        // Returns unless the loaded firmware is an IValvarioFirmware, since only that type exposes
        // CANFrames and CANParameters.
        IFirmware? device = _appController.CurrentDevice?.Firmware;

        if (device is null || device is not IValvarioFirmware firmware)
            return;

        Factory.Logger.Log( "Applying stream changes...", LogLevel.Informative );

        Factory.Dialogs.ShowWaitingDialog( StringsGeneral.ApplyingStreamChanges, WaitingDialogTypes.ApplyingCanStream.ToString(), "Cancel" );

        // Every frame and parameter in the firmware is written, not only those of this stream, so
        // pending edits made under other streams are written too.
        Factory.Task.Run(() =>
        {
            //  Update frames
            foreach( CanFrame frame in firmware.CANFrames )
            {
                frame.UpdateDevice();
            }

            //  Update parameters
            foreach( ICanParameter param in firmware.CANParameters )
            {
                param.UpdateDevice();
            }

            //  Sleep for 0.5 sec
            Thread.Sleep( 500 );

        }).Await(() =>
        {
            //  Close dialog
            Factory.Dialogs.CloseWaitingDialog( WaitingDialogTypes.ApplyingCanStream.ToString(), ButtonResult.OK );
            // Cleared in the continuation, after all writes have run, so the apply prompt stays
            // active while the write is in progress.
            ApplyRequired = false;

            Factory.Logger.Log( "Stream changes applied.", LogLevel.Informative );
        });
    }

    private void DiscardStreamChanges()
    {
        // Reloading every frame from its variables and discarding parameter edits returns the
        // in-memory objects to the firmware's current values.
        if (_appController.CurrentDevice?.Firmware is IValvarioFirmware firmware)
        {
            //  Update frames
            foreach( CanFrame frame in firmware.CANFrames )
            {
                frame.LoadFrameVariables();
            }

            //  Update parameters
            foreach( ICanParameter param in firmware.CANParameters )
            {
                param.DiscardChanges();
            }
        }

        ApplyRequired = false;
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
        base.OnNavigatedTo(navigationContext);

        int index = -1;

        try
        {
            // A missing or non-int Index throws here, is logged, and leaves index at -1, which
            // disables adding frames and parameters.
            index = (int)navigationContext.Parameters["Index"]!;
        }
        catch (Exception)
        {
            Factory.Logger.Log("Failed to get index of CAN Stream to display", LogLevel.Error);
        }

        StreamIndex = index;

        // InitView runs before ShowCANStream, the same order used on a device change.
        InitView();
        ShowCANStream();
    }

    private void OnCANFrameChanged( object? sender, CANFrameEventArgs e )
    {
        if (e.Frame != null)
        {
            // Any frame in the firmware triggers this, and its own ApplyRequired is ORed in, so a
            // frame outside this stream can also turn ApplyRequired on.
            ApplyRequired |= e.Frame.ApplyRequired;
            CalculateCANUsed();
        }
    }

    private void OnCANParameterValueChanged( object? sender, VariableEventArgs e )
    {
        ICanParameter? param = e.Variable as ICanParameter;

        if (param == null)
            return;

        foreach( CanFrame frame in StreamFrames )
        {
            // Only parameters whose ParentFrameId matches the Index of a frame in this stream
            // count as a change to it.
            if ( param.ParentFrameId == frame.Index )
            {
                //  Stream changed ... show apply button
                ApplyRequired = true;
                break;
            }
        }
    }

    public override void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // The question is asked only when ApplyRequired is true; answering Discard, or having
        // nothing to apply, takes the discard path, so in-memory edits never outlive the view.
        if (ApplyRequired && _dialogs.AskQuestion( "Apply Required", StringsGeneral.ApplyChangesToCANStream, StringsGeneral.Apply, StringsGeneral.Discard ))
        {
            ApplyStreamChanges();
        }
        else
        {
            DiscardStreamChanges();
        }
        base.OnNavigatedFrom(navigationContext);
    }

    public void OnLoaded()
    {
        // CANParameter.CANParameterValueChanged and CanFrame.FrameChanged are static, so they keep
        // this view model reachable until OnUnloaded detaches the handlers.
        CANParameter.CANParameterValueChanged   += new EventHandler<VariableEventArgs>(OnCANParameterValueChanged);
        CanFrame.FrameChanged                   += new EventHandler<CANFrameEventArgs>(OnCANFrameChanged);

        _appController.NewDeviceLoaded          += new EventHandler<DeviceEventArgs>(_master_NewDeviceLoaded);
    }

    public void OnUnloaded()
    {
        // Removal with a new delegate works because delegates compare equal when they share the
        // same target and method.
        _appController.NewDeviceLoaded          -= new EventHandler<DeviceEventArgs>(_master_NewDeviceLoaded);
        CANParameter.CANParameterValueChanged   -= new EventHandler<VariableEventArgs>(OnCANParameterValueChanged);
        CanFrame.FrameChanged                   -= new EventHandler<CANFrameEventArgs>(OnCANFrameChanged);
    }

    private void _master_NewDeviceLoaded(object? sender, DeviceEventArgs e)
    {
        // Runs on the dispatcher and waits, because the rebuild replaces collections and
        // properties bound to the view.
        Factory.RunDispatcherActionAndWait(() =>
        {
            MasterNavItem = null;

            InitView();
            // The stream is rebuilt for the same StreamIndex against the newly loaded device's
            // firmware.
            ShowCANStream();
        });
    }

}
