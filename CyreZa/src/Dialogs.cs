/*
 * Opens the application's WPF windows and returns what the user chose in them. Most methods build
 * one view, make the main window its owner, show it modally and turn its DialogResult into a bool,
 * value or text, falling back to the caller's default when the dialog is not accepted. A few go
 * through Prism's IDialogService with string-keyed parameters. Waiting, sniffer, runtimes and DTC
 * windows are shown modelessly instead. Waiting windows are tracked by key in a shared
 * WaitingDialogCollection. Value edits raise the static VariableChangedEvent once the edit dialog
 * closes.
 */
using Prism.Regions;
using Prism.Services.Dialogs;
using SciChart.Charting3D;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Valvario.Common;
using Valvario.CAN;
using Valvario.Wpf;
using CyreZa.Core;
using CyreZa.Core.Languages;
using CHARTYPE = CyreZa.Core.DataLoggingChartTypes;
using System.Text.Json;

namespace CyreZa
{
    public class Dialogs : IDialogs
    {
        private IDialogService _dialogService;
        private DataLogging _logging;
        private ApplicationController _appController;
        private Dispatcher _dispatcher;
        /// <summary>
        /// Captured from Application.Current at construction so that ShowWaitingDialog always runs
        /// on the application's UI thread, whatever thread calls it.
        /// </summary>
        private Dispatcher _uiDispatcher;
        /// <summary>
        /// Static collection shared by every Dialogs instance, so a key opened through one instance
        /// can be checked or closed through another.
        /// </summary>
        public WaitingDialogCollection WaitingDialogs => WaitingDialogCollection.WaitingDialogs;

        public Dialogs(IDialogService dialogService)
        {
            this._dialogService = dialogService;
            this._appController = ApplicationController.GetInstance();
            this._logging = DataLogging.Instance();
            this._dispatcher = Dispatcher.CurrentDispatcher;
            this._uiDispatcher = Application.Current.Dispatcher;
        }

        public bool AskQuestion(string title, string question, string okText = "OK", string cancelText = "Cancel")
        {
            // Both Cancel and the optional third button map to false; only OK gives true.
            var answer = this.AskQuestionThreeOptions(title, question, okText, cancelText);
            return answer == DialogThreeButtons.OK;
        }

        public DialogThreeButtons AskQuestionThreeOptions(string title, string question, string okText = "OK", string cancelText = "Cancel", string button3Text = "")
        {
            // Only English defaults are swapped for localized text, so custom captions pass
            // through untouched. For example, "Ok" becomes StringsGeneral.OK but "Yes" stays
            // "Yes".
            switch (okText) { case "OK" or "Ok" or "ok": okText = StringsGeneral.OK; break; default: break; }
            switch (cancelText) { case "Cancel" or "cancel": cancelText = StringsGeneral.Cancel; break; default: break; }

            // Starts as Cancel, so that is the value returned if the view never records a result.
            DialogThreeButtons answer = DialogThreeButtons.Cancel;
            Factory.RunDispatcherActionAndWait(() =>
            {
                var qv = new QuestionView(title, question, okText, cancelText, button3Text);
                qv.Owner = App.Current.MainWindow;  //Set main window as the parent for centering
                qv.ShowDialog();
                // Read inside the dispatched action, after ShowDialog has returned and the window
                // has closed.
                answer = qv.QuestionResult;
            });

            return answer;
        }

        public void Notify(string title, string message, string icon = "", string colour = "#FF000000", string okText = "OK", int timeout = 0)
        {
            // Same localization as in AskQuestionThreeOptions. The caller gets no result back from
            // this dialog.
            switch (okText) { case "OK" or "Ok" or "ok": okText = StringsGeneral.OK; break; default: break; }

            Factory.RunDispatcherAction(() =>
            {
                var note = new NotificationView(title, message, icon, colour, okText, timeout);
                note.Owner = App.Current.MainWindow;  //Set main window as the parent for centering
                note.ShowDialog();
            });
        }

        public void Error(string title, string message)
        {
            // Default OK text and no timeout, with colour #FFFF0000 (opaque red in ARGB).
            Notify(title, message, "\uF12A", "#FFFF0000");
        }

        public void ShowWaitingDialog(string message, string key, string cancelText = "Cancel",
                  Action? cancelCallback = null, WaitingAnimations animation = WaitingAnimations.Default, int timeout = 0)
        {
            // Unlike AskQuestionThreeOptions, only the exact text "Cancel" is localized here.
            switch (cancelText)
            {
                case "Cancel": cancelText = StringsGeneral.Cancel; break;
            }

            //The dialog won't open without a proper key
            if (!key.HasData(false) || WaitingDialogs.AlreadyWaitingFor(key)) { return; }

            //Waiting Dialog must use main UI Dispatcher
            _uiDispatcher.Invoke(() =>
            {
                // Shown with Show rather than ShowDialog, so this method returns while the window
                // stays open. The same key is later passed to CloseWaitingDialog to dismiss it.
                var wait = new WaitingView(message, key, cancelText, cancelCallback, animation, timeout);
                wait.Owner = Application.Current.MainWindow;
                wait.Show();
            });
        }

        public void CloseWaitingDialog(string key = "", ButtonResult result = ButtonResult.OK)
        {
            // An empty key is forwarded unchanged to the collection, which decides what it
            // matches.
            WaitingDialogs.CloseWaitingDialog(key, result);
        }

        public IProgressDialog CreateProgressDialog(string title, string message = "")
        {
            ProgressDialog? prog = null;

            //This will create the object on the UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Built inside the UI dispatcher so the ProgressDialog and its view belong to the
                // UI thread. The local is filled before Invoke returns.
                prog = new ProgressDialog(title, message);
            });

            return prog;
        }

        public void ShowOptions(OptionsTabs tab = OptionsTabs.General)
        {
            // The enum value is passed as an integer tab index.
            var optionDialog = new OptionsView((int)tab);
            optionDialog.Owner = App.Current.MainWindow;
            optionDialog.ShowDialog();
        }

        public bool ShowObjectList(string title, ObjectTypes objectType, int objectID = -1)
        {
            //Pass parameters and properties of the window
            DialogParameters dialogps = new DialogParameters();
            dialogps.Add("Title", title);
            dialogps.Add("ObjectType", objectType);
            dialogps.Add("ObjectID", objectID);

            bool ok = false;
            // Prism's ShowDialog is modal, so the callback has already run and set ok by the time
            // the method returns.
            this._dialogService.ShowDialog("ObjectListView", dialogps, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    ok = true;
                }
            });

            return ok;
        }

        public void RequestChangeValue(IVariable? variable,
          string keyPressed = "")
        {
            var title = StringsGeneral.ChangeValueViewTitle;

            // A null variable shows nothing and raises no event.
            if (variable == null) { return; }

            bool hasChanged = false;

            // Variables with an enumeration list are edited by picking an entry. All others go
            // through the free-value editor, which receives the pressed key.
            if (variable.Enumerations != null)
            {
                var selValueView = new SelectValueView(variable);
                selValueView.Owner = App.Current.MainWindow;
                selValueView.ShowDialog();
                if (selValueView.DialogResult == true)
                {
                    // The selected item's value is written as the raw value, bypassing any scaling
                    // that ChangeValue applies.
                    variable.UpdateRawValue(selValueView.SelectedItem.Value);
                    hasChanged = true;
                }
            }
            else
            {
                //Choose a Change mode relative to the button pressed. Defaults to Absolute change mode
                var chv = new ChangeValueView(variable, keyPressed);
                chv.Owner = App.Current.MainWindow;
                chv.ShowDialog();
                if (chv.DialogResult == true)
                {
                    variable.ChangeValue(chv.ChangeMode, chv.ChangeValue);
                    hasChanged = true;
                }
            }

            // Raised even when the user cancels; the second argument is "True" or "False" from
            // hasChanged.ToString(). Subscribers must compare that string.
            VariableChangedEvent?.Invoke(this, new VariableEventArgs(variable, hasChanged.ToString()));
        }

        public void RequestChangeValue(IVariableReference? variableRef, string keyPressed = "")
        {
            var title = StringsGeneral.ChangeValueViewTitle;

            if (variableRef == null) { return; }

            bool hasChanged = false;

            if (variableRef.Enumerations != null)
            {
                // Unlike the IVariable overload, the pressed key is also passed to the selection
                // view.
                var selValueView = new SelectValueView(variableRef, keyPressed);
                selValueView.Owner = App.Current.MainWindow;
                selValueView.ShowDialog();
                if (selValueView.DialogResult == true)
                {
                    variableRef.UpdateRawValue(selValueView.SelectedItem.Value);
                    hasChanged = true;
                }
            }
            else
            {
                //Choose a Change-mode relative to the button pressed. Defaults to Absolute change mode
                var chv = new ChangeValueView(variableRef, keyPressed);
                chv.Owner = App.Current.MainWindow;
                chv.ShowDialog();
                if (chv.DialogResult == true)
                {
                    variableRef.ChangeValue(chv.ChangeMode, chv.ChangeValue);
                    hasChanged = true;
                }
            }

            // Reports the referenced variable rather than the reference itself, so subscribers
            // handle both overloads the same way.
            VariableChangedEvent?.Invoke(this, new VariableEventArgs(variableRef.Variable, hasChanged.ToString()));
        }

        public void ShowDeviceInfo(IDevice device)
        {
            var dp = new DevicePropertiesView(device);
            dp.Owner = App.Current.MainWindow;
            dp.ShowDialog();
        }

        /// <summary>
        /// The default limits span the signed 16-bit range, -32768 to 32767.
        /// </summary>
        public double DirectEntryNumeric(string title, string keyPressed = "", double defaultValue = 0.0, double min = -32768, double max = 32767)
        {
            var direct = new DirectEntryView();
            direct.Mode = DirectEntryModes.Numeric;
            direct.DialogTitle = title;
            direct.InitialNumericInput = keyPressed;
            direct.Min = min;
            direct.Max = max;

            direct.Owner = App.Current.MainWindow;
            direct.ShowDialog();

            // A cancelled dialog returns defaultValue, so callers cannot tell a cancel from the
            // user confirming that same value.
            double newVal = defaultValue;   //Default value returns if not over-ridden
            if (direct.DialogResult == true)
            {
                newVal = direct.NewValue;
            }

            return newVal;
        }

        public string DirectEntryText(string title, string keyPressed = "", string defaultText = "", int maxChars = 64)
        {
            var direct = new DirectEntryView();
            direct.DialogTitle = title;

            //If there's an existing string, use that over the keypress 
            if (defaultText.HasData(true))
            {
                direct.InitialTextInput = defaultText;
            }
            else
            {
                direct.InitialTextInput = keyPressed;
            }
            direct.MaxChars = maxChars;

            direct.Owner = App.Current.MainWindow;
            direct.Mode = DirectEntryModes.Text;
            direct.ShowDialog();

            // On cancel the original text comes back unchanged.
            string newText = defaultText;   //Default value returns if not over-ridden
            if (direct.DialogResult == true)
            {
                newText = direct.NewText;
            }

            return newText;
        }

        public bool DirectEntryNumericText(string title, ref double setVal, ref string setText, double min = -32768, double max = 32767, int maxChars = 64)
        {
            var direct = new DirectEntryView();
            direct.Mode = DirectEntryModes.Both;
            direct.DialogTitle = title;
            // ToString uses the current culture, so the decimal separator shown follows the system
            // settings.
            direct.InitialNumericInput = setVal.ToString();  //Pass in initial as string in case we need a keypress first
            direct.InitialTextInput = setText;
            direct.Min = min;
            direct.Max = max;
            direct.MaxChars = maxChars;

            direct.Owner = App.Current.MainWindow;
            direct.ShowDialog();

            double newVal = setVal; //Default values return if not over-ridden
            string newText = setText;
            bool hasChanged = false;

            // Both values are taken together; the dialog cannot accept one and reject the other.
            if (direct.DialogResult == true)
            {
                hasChanged = true;
                newVal = direct.NewValue;
                newText = direct.NewText;
            }

            //Set the ref items
            setVal = newVal;
            setText = newText;

            return hasChanged;
        }

        public string GetPassword(string? title = null, int maxChars = 32)
        {
            // A null or blank title falls back to the localized "Password" caption.
            if (!title.HasData(false))
            {
                title = StringsGeneral.Password;
            }

            var dialog = new PasswordEntryView();
            dialog.DialogTitle = title;
            dialog.MaxChars = maxChars;

            dialog.Owner = App.Current.MainWindow;
            dialog.ShowDialog();

            // Cancelling returns an empty string, the same as confirming an empty password.
            string newText = "";
            if (dialog.DialogResult == true)
            {
                newText = dialog.Password;
            }

            return newText;
        }

        public long SelectValue(IVariable variable)
        {
            // The current raw value is the fallback when the list is cancelled.
            long selVal = (long)variable.RawValue;
            var selValueView = new SelectValueView(variable);
            selValueView.Owner = App.Current.MainWindow;
            selValueView.ShowDialog();
            if (selValueView.DialogResult == true)
            {
                selVal = selValueView.SelectedItem.Value;
            }
            return selVal;
        }

        public long SelectValue(string title, int listID, long currentSelection = 0)
        {
            // Selection from a numbered list; currentSelection is both the preselected entry and
            // the value returned on cancel.
            var selValueView = new SelectValueView(title, listID, currentSelection);
            selValueView.Owner = App.Current.MainWindow;
            selValueView.ShowDialog();
            if (selValueView.DialogResult == true)
            {
                return selValueView.SelectedItem.Value;
            }
            return currentSelection;
        }

        public long SelectValue(string title, IEnumList list, long currentSelection = 0)
        {
            // Same as the list-ID overload, but the entries come from the given list.
            var selValueView = new SelectValueView(title, list, currentSelection);
            selValueView.Owner = App.Current.MainWindow;
            selValueView.ShowDialog();
            if (selValueView.DialogResult == true)
            {
                return selValueView.SelectedItem.Value;
            }
            return currentSelection;
        }

        public bool ShowCANMaskWizard(CANMask mask)
        {
            // The wizard edits the passed mask object; the return value only reports whether it
            // was accepted.
            var maskWiz = new CANMaskWizardView(mask);
            maskWiz.Owner = App.Current.MainWindow;
            maskWiz.ShowDialog();
            if (maskWiz.DialogResult == true) { return true; }
            return false;
        }

        public void ShowCanConfig()
        {
            var config = new TorriTiaConfigView();
            config.Owner = App.Current.MainWindow;
            config.ShowDialog();
        }

        public void ShowCanTpmsConfig()
        {
            var config = new CanTpmsConfigView();
            config.Owner = App.Current.MainWindow;
            config.ShowDialog();
        }

        public bool ShowRuntimeProperties(IRuntime? runtime)
        {
            var createNew = false;

            // A null runtime switches the view into create mode.
            if (runtime == null) { createNew = true; }

            var pr = new RuntimePropertiesView(runtime, createNew);
            pr.Owner = App.Current.MainWindow;
            pr.ShowDialog();
            if (pr.DialogResult == true) { return true; }
            return false;
        }

        public bool ShowChartProperties(ILoggingChart chart)
        {
            bool ok = false;

            // Only time plots and scatter plots have a properties view. Any other chart type shows
            // nothing and returns false.
            if (chart.ChartType == CHARTYPE.TimePlot)
            {
                var pr = new TimePlotPropertiesView(chart);
                pr.Owner = App.Current.MainWindow;
                pr.ShowDialog();
                if (pr.DialogResult == true)
                {
                    ok = true;
                }
            }
            else if (chart.ChartType == CHARTYPE.ScatterPlot)
            {
                var pr = new ScatterPlotPropertiesView(chart);
                pr.Owner = App.Current.MainWindow;
                pr.ShowDialog();
                if (pr.DialogResult == true)
                {
                    ok = true;
                }
            }

            return ok;
        }

        public bool ShowLoggingTabProperties(ILoggingTab tab, LoggingLayout layout)
        {
            bool ok = false;
            // Returns true only when the view closes with an accepted DialogResult.
            var pr = new LoggingTabPropertiesView(tab, layout);
            pr.Owner = App.Current.MainWindow;
            pr.ShowDialog();
            if (pr.DialogResult == true)
            {
                ok = true;
            }

            return ok;
        }

        public bool ShowGaugeTabProperties(IGaugeTab tab, GaugesLayout layout)
        {
            bool ok = false;
            var pr = new GaugeTabPropertiesView(tab, layout);
            pr.Owner = App.Current.MainWindow;
            pr.ShowDialog();
            if (pr.DialogResult == true)
            {
                ok = true;
            }

            return ok;
        }

        public bool ShowGaugeProperties(IGauge gauge)
        {
            bool ok = false;
            var pr = new GaugePropertiesView(gauge);
            pr.Owner = App.Current.MainWindow;
            pr.ShowDialog();
            if (pr.DialogResult == true)
            {
                ok = true;
            }

            return ok;
        }

        public bool ShowVariableProperties(IVariable? variable)
        {
            // The null branch replaces this with a fixed English title, which is not localized.
            string title = StringsGeneral.VariableProperties;
            bool createNew = false;

            if (variable != null)
            {
                title = StringsGeneral.VariableProperties + ": " + variable.Label;
                createNew = false;
                // variable is known to be non-null inside this branch.
                Factory.Logger.Log("Showing Variable Properties: " + variable?.Abbreviation);
            }
            else
            {
                title = "Create New Variable";
                createNew = true;
                Factory.Logger.Log("Showing New Variable Properties");
            }

            DialogParameters dialogPs = new DialogParameters();
            dialogPs.Add("Title", title);
            dialogPs.Add("CreateNew", createNew);
            // A null variable is still passed under the "Variable" key, alongside CreateNew =
            // true.
            dialogPs.Add("Variable", variable);

            bool ok = false;
            // Modal, so ok is settled before the return below.
            this._dialogService.ShowDialog("VariablePropertiesView", dialogPs, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    ok = true;
                }
            });

            return ok;
        }

        public void ShowFirmwareUpdater(IValvarioDevice device)
        {
            Factory.Logger.Log("Showing Firmware Updater Window");

            var fwv = new FirmwareUpdateView(device);
            fwv.Owner = App.Current.MainWindow;
            fwv.ShowDialog();
        }

        public void ShowCANSnifferDialog()
        {
            CANSnifferDialogView? snifferDialog = null;

            //Check if the window exists
            foreach (Window window in Application.Current.Windows)
            {
                if (window is CANSnifferDialogView)
                {
                    snifferDialog = window as CANSnifferDialogView;
                }
            }

            //If a dialog already exists, update it
            if (snifferDialog != null)
            {
                Factory.Logger.Log("Showing existing CAN Analyzer Window");
                // An existing window is reused without navigating again, so its current content is
                // kept.
                snifferDialog.BringIntoView();
                return;
            }

            //If a dialog does not exist, set one up
            Factory.Logger.Log("Opening new CAN Analyzer Window");
            snifferDialog = new CANSnifferDialogView();
            snifferDialog.Owner = App.Current.MainWindow;
            snifferDialog.Show();

            // Region navigation happens only for a newly opened window, after Show has been called
            // on it.
            Factory.Regions.RequestNavigate("RegionCANSnifferDialog", "CANSnifferView");
        }

        #region Hardware Dialogs
        /// <summary>
        /// Returns true when a runtimes window was found and closed. ToggleRuntimesDialog relies on
        /// this.
        /// </summary>
        public bool CloseRuntimesDialog()
        {
            RuntimesDialogView? runtimeDialog = null;

            //Check if the window exists
            foreach (Window window in Application.Current.Windows)
            {
                if (window is RuntimesDialogView)
                {
                    runtimeDialog = window as RuntimesDialogView;
                }
            }

            //If a dialog already exists, close it
            if (runtimeDialog != null)
            {
                Factory.Logger.Log("Closing existing Runtimes Window");
                runtimeDialog.Close();
                return true;
            }
            return false;
        }

        public void ToggleRuntimesDialog()
        {
            // If a window was already open, closing it is the whole toggle.
            if (CloseRuntimesDialog()) { return; }

            //Only allow runtimes button in dev mode or if the engine is ready
            if (!AppConfig.DeveloperMode && _appController.CurrentAppState != ApplicationStates.DeviceOpen) { return; }

            Factory.Logger.Log("Opening new Runtimes Window");
            var runtimeDialog = new RuntimesDialogView();
            runtimeDialog.Owner = App.Current.MainWindow;
            runtimeDialog.Show();
        }
        public CsvImportOptions ShowCsvImportOptions(string filePath)
        {
            // Stays null when the import dialog is cancelled, and that null is what gets returned.
            CsvImportOptions? importOptions = null;
            Factory.RunDispatcherActionAndWait(() =>
            {
                var importDialog = new CsvImportOptionsView(filePath);
                importDialog.Owner = App.Current.MainWindow;
                importDialog.ShowDialog();
                if (importDialog.DialogResult == true)
                {
                    importOptions = importDialog.ImportOptions;
                }
            });

            return importOptions;
        }

        public void ShowAboutDialog()
        {
            var aboutWin = new AboutView();
            aboutWin.Owner = App.Current.MainWindow;
            aboutWin.ShowDialog();
        }

        public void ShowDeviceLoggingSetup(IValvarioDevice device)
        {
            var loggingSetup = new DataLoggerSetupView(device);
            loggingSetup.Owner = App.Current.MainWindow;
            loggingSetup.ShowDialog();
        }

        public void ShowClutchTool(Mtc mtc)
        {
            // A null device reports an error instead of opening the tool.
            if (mtc == null)
            {
                this.Error("Unable to Open Tool", "This Tool Requires a ValvaRiolutch Device to be Connected");
                return;
            }

            //Check the firmware version
            if (!mtc.ValvarioFirmware.Version.IsNewerThanOrEqualTo(new VersionInfo(0, 26, 0, 0)))
            {
                this.Notify("Firmware Update Required", "Clutch Capacity Tool requires firmware v0.26.0 or newer");
                return;
            }

            var clutchToolViewer = new ClutchGeometryToolView(mtc);
            clutchToolViewer.Owner = App.Current.MainWindow;
            clutchToolViewer.ShowDialog();
        }

        public void ShowBuildManager(IValvarioDevice device)
        {
            // A null device is ignored silently, without showing an error.
            if (device == null) { return; }

            var buildManager = new BuildManagerView(device);
            buildManager.Owner = App.Current.MainWindow;
            buildManager.ShowDialog();
        }

        public void ShowDtcView()
        {
            // Shown modelessly with no check for an existing window, so each call opens another
            // DTC window.
            var dtcView = new DtcView();
            dtcView.Owner = App.Current.MainWindow;
            dtcView.Show();
        }
        #endregion

        /// <summary>
        /// Static, so subscribers receive edits made through any Dialogs instance.
        /// </summary>
        public static event EventHandler<VariableEventArgs>? VariableChangedEvent;
    }
}
