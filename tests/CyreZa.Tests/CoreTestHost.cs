using System.Collections.Concurrent;
using System.Reflection;
using System.Xml;
using CyreZa.Core;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>
/// Stands in for the WPF host of CyreZa.Core in tests: dispatcher actions run at once on the
/// calling thread and settings live in memory. It builds no views.
/// </summary>
internal sealed class TestUiFactory : IUiFactory, IAppConfigStorage
{
    private static readonly TestUiFactory _instance = new();
    // Scan timers and CAN threads read settings while a test writes them.
    private readonly ConcurrentDictionary<string, string> _settings = new();

    // One host for all tests: a test installing it again keeps the settings another is using.
    public static void Install() => Factory.SetUiFactory(_instance);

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
        !_settings.TryGetValue($"{path}/{key}", out var value) ? fallback
        : typeof(T).IsEnum ? Enum.Parse<T>(value) : (T)Convert.ChangeType(value, typeof(T));
    public void Write(string path, string key, string value) => _settings[$"{path}/{key}"] = value;
    public void Write<T>(string path, string key, T value) where T : struct => _settings[$"{path}/{key}"] = value.ToString()!;

    public void CreateStartupItems() { }
    public void ShutdownUserInterface() { }
    public string SelectFolder(string currentPath = null!) => currentPath;
    public ILoggingTab CreateLoggingTab(XmlNode tabNode, ILoggingLayout parentLayout) => TestHostProxy.Tab<ILoggingTab>(tabNode);
    public ILoggingTab CreateLoggingTab(int id, ILoggingLayout parentLayout, string header = "New Tab") => TestHostProxy.Tab<ILoggingTab>(TestHostProxy.TabNode("Name", header));
    public ILoggingView CreateLoggingView(XmlNode viewNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingView CreateLoggingView(ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingChart CreateLoggingChart(XmlNode chartNode, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public ILoggingChart CreateLoggingChart(DataLoggingChartTypes chartType, ILoggingLayout parentLayout, ILoggingLayoutItem parent) => throw new NotSupportedException();
    public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, XmlNode gaugeTab) => TestHostProxy.Tab<IGaugeTab>(gaugeTab);
    public IGaugeTab CreateGaugeTab(GaugesLayout parentLayout, string header) => TestHostProxy.Tab<IGaugeTab>(TestHostProxy.TabNode("Header", header));
    public IGauge CreateGauge(IGaugeTab parentTab, XmlNode gaugeNode) => throw new NotSupportedException();
    public IGauge CreateGauge(IGaugeTab parentTab, GaugeTypes gaugeType, string title, double top = 5, double left = 5) => throw new NotSupportedException();
}

/// <summary>
/// Stands in for the host's parts that CyreZa.Core reaches through interfaces: the dialogs
/// (IDialogs), their progress dialogs and the layout tabs the UI factory builds. Each call goes to
/// the handler; a call it leaves unanswered returns the default of its type.
/// </summary>
public class TestHostProxy : DispatchProxy
{
    private Func<MethodInfo, object?[], object?> _handler = (_, _) => null;

    /// <summary>The options the CSV import dialog "returns".</summary>
    public static CsvImportOptions? CsvOptions { get; set; }

    public static T Create<T>(Func<MethodInfo, object?[], object?> handler) where T : class
    {
        var proxy = DispatchProxy.Create<T, TestHostProxy>();
        ((TestHostProxy)(object)proxy)._handler = handler;
        return proxy;
    }

    /// <summary>Dialogs that answer yes, show nothing and hand out <see cref="Progress"/>.</summary>
    public static IDialogs Dialogs() => Create<IDialogs>((m, a) => m.Name switch
    {
        nameof(IDialogs.CreateProgressDialog) => Progress(),
        nameof(IDialogs.ShowCsvImportOptions) => CsvOptions,
        nameof(IDialogs.AskQuestion) => true,
        _ => null,
    });

    /// <summary>
    /// A layout tab as the host builds it from its Tab element (the host's tabs hold views, charts
    /// and gauges): this one keeps the element and writes it back unchanged.
    /// </summary>
    public static T Tab<T>(XmlNode node) where T : class => Create<T>((m, a) => m.Name switch
    {
        nameof(IXmlReadWritable.WriteSelfToXML) => Run(() => node.WriteTo((XmlWriter)a[0]!)),
        "get_Header" or "get_Name" => node.Attributes?["Header"]?.Value ?? node.Attributes?["Name"]?.Value ?? "",
        "get_Device" => node.Attributes?["Device"]?.Value,
        "get_Gauges" => new List<IGauge>(),
        "get_NavigationTriggers" => new List<INavTreeItem>(),
        _ => null,
    });

    /// <summary>The Tab element of a new tab: Header for a gauge tab, Name for a logging tab.</summary>
    public static XmlNode TabNode(string attribute, string header)
    {
        var doc = new XmlDocument();
        var tab = doc.CreateElement("Tab");
        tab.SetAttribute(attribute, header);
        return tab;
    }

    /// <summary>A progress dialog that completes at 100 % and can be cancelled, as the host's does.</summary>
    public static IProgressDialog Progress()
    {
        var cancel = new CancellationTokenSource();
        bool completed = false;
        return Create<IProgressDialog>((m, a) => m.Name switch
        {
            nameof(IProgressDialog.UpdateProgress) when a.Length == 1 => completed |= (double)a[0]! >= 100,
            nameof(IProgressDialog.Cancel) => Run(cancel.Cancel),
            "get_" + nameof(IProgressDialog.IsCompleted) => completed,
            "get_" + nameof(IProgressDialog.CancelToken) => cancel.Token,
            "get_" + nameof(IProgressDialog.IsCancelRequested) => cancel.IsCancellationRequested,
            _ => null,
        });
    }

    private static object? Run(Action action)
    {
        action();
        return null;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var result = _handler(method!, args ?? Array.Empty<object?>());
        var type = method!.ReturnType;
        return result ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
    }
}
