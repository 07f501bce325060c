/*
 * Scatter-plot variant of the chart properties dialog, adding single X and Z runtime slots beside
 * the inherited Y list. SetRuntimeX and SetRuntimeZ choose the source list the same way the base
 * AddRuntime does and preselect the slot's current ID. They then store a new RuntimeReference or
 * clear the slot. The label properties are computed from the slots, so each setter raises its own
 * label afterwards.
 */
using Valvario.Common;
using Prism.Commands;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

public class ScatterPlotPropertiesViewModel : ChartPropertiesViewModelBase
{
    /// <summary>
    /// Shows the localized None text while the slot is empty.
    /// </summary>
    public string RuntimeLabelX
    {
        get
        {
            if (Properties.RuntimeX != null)
            {
                return Properties.RuntimeX.Label;
            }
            else
            {
                return StringsGeneral.None;
            }
        }
    }

    public string RuntimeLabelZ
    {
        get
        {
            if (Properties.RuntimeZ != null)
            {
                return Properties.RuntimeZ.Label;
            }
            else
            {
                return StringsGeneral.None;
            }
        }
    }

    public DelegateCommand CommandSetRuntimeX { get; }
    public DelegateCommand CommandSetRuntimeZ { get; }

    public ScatterPlotPropertiesViewModel()
    {
        Title = StringsGeneral.ScatterPlotProperties;

        CommandSetRuntimeX = new DelegateCommand(SetRuntimeX);
        CommandSetRuntimeZ = new DelegateCommand(SetRuntimeZ);
    }

    //External trigger to open this view with content
    public override void Init(ILoggingChart chart)
    {
        base.Init(chart);

        // base.Init replaces Properties, so the labels are raised again once the new X and Z slots
        // are in place.
        RaisePropertyChanged(nameof(RuntimeLabelX));
        RaisePropertyChanged(nameof(RuntimeLabelZ));
    }

    private void SetRuntimeX()
    {
        int refNum = 0;
        if (Properties.RuntimeX != null)
        {
            refNum = Properties.RuntimeX.ID;
        }

        IEnumList? iEnumList = null;
        string? sourceName = null;

        // Same precedence as the base AddRuntime: loaded log file first, then an open CAN-Studio
        // network, then the connected device.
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

        if (iEnumList == null)
        {
            return;
        }

        int selectedRef = (int)_dialog!.SelectValue(Languages.StringsGeneral.AddRuntime, iEnumList, refNum);

        //Find the which list this selection came from
        IRuntime? runtime = _appController!.FindRuntime(selectedRef, sourceName);
        // A selection that FindRuntime can't resolve clears the slot instead of keeping the old
        // runtime, so X ends up empty rather than stale.
        if (runtime != null)
        {
            RuntimeReference reference = new RuntimeReference(runtime.Abbreviation, null);
            Properties.RuntimeX = reference;
        }
        else
        {
            Properties.RuntimeX = null;
        }

        // RuntimeLabelX has no backing field, so the view updates only when it is raised here.
        RaisePropertyChanged(nameof(RuntimeLabelX));
    }

    private void SetRuntimeZ()
    {
        // Z mirrors X step for step; only the slot and the raised label differ.
        int refNum = 0;
        if (Properties.RuntimeZ != null)
        {
            refNum = Properties.RuntimeZ.ID;
        }

        IEnumList? iEnumList = null;
        string? sourceName = null;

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

        if (iEnumList == null)
        {
            return;
        }

        int selectedRef = (int)_dialog!.SelectValue(Languages.StringsGeneral.AddRuntime, iEnumList, refNum);

        //Find the which list this selection came from
        IRuntime? runtime = _appController!.FindRuntime(selectedRef, sourceName);
        // As with X, an unresolved selection leaves Z empty.
        if (runtime != null)
        {
            RuntimeReference reference = new RuntimeReference(runtime.Abbreviation, null);
            Properties.RuntimeZ = reference;
        }
        else
        {
            Properties.RuntimeZ = null;
        }

        RaisePropertyChanged(nameof(RuntimeLabelZ));
    }

    #region Button methods

    /// <summary>
    /// Empty on purpose here: by the time this runs, the base ButtonOK has already given the chart
    /// its new properties, including X and Z.
    /// </summary>
    protected override void OnButtonOK()
    {

    }

    #endregion
}
