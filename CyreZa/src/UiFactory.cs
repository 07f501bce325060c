using System;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using CyreZa.Core;
using Valvario.Common;

namespace CyreZa
{
    /// <summary>
    /// The program's side of <see cref="IUiFactory"/>: builds the logging and gauge pieces from the
    /// classes of this assembly, runs actions on the UI thread, holds the settings store and the
    /// folder picker, and ends the user interface.
    /// </summary>
    public class UiFactory : IUiFactory
    {
        private Dispatcher? _uiDispatcher;

        /// <inheritdoc/>
        public Version AppVersion => App.AppVersion;

        /// <summary>
        /// Settings live in the registry under HKCU\SOFTWARE\Valvario\CyreZa.
        /// </summary>
        public IAppConfigStorage AppConfigStorage => RegistryAccess.Instance;

        /// <summary>
        /// Sets the dispatcher of the UI thread that actions are run on.
        /// </summary>
        public void SetUIDispatcher(Dispatcher dispatcher)
        {
            _uiDispatcher = dispatcher;
        }

        /// <summary>
        /// Runs the action on the UI thread; with <paramref name="wait"/> the call returns when it
        /// has run, otherwise it is queued. On the UI thread itself a waited action runs at once.
        /// </summary>
        public void RunDispatcherAction(Action action, bool wait = false)
        {
            var dispatcher = _uiDispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                action();
                return;
            }

            if (wait)
            {
                if (dispatcher.CheckAccess())
                {
                    action();
                }
                else
                {
                    dispatcher.Invoke(action);
                }
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// The start-up views are placed by the region registrations of MainModule, so no item is
        /// created here.
        /// </summary>
        public void CreateStartupItems()
        {
        }

        public ILoggingTab CreateLoggingTab(XmlNode tabNode, ILoggingLayout parentLayout) => new LoggingTab(tabNode, parentLayout);

        public ILoggingTab CreateLoggingTab(int id, ILoggingLayout parentLayout, string header = "New Tab") => new LoggingTab(id, parentLayout, header);

        public ILoggingView CreateLoggingView(XmlNode viewNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => new LoggingView(viewNode, parentLayout, parent);

        public ILoggingView CreateLoggingView(ILoggingLayout parentLayout, ILoggingLayoutItem parent) => new LoggingView(parentLayout, parent);

        public ILoggingChart CreateLoggingChart(XmlNode chartNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => new LoggingChart(chartNode, parentLayout, parent);

        public ILoggingChart CreateLoggingChart(DataLoggingChartTypes chartType, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => new LoggingChart(chartType, parentLayout, parent);

        public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, XmlNode gaugeTab) => new GaugeTab(parentLayout, gaugeTab);

        public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, string header) => new GaugeTab(parentLayout, header);

        /// <summary>
        /// Builds the gauge named by the node's "Type" attribute; an unknown type gives null.
        /// </summary>
        public IGauge CreateGauge(IGaugeTab parentTab, XmlNode gaugeNode)
        {
            var typeName = XMLParser.AttributeToString(gaugeNode, "Type", "");
            if (!Enum.TryParse(typeName, out GaugeTypes gaugeType))
            {
                Factory.Logger.Log("Unknown gauge type: " + typeName, LogLevel.Warning);
                return null;
            }

            return gaugeType switch
            {
                GaugeTypes.List => new RuntimeListGauge(parentTab, gaugeNode),
                GaugeTypes.Target => new TargetGauge(parentTab, gaugeNode),
                GaugeTypes.Dial => new DialGauge(parentTab, gaugeNode),
                GaugeTypes.Numeric => new NumericGauge(parentTab, gaugeNode),
                GaugeTypes.Bar => new BarGauge(parentTab, gaugeNode),
                GaugeTypes.Strip => new StripChartGauge(parentTab, gaugeNode),
                _ => null,
            };
        }

        public IGauge CreateGauge(IGaugeTab parentTab, GaugeTypes gaugeType, string title, double top = 5, double left = 5)
        {
            return gaugeType switch
            {
                GaugeTypes.List => new RuntimeListGauge(parentTab, title, top, left),
                GaugeTypes.Target => new TargetGauge(parentTab, title, top, left),
                GaugeTypes.Dial => new DialGauge(parentTab, title, top, left),
                GaugeTypes.Numeric => new NumericGauge(parentTab, title, top, left),
                GaugeTypes.Bar => new BarGauge(parentTab, title, top, left),
                GaugeTypes.Strip => new StripChartGauge(parentTab, title, top, left),
                _ => null,
            };
        }

        /// <summary>
        /// Asks for a folder, starting in <paramref name="currentPath"/>; null when cancelled.
        /// </summary>
        public string SelectFolder(string currentPath = null)
        {
            string selected = null;
            RunDispatcherAction(() =>
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = currentPath ?? "" };
                if (dialog.ShowDialog() == true)
                {
                    selected = dialog.FolderName;
                }
            }, true);
            return selected;
        }

        /// <summary>
        /// Ends the process. The application controller has already stopped comms and logging and
        /// saved the layouts; the shell's Closing handler would ask to close again, so the windows
        /// are not closed one by one.
        /// </summary>
        public void ShutdownUserInterface()
        {
            Environment.Exit(0);
        }
    }
}
