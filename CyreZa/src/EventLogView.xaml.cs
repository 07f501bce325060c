/*
 * Keeps a running, timestamped and coloured text log of application activity. The constructor
 * subscribes to static events on FileHandler, DeviceBase, ValvarioDeviceBase and FrontEndLogger,
 * and to instance events on the DataLogging and ApplicationController singletons. Each subscribed
 * handler builds a localised message and passes it to AddEvent with a colour, given either as an
 * ARGB hex string or as a colour name. AddEvent does the actual writing on the dispatcher. It also
 * re-announces every line through EventLogViewModel, so other views can follow the log without
 * reading the text box.
 */
using System.Windows;
using System.Windows.Controls;
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;

namespace CyreZa;

/// <summary>
/// Interaction logic for EventLog.xaml
/// </summary>
public partial class EventLogView
{
    private readonly DataLogging _logging;
    private readonly IDialogs _dialogs;
    private readonly ApplicationController _appController;

    public EventLogView()
    {
        InitializeComponent();
        _appController = ApplicationController.GetInstance();
        _logging = DataLogging.Instance();
        _dialogs = Factory.Dialogs;

        FileHandler.FileOpenedEvent += FileHandler_FileOpenedEvent;
        FileHandler.FileSavedEvent += FileHandler_FileSavedEvent;
        FileHandler.FileClosedEvent += FileHandler_FileClosedEvent;
        DeviceBase.DeviceMessageEvent += Device_DeviceMessageEvent;
        ValvarioDeviceBase.DeviceDiscovered += Device_DeviceDiscovered;
        ValvarioDeviceBase.DeviceLost += Device_DeviceLost;
        ValvarioDeviceBase.DeviceOpening += Device_DeviceOpening;
        ValvarioDeviceBase.DeviceOpened += Device_DeviceOpened;
        ValvarioDeviceBase.DeviceClosed += Device_DeviceClosed;
        _logging.LoggingStarted += Logging_LoggingStarted;
        _logging.LoggingStopped += Logging_LoggingStopped;
        _appController.ApplicationClosing += Questions_ApplicationClosingEvent;

        FrontEndLogger.NewFrontEndLog += FrontEndLogger_NewLog;
    }

    private void EthernetTcpClientOnEthernetDebugMessage(object sender, EthernetDebugEventArgs e)
    {
        AddEvent("Ethernet DEBUG: " + e.Message, "#FFFF00FF");
    }

    /// <summary>
    /// Levels not listed keep the white default, so Informative and any unmatched level look the
    /// same.
    /// </summary>
    private void FrontEndLogger_NewLog(object sender, FrontEndLoggerEventArgs e)
    {
        var colour = "#FFFFFFFF"; // White
        switch (e.Level)
        {
            case LogLevel.Success:
                colour = "#FFDDFFDD"; // Very Light Green
                break;
            case LogLevel.Informative:
                colour = "#FFFFFFFF"; // White
                break;
            case LogLevel.Warning:
                colour = "#FFFFFF00"; // Yellow
                break;
            case LogLevel.Error:
                colour = "#FFFF0000"; // Red
                break;
            case LogLevel.Debug:
                colour = "#FF00FF00"; // Green
                break;
        }

        AddEvent(e.Message, colour);
        // Error entries also open a modal error dialog. The log line itself goes through the
        // dispatcher in AddEvent and may not yet be visible when the dialog appears.
        if (e.Level == LogLevel.Error)
        {
            _dialogs.Error(StringsGeneral.Error, e.Message);
        }

    }

    private void Device_DeviceOpened(object sender, DeviceEventArgs e)
    {
        AddEvent(StringsGeneral.DeviceOpened + ": " + e.Device.Name, "White");
    }

    private void Device_DeviceClosed(object sender, DeviceEventArgs e)
    {
        AddEvent(StringsGeneral.DeviceClosed + ": " + e.Device.Name, "White");
    }

    private void Device_DeviceOpening(object sender, DeviceEventArgs e)
    {
        AddEvent(StringsGeneral.DeviceOpening + ": " + e.Device.Name, "White");
    }

    private void TorriTia_USB_DeviceLost(object sender, CanInterfaceEventArgs e)
    {
        AddEvent(StringsGeneral.TorriTiaLost, "White");
    }

    private void TorriTia_USB_DeviceFound(object sender, CanInterfaceEventArgs e)
    {
        AddEvent(StringsGeneral.TorriTiaFound, "White");
    }

    private void TorriTia_USB_ConfigChanged(object sender, CanInterfaceEventArgs e)
    {
        AddEvent(StringsGeneral.TorriTiaConfigWritten, "White");
    }

    private void VisibleException_NewDisplayableExceptionEvent(object sender, DisplayableExceptionEventArgs e)
    {
        var strMessage = e.DisplayableException.Message;
        AddEvent(StringsGeneral.Error + ": " + strMessage, "#FFFF0000");
        if (e.DisplayableException.ShowErrorDialog)
        {
            _dialogs.Error(StringsGeneral.Error, strMessage);
        }
    }

    private void Device_DeviceDiscovered(object sender, DeviceEventArgs e)
    {
        AddEvent(StringsGeneral.DeviceDiscovered + ": " + e.Device.Name, "White");
    }

    private void Device_DeviceLost(object sender, DeviceEventArgs e)
    {
        AddEvent(StringsGeneral.DeviceLost + ": " + e.Device.Name, "White");
    }

    private void Device_DeviceMessageEvent(object sender, DeviceMessageEventArgs e)
    {
        AddEvent(e.Message, e.Colour);
    }

    private void Questions_ApplicationClosingEvent(object sender, AppClosingEventArgs e)
    {
        AddEvent(StringsGeneral.EventAppClosing, "White");
    }

    private void Logging_LoggingStopped(object sender, LoggingEventArgs e)
    {
        AddEvent(StringsGeneral.EventLogStopped, "Orange");
        // Rounds the logging duration to three decimals before converting it to text, so 12.34567
        // seconds is shown as 12.346.
        var time = Math.Round(e.Seconds, 3).ToString();
        AddEvent($"{StringsGeneral.LogDuration}: {time} {StringsGeneral.Seconds}.", "White");
    }

    private void Logging_LoggingStarted(object sender, LoggingEventArgs e)
    {
        AddEvent(StringsGeneral.EventLogStarted, "Orange");
    }


    private void FileHandler_FileClosedEvent(object sender, FileEventArgs e)
    {
        var label = e.FileType.Label;
        AddEvent(label + " " + StringsGeneral.EventFileClosed, "White");
    }

    private void FileHandler_FileOpenedEvent(object sender, FileEventArgs e)
    {
        var label = e.FileType.Label;
        AddEvent($"{label} {StringsGeneral.EventFileOpened}: {e.FileType.FileName}", "White");
    }

    private void FileHandler_FileSavedEvent(object sender, FileEventArgs e)
    {
        var label = e.FileType.Label;
        AddEvent($"{label} {StringsGeneral.EventFileSaved}: {e.FileType.FileName}", "White");

    }

    /// <summary>
    /// Public, so callers outside this view can add lines, with white as the default colour.
    /// </summary>
    public void AddEvent(string log, string colour = "White")
    {
        // Then let's update it to the GUI, since the main thread can only do that.
        var time = DateTime.Now.ToLongTimeString();
        // The timestamp is taken on the calling thread before dispatching. A line therefore
        // records when the event was raised, not when the UI thread got round to drawing it. Each
        // entry is three appends: the time in YellowGreen, the message in its colour, and a
        // newline. It then scrolls to the end and raises NewLogPosted with the same text and time.
        Factory.RunDispatcherAction(() =>
        {
            TbEventLog.AppendText($"{time}: ", "YellowGreen");
            TbEventLog.AppendText(log, colour);
            TbEventLog.AppendText("\n");
            TbEventLog.ScrollToEnd();
            EventLogViewModel.RaiseNewLogPostedEvent(this, log, time);
        });
    }

    private void OnClearEventLogClicked(object sender, RoutedEventArgs e)
    {
        // Clears only the displayed text. Lines already announced through EventLogViewModel are
        // left as they are.
        TbEventLog.Document.Blocks.Clear();
    }
}
