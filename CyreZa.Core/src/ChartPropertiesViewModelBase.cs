/*
 * Base for chart property dialogs: Init keeps the chart and builds a working SharedPlotProperties
 * from its PlotProperties through CopyFrom. The commands edit that working object's Y runtime
 * list, and ButtonOK normalises it and assigns a new CopyFrom result back onto the chart. Init
 * must run before any command or Properties read, because _plotProperties stays null until then.
 * OnLoaded and OnUnloaded should be called in pairs, since they attach and detach a handler on a
 * static RuntimeReference event that marks the parent layout as needing a save.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using System;

namespace CyreZa.Core;

public abstract class ChartPropertiesViewModelBase : BindableBase
{
    protected ILoggingChart? _chart;
    protected ApplicationController? _appController;
    protected IDialogs? _dialog;
    protected IFirmware? _firmware;

    /// <summary>
    /// Working set of plot properties the commands edit; the chart's own PlotProperties is
    /// reassigned only in ButtonOK.
    /// </summary>
    protected SharedPlotProperties? _plotProperties;

    protected RuntimeReference? _selectedYRuntime;
    protected string _title;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public SharedPlotProperties Properties => _plotProperties!;

    public RuntimeReference? SelectedRuntime
    {
        get => _selectedYRuntime;
        set => SetProperty(ref _selectedYRuntime, value);
    }

    public DelegateCommand CommandAdd { get; }
    public DelegateCommand CommandEdit { get; }
    public DelegateCommand CommandDelete { get; }
    public DelegateCommand CommandDeleteAll { get; }

    public DelegateCommand CommandMoveUp { get; }
    public DelegateCommand CommandMoveDown { get; }

    public ChartPropertiesViewModelBase()
    {
        Title = Languages.StringsGeneral.ChartProperties;
        _appController = (ApplicationController)Factory.AppController;
        _dialog = Factory.Dialogs;

        CommandAdd = new DelegateCommand(AddRuntime);
        CommandEdit = new DelegateCommand(EditRuntime);
        CommandDelete = new DelegateCommand(DeleteRuntime);
        CommandDeleteAll = new DelegateCommand(DeleteAllRuntimes);

        CommandMoveUp = new DelegateCommand(MoveUp);
        CommandMoveDown = new DelegateCommand(MoveDown);
    }

    //External trigger to open this view with content
    public virtual void Init(ILoggingChart chart)
    {
        // Throws before any field is touched, so a failed call leaves the previous chart and
        // working properties in place.
        if (chart == null)
        {
            throw new NullReferenceException("Can't open chart properties on a null chart.");
        }
        _chart = chart;

        _firmware = _appController?.CurrentDevice?.Firmware;

        _plotProperties = SharedPlotProperties.CopyFrom(_chart.PlotProperties);

        RaisePropertyChanged(string.Empty); //Raise changes for all properties
    }

    protected virtual void AddRuntime()
    {
        IEnumList? iEnumList = null;
        string? sourceName = null;

        // Source precedence: a loaded log file wins over an open CAN-Studio network, which wins
        // over the connected device; only the first two set sourceName, so FindRuntime gets null
        // in the device case.
        if (Factory.DataLogger.LoadedLogFile != null)
        {
            //Get the list of runtimes from the firmware of the logging session
            sourceName = Factory.DataLogger.LoadedLogFile?.TargetDeviceName;
            iEnumList = _appController!.GetLoggingChannelsList(sourceName);
        }
        else if (_appController!.CurrentAppState == ApplicationStates.CanStudioOpen)
        {
            //Get the list of signals from the CAN-Studio network
            sourceName = "_CanStudio_";
            iEnumList = Factory.CanStudio!.SelectedCanNetwork?.Signals?.GetRuntimeList(false);
        }
        else
        {
            //Get the list of runtimes from the current device
            iEnumList = _appController.CurrentDevice?.Firmware?.Runtimes?.GetRuntimeList(false);
        }

        // When the chosen source yields no list, no selection is offered and the plot is left
        // unchanged.
        if (iEnumList == null)
        {
            return;
        }

        // The selection starts at 0, and the returned reference number is cast to int and resolved
        // against the same source name that built the list.
        int refNum = (int)_dialog!.SelectValue(Languages.StringsGeneral.AddRuntime, iEnumList, 0);

        //Find the which list this selection came from
        IRuntime? runtime = _appController!.FindRuntime(refNum, sourceName);
        if (runtime != null)
        {
            RuntimeReference reference = new RuntimeReference(runtime.Abbreviation, null);
            _plotProperties!.AddRuntimeY(reference);
        }
    }

    protected virtual void EditRuntime()
    {
        if (SelectedRuntime == null)
        {
            return;
        }

        if (_dialog!.ShowRuntimeProperties(SelectedRuntime.Runtime))
        {
            RaisePropertyChanged(nameof(Properties.RuntimesY));
        }
    }

    protected virtual void DeleteRuntime()
    {
        if (SelectedRuntime == null)
        {
            return;
        }

        if (Properties.RuntimesY.Contains(SelectedRuntime))
        {
            Properties?.RemoveRuntimeY(SelectedRuntime);
        }
    }

    protected virtual void DeleteAllRuntimes()
    {
        Properties?.ClearRuntimesY();
    }

    protected virtual void MoveUp()
    {
        MoveRuntime(-1);
    }

    protected virtual void MoveDown()
    {
        MoveRuntime(1);
    }

    /// <summary>
    /// Shifts the selected Y runtime by change places. Example: with three entries and the
    /// selection at index 1, MoveDown gives j = 2 and moves it last, while MoveUp at index 0 gives
    /// j = -1 and returns. Lists with fewer than two entries, or a selection no longer in the list,
    /// are left alone.
    /// </summary>
    protected virtual void MoveRuntime(int change)
    {
        if (SelectedRuntime == null)
        {
            return;
        }
        if (Properties == null)
        {
            return;
        }
        if (Properties.RuntimesY == null || Properties.RuntimesY.Count < 2)
        {
            return;
        }

        int i = Properties.RuntimesY.IndexOf(SelectedRuntime);
        if (i < 0)
        {
            return;
        }
        int j = i + change;
        if (j < 0 || j >= Properties.RuntimesY.Count)
        {
            return;
        }

        Properties.RuntimesY.Move(i, j);
    }

    #region Reference update

    /// <summary>
    /// The event is static and fires for any RuntimeReference, so the handler checks whether the
    /// reference is in this plot's Y list, X slot or Z slot; a reference held in several slots
    /// calls SaveIsRequired once per slot.
    /// </summary>
    protected virtual void OnRuntimeReferencePropertiesChanged(object? sender, RuntimeReferenceEventArgs e)
    {
        if (_plotProperties!.RuntimesY.Contains(e.Reference))
        {
            _plotProperties.ParentLayout?.SaveIsRequired();
        }

        if (_plotProperties.RuntimeX == e.Reference)
        {
            _plotProperties.ParentLayout?.SaveIsRequired();
        }

        if (_plotProperties.RuntimeZ == e.Reference)
        {
            _plotProperties.ParentLayout?.SaveIsRequired();
        }
    }

    #endregion

    #region Button methods

    /// <summary>
    /// Always returns true. Ranges are normalised on the working copy first, so the chart receives
    /// them already fixed, and OnButtonOK runs last, after the chart holds the new properties.
    /// </summary>
    public virtual bool ButtonOK()
    {
        bool success = true;

        //Fix up the ranges of the runtimes before saving
        _plotProperties!.NormaliseRanges();

        //Copy the updated plot properties into the real chart
        _chart!.PlotProperties = SharedPlotProperties.CopyFrom(Properties);
        OnButtonOK();

        return success;
    }

    protected virtual void OnButtonOK() { }

    public virtual void ButtonCancel()
    {

    }

    /// <summary>
    /// The static event holds a reference to this view model until OnUnloaded removes the handler.
    /// </summary>
    public virtual void OnLoaded()
    {
        RuntimeReference.ReferencePropertiesChanged += OnRuntimeReferencePropertiesChanged;
    }

    public virtual void OnUnloaded()
    {
        RuntimeReference.ReferencePropertiesChanged -= OnRuntimeReferencePropertiesChanged;
    }



    #endregion
}
