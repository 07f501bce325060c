/*
 * Lets core code create user interface objects through an interface: the factory builds logging
 * tabs, views and charts, gauge tabs and gauges, and also exposes the app version, config storage,
 * a folder picker and shutdown.
 */
#region Usings
using Valvario.Common;
using System.Xml;
#endregion

namespace CyreZa.Core
{
    /// <summary>
    /// The IUiFactory is a manufacturing interface that UpDateToolApp uses to create specific implementations of implemented interfaces. 
    /// </summary>    
    public interface IUiFactory
    {
        public Version AppVersion { get; }
        /// <summary>
        /// The wait flag, false by default, chooses whether the caller waits for the action to run.
        /// </summary>
        public void RunDispatcherAction(Action action, bool wait = false);

        public void CreateStartupItems();
        public IAppConfigStorage AppConfigStorage { get; }
        /// <summary>
        /// Most Create methods come in pairs, one taking an XmlNode from a saved layout and one
        /// building a new item from arguments; a new logging tab gets the header "New Tab" unless
        /// one is given.
        /// </summary>
        public ILoggingTab CreateLoggingTab(XmlNode tabNode, ILoggingLayout parentLayout);
        public ILoggingTab CreateLoggingTab(int id, ILoggingLayout parentLayout, string header = "New Tab");
        public ILoggingView CreateLoggingView(XmlNode viewNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent);
        public ILoggingView CreateLoggingView(ILoggingLayout parentLayout, ILoggingLayoutItem parent);
        public ILoggingChart CreateLoggingChart(XmlNode chartNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent);
        public ILoggingChart CreateLoggingChart(DataLoggingChartTypes chartType, ILoggingLayout parentLayout, ILoggingLayoutItem parent);        
        public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, XmlNode gaugeTab);
        public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, string header);

        public IGauge CreateGauge(IGaugeTab parentTab, XmlNode gaugeNode);
        /// <summary>
        /// A gauge made without XML is placed at top 5 and left 5 unless other positions are
        /// passed.
        /// </summary>
        public IGauge CreateGauge(IGaugeTab parentTab, GaugeTypes gaugeType, string title, double top = 5, double left = 5);

        
        public string SelectFolder(string currentPath = null);

        public void ShutdownUserInterface();
    }
}
