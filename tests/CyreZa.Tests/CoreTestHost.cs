using System.Xml;
using CyreZa.Core;

namespace CyreZa.Tests;

/// <summary>
/// Stands in for the WPF host of CyreZa.Core in tests: dispatcher actions run at once on the
/// calling thread and settings live in memory. It builds no views.
/// </summary>
internal sealed class TestUiFactory : IUiFactory, IAppConfigStorage
{
    private readonly Dictionary<string, string> _settings = new();

    public static void Install() => Factory.SetUiFactory(new TestUiFactory());

    public Version AppVersion { get; } = new Version(1, 0);
    public IAppConfigStorage AppConfigStorage => this;
    [ThreadStatic] private static Queue<Action>? _posted;

    /// <summary>
    /// Runs the action at once, except that an action posted (not waited for) while a dispatched
    /// action runs waits until that one is done, as on the program's dispatcher.
    /// </summary>
    public void RunDispatcherAction(Action action, bool wait = false)
    {
        if (_posted != null)
        {
            if (wait) action(); else _posted.Enqueue(action);
            return;
        }
        _posted = new Queue<Action>();
        try
        {
            action();
            while (_posted.TryDequeue(out var next)) next();
        }
        finally
        {
            _posted = null;
        }
    }

    public string Read(string path, string key, string fallback = "") => _settings.GetValueOrDefault($"{path}/{key}", fallback);
    public T Read<T>(string path, string key, T fallback = default) where T : struct =>
        _settings.TryGetValue($"{path}/{key}", out var value) ? (T)Convert.ChangeType(value, typeof(T)) : fallback;
    public void Write(string path, string key, string value) => _settings[$"{path}/{key}"] = value;
    public void Write<T>(string path, string key, T value) where T : struct => _settings[$"{path}/{key}"] = value.ToString()!;

    public void CreateStartupItems() { }
    public void ShutdownUserInterface() { }
    public string SelectFolder(string currentPath = null!) => currentPath;
    public ILoggingTab CreateLoggingTab(XmlNode tabNode, ILoggingLayout parentLayout) => throw new NotSupportedException();
    public ILoggingTab CreateLoggingTab(int id, ILoggingLayout parentLayout, string header = "New Tab") => throw new NotSupportedException();
    public ILoggingView CreateLoggingView(XmlNode viewNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingView CreateLoggingView(ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingChart CreateLoggingChart(XmlNode chartNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingChart CreateLoggingChart(DataLoggingChartTypes chartType, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, XmlNode gaugeTab) => throw new NotSupportedException();
    public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, string header) => throw new NotSupportedException();
    public IGauge CreateGauge(IGaugeTab parentTab, XmlNode gaugeNode) => throw new NotSupportedException();
    public IGauge CreateGauge(IGaugeTab parentTab, GaugeTypes gaugeType, string title, double top = 5, double left = 5) => throw new NotSupportedException();
}
