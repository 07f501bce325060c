using Valvario.Common;
using Valvario.CAN;
using Prism.Services.Dialogs;


namespace CyreZa.Core;

/// <summary>
/// Central entry point for the modal dialogs and prompts the tool shows.
/// </summary>
public interface IDialogs
{
    /// <summary>
    /// Creates and returns an IProgressDialog which can be used to track progress and cancellation of long-running operations
    /// </summary>
    /// <param name="title">The Message displayed in the body of the dialog</param>
    /// <returns>A Progress Dialog object, which can be used to track progress and dispose the dialog</returns>
    IProgressDialog CreateProgressDialog(string title, string message = "");

    /// <summary>
    /// Ask things of the user. Booleans only
    /// </summary>
    /// <param name="title">Title of the message box</param>
    /// <param name="question">Message</param>
    /// <param name="okText">Text for the OK button</param>
    /// <param name="cancelText">Text for the cancel button</param>
    /// <returns>True if the user acknowledged, false otherwise</returns>
    bool AskQuestion(string title, string question, string okText = "OK", string cancelText = "Cancel");

    /// <summary>
    /// Ask things of the user. Booleans only, with a third option.
    /// </summary>
    /// <param name="title">Title of the message box</param>
    /// <param name="question">Message</param>
    /// <param name="okText">Text for the OK button</param>
    /// <param name="cancelText">Text for the cancel button</param>
    /// <param name="button3Text">Text for the 3rd button</param>
    DialogThreeButtons AskQuestionThreeOptions(string title, string question, string okText = "OK", string cancelText = "Cancel", string button3Text = "");

    /// <summary>
    /// Display things to the user without expecting a response, so may automatically close
    /// if a time-out is passed. To show a dialog until the user responds, leave the timeout at 0.
    /// </summary>
    /// <param name="title">Title of the message box</param>
    /// <param name="message">Message</param>
    /// <param name="okText">Text for the button</param>
    /// <param name="timeout">Number of milliseconds (ms) before the message will automatically close, 0 causes manual closing required</param>
    void Notify(string title, string message, string icon = "", string colour = "#FF000000", string okText = "OK", int timeout = 0);

    /// <summary>
    /// Shows a notification dialog indicating an error, which must be acknowledged by the user
    /// </summary>
    /// <param name="title">Title of the message box</param>
    /// <param name="message">Message</param>
    void Error(string title, string message);

    /// <summary>
    /// Show a blocking waiting dialog until closed programmatically or the time-out
    /// </summary>
    /// <param name="message">Message text – can be empty "", but null if it already exists will not close the dialog</param>
    /// <param name="key">Key for the waiting dialog to be opened. Required only if multiple dialogs may need to be closed</param>
    /// <param name="cancelText">Label for the cancel button</param>
    /// <param name="cancelCallback">Code to call when the 'Cancel' button is pressed</param>
    /// <param name="animation">What spinny animation to show. Use applicable animation for the topic</param>
    /// <param name="timeout">Max time to show the dialog, after which it will automatically close, 0 = no timeout, close manually</param>
    void ShowWaitingDialog(string message, string key, string cancelText = "Cancel", Action cancelCallback = null, WaitingAnimations animation = WaitingAnimations.Default, int timeout = 0);

    /// <summary>
    /// Close a waiting dialog. Either close them all -> passing empty string as key,
    /// or the specific waiting dialog based on the key passed when opened
    /// </summary>
    /// <param name="key">The key passed when it was opened</param>
    /// <param name="result">The result to send back via the IDialogParameters response, if any</param>
    void CloseWaitingDialog(string key = "", ButtonResult result = ButtonResult.OK);


    /// <summary>
    /// Shows the application's Options dialog, allowing the user to change application settings.
    /// </summary>
    /// <param name="tab">The tab to open with, default 0 = General</param>
    void ShowOptions(OptionsTabs tab = OptionsTabs.General);

    /// <summary>
    /// Shows the runtime properties window for a specific runtime
    /// in a modal dialog.
    /// </summary>
    /// <param name="runtime">The runtime to show.</param>
    /// <returns>True if the dialog changed runtime values, otherwise false.</returns>
    bool ShowRuntimeProperties(IRuntime runtime);

    /// <summary>
    /// Returns true when the dialog applied changes to the chart.
    /// </summary>
    bool ShowChartProperties(ILoggingChart chart);

    /// <summary>
    /// The layout is optional and defaults to null.
    /// </summary>
    bool ShowLoggingTabProperties(ILoggingTab tab, LoggingLayout layout = null);

    /// <summary>
    /// Unlike the logging tab dialog, this one must be given a layout.
    /// </summary>
    bool ShowGaugeTabProperties(IGaugeTab tab, GaugesLayout layout);

    /// <summary>
    /// Returns true when the gauge properties were changed.
    /// </summary>
    bool ShowGaugeProperties(IGauge gauge);

    /// <summary>
    /// Shows properties for a holder.
    /// </summary>
    bool ShowVariableProperties(IVariable variable);

    /// <summary>
    /// Displays device information dialog.
    /// </summary>
    void ShowDeviceInfo(IDevice device);

    /// <summary>
    /// Displays an enumerated list modal dialog.
    /// </summary>
    bool ShowObjectList(string title, ObjectTypes objectType, int objectID = -1);

    /// <summary>
    /// keyPressed lets a key typed by the user seed the entry, so typing starts the edit.
    /// </summary>
    void RequestChangeValue(IVariable variable, string keyPressed = "");

    /// <summary>
    /// Same as the other overload, but takes a reference to a variable.
    /// </summary>
    void RequestChangeValue(IVariableReference variable, string keyPressed = "");

    /// <summary>
    /// The default range is the 16-bit signed range, -32768 to 32767.
    /// </summary>
    double DirectEntryNumeric(string title, string keyPressed = "", double defaultValue = 0, double min = short.MinValue, double max = short.MaxValue);

    /// <summary>
    /// Text entry is limited to 64 characters by default.
    /// </summary>
    string DirectEntryText(string title, string keyPressed = "", string defaultText = "", int maxChars = 64);

    /// <summary>
    /// Number and text come back through the ref arguments, and the bool reports whether the entry
    /// was accepted.
    /// </summary>
    bool DirectEntryNumericText(string title, ref double setVal, ref string setText, double min = short.MinValue, double max = short.MaxValue, int maxChars = 64);

    /// <summary>
    /// Shows the value selector dialog for a specific variable.
    /// </summary>
    /// <param name="variable">The variable to select from.</param>
    /// <returns>The newly selected value that was chosen from applying dialog.</returns>
    long SelectValue(IVariable variable);

    /// <summary>
    /// Shows the value selector dialog for a list of enumeration values.
    /// </summary>
    /// <param name="title">The title of the dialog.</param>
    /// <param name="listID">The ID of the list of enumerations to select from.</param>
    /// <param name="currentSelection">The current value that to indicate as selected.</param>
    /// <returns>The newly selected value that was chosen from applying dialog.</returns>
    long SelectValue(string title, int listID, long currentSelection = 0);

    /// <summary>
    /// Shows the value selector dialog for a list of enumeration values.
    /// </summary>
    /// <param name="title">The title of the dialog.</param>
    /// <param name="list">The list of enumerations to select from.</param>
    /// <param name="currentSelection">The current value that to indicate as selected.</param>
    /// <returns>The newly selected value that was chosen from applying dialog.</returns>
    long SelectValue(string title, IEnumList list, long currentSelection = 0);

    /// <summary>
    /// Requests to show the CAN configuration dialog
    /// </summary>
    void ShowCanConfig();

    /// <summary>
    /// Shows the CAN TPMS configuration dialog.
    /// </summary>
    void ShowCanTpmsConfig();

    /// <summary>
    /// Shows a modal wizard dialog to create or update a CAN mask.
    /// </summary>
    /// <param name="mask">The mask instance to update.</param>
    /// <returns>Whether to apply any changes.</returns>
    bool ShowCANMaskWizard(CANMask mask);

    /// <summary>
    /// Shows the firmware updater modal dialog.
    /// </summary>
    void ShowFirmwareUpdater(IValvarioDevice device);

    /// <summary>
    /// Show the CAN frame sniffer dialog.
    /// </summary>
    void ShowCANSnifferDialog();

    /// <summary>
    /// Closes the runtimes variable browser modal dialog.
    /// </summary>
    bool CloseRuntimesDialog();

    /// <summary>
    /// Toggles the runtimes variable browser in modal or non-modal mode.
    /// </summary>
    void ToggleRuntimesDialog();

    /// <summary>
    /// Shows CSV file import options dialog.
    /// </summary>
    CsvImportOptions ShowCsvImportOptions(string filePath);

    /// <summary>
    /// Shows password entry dialog.
    /// </summary>
    string GetPassword(string title = null, int maxChars = 32);

    /// <summary>
    /// Shows the About dialog.
    /// </summary>
    void ShowAboutDialog();

    /// <summary>
    /// Shows the data logging setup dialog.
    /// </summary>
    void ShowDeviceLoggingSetup(IValvarioDevice device);

    /// <summary>
    /// Shows the Clutch Tool dialog.
    /// </summary>
    void ShowClutchTool(Mtc mtc);

    /// <summary>
    /// Shows the Build Manager dialog.
    /// </summary>
    void ShowBuildManager(IValvarioDevice device);

    /// <summary>
    /// Shows the DTC/Error Code Viewer tool.
    /// </summary>
    void ShowDtcView();
}
