/*
 * Holds the application's single gauge layout and runtimes-view layout, built once in a static
 * field and reached through GetGauges. The constructor subscribes to the app controller's
 * new-device notification, and each notification that carries a device calls Init, which asks the
 * file service to reload both layouts. SetLayout disposes the outgoing main layout, swaps in the
 * new one and raises GaugesLayoutChanged, while SetRuntimesViewLayout only swaps. SaveGaugeLayout
 * decides from configuration and dialog answers whether to write the layouts back.
 */
using CyreZa.Core.Languages;
using System;

namespace CyreZa.Core
{
    public class Gauges
    {
        private ApplicationController _appController;

        public event EventHandler<GaugeLayoutEventArgs> GaugesLayoutChanged;

        public static Gauges GetGauges()
        {
            return _instance;
        }

        public GaugesLayout Layout { get; protected set; }

        public GaugesLayout RuntimesViewLayout { get; protected set; }

        /// <summary>
        /// The constructor runs when this field is initialised, so Factory.AppController must
        /// already be set by the time any static member of Gauges is first used.
        /// </summary>
        private static readonly Gauges _instance = new Gauges();

        /// <summary>
        /// Private constructor, to avoid the compiler creating a separate parameterless constructor 
        /// for initialiser.
        /// </summary>
        private Gauges()
        {
            _appController = Factory.AppController;
            Layout = new GaugesLayout("Default");
            RuntimesViewLayout = new GaugesLayout("Default");
            _appController.NewDeviceLoaded += _master_NewDeviceLoaded;
        }

        private void _master_NewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            if (e.Device != null)
            {
                Init();
            }
        }

        public void Init()
        {
            Factory.Files.LoadGaugeLayout(null);
            Factory.Files.LoadRuntimesViewLayout(null);
        }

        public void SetLayout(GaugesLayout newLayout)
        {
            // The previous layout is disposed before being replaced, so callers must not keep
            // using the old instance after this call.
            Layout?.Dispose();

            Layout = newLayout;

            var e2 = new GaugeLayoutEventArgs(Layout);
            GaugesLayoutChanged?.Invoke(this, e2);
        }

        public void SetRuntimesViewLayout(GaugesLayout newLayout)
        {
            RuntimesViewLayout = newLayout;
        }

        public void SaveGaugeLayout()
        {
            if (Layout == null)
                return;

            // Nothing is written unless the main layout reports unsaved changes, and the
            // runtimes-view layout is only offered for saving in that same case.
            if (Layout.SaveRequired)
            {
                //Needed for when app shutting down and Dialogs.AskQuestion not available!
                if (AppConfig.AskSaveGaugeLayout &&
                    Factory.Dialogs.AskQuestion("Save Gauge Layout", StringsGeneral.SaveGaugeLayoutOnExit, StringsGeneral.Save, StringsGeneral.DontSave))
                {

                    Factory.Files.SaveGaugeLayout(Layout);
                }
                else if (!AppConfig.AskSaveGaugeLayout)
                {
                    // When not asking, the layout is saved without a prompt.
                    Factory.Files.SaveGaugeLayout(Layout);
                }

                if (AppConfig.DeveloperMode &&
                    Factory.Dialogs.AskQuestion("Save Runtimes View Layout", "Save Runtimes View Layout?", 
                    StringsGeneral.Save, StringsGeneral.DontSave))
                {
                    Factory.Files.SaveRuntimesViewLayout(RuntimesViewLayout);
                }
            }
        }
    }
}
