/*
 * OpenDevice builds, on its first call, a device whose firmware has one Int16 runtime, and makes
 * it the current device whenever another is open, so every test calls it first. RawLog writes the
 * binary per-runtime log field by field, so tests can make files with chosen series and a
 * deliberately wrong checksum. The Points helpers turn a series into (time, value) pairs for
 * comparison, and Flat lets saved XML be matched as a substring whatever its indentation. The
 * static fields carry the device from test to test, so the tests may run in any order.
 */
using System.Text;
using System.Xml;
using CyreZa.Core;
using Ionic.Zip;
using DeviceTypes = CyreZa.Core.DeviceTypes;

namespace CyreZa.Tests;

/// <summary>
/// Recording, opening, importing, saving and exporting logs, and the gauge and logging
/// layouts, through DataLogging, FileHandler, LogFileHandler, XMLHandler and the layout classes.
/// A µPDM4 with one runtime, "Rpm", stands as the open device.
/// </summary>
[Collection("App")]
public class LoggingTests
{
    /// <summary>
    /// One temporary folder for every test; it is also set as the auto-save folder, so recorded
    /// logs are written here.
    /// </summary>
    private static readonly string Dir = Directory.CreateTempSubdirectory("logging").FullName;
    /// <summary>
    /// Set on the first OpenDevice call and reused afterwards; _rpm is non-null whenever _device
    /// is.
    /// </summary>
    private static IValvarioDevice? _device;
    private static IRuntime? _rpm;

    /// <summary>Installs the host stand-ins and opens the device, once per process.</summary>
    private static IRuntime OpenDevice()
    {
        TestHost.Start();
        AppConfig.Write("Paths", "LogAutoSaveInitDir", Dir);
        if (_device == null)
        {
            _device = Factory.CreateDevice(DeviceTypes.uPDM4, 2);
            var firmware = Factory.CreateValvarioFirmware(_device, 1, 2, 0, 0);
            _device.Firmware = firmware;
            var doc = new XmlDocument();
            // Runtime ID 5 is the value the logging layout test's Runtimes="5" attribute refers
            // to.
            doc.LoadXml("<Runtime ID=\"5\" Abbreviation=\"Rpm\" DataType=\"Int16\" />");
            _rpm = Factory.CreateRuntime(firmware, doc.DocumentElement!);
            firmware.Runtimes.AddRuntime(_rpm);
        }
        // Switches device only when another test left a different device, or none, current.
        if (Factory.AppController.CurrentDevice != _device)
        {
            // DataLogging subscribed first, so it has handled the new device when this is set.
            _ = Factory.DataLogger;
            TestHost.AfterDeviceAnnounced(() => Factory.AppController.SetDevice(_device));
        }
        return _rpm!;
    }

    /// <summary>A raw per-runtime log (.mlf) as the logger writes it: header, series blocks, checksum.</summary>
    private static byte[] RawLog(long checksumError = 0, params (string Abbreviation, (float T, float V)[] Points)[] series)
    {
        var stream = new MemoryStream();
        // The true argument leaves the stream open, and BinaryWriter writes each string
        // length-prefixed in UTF-8.
        using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // The device name "uPDM4" and serial 42 written here are read back by the raw-open
            // test.
            w.Write(LogFileHandler.LogFileHeader); w.Write("1.2"); w.Write(150); w.Write("uPDM4"); w.Write(42u);
            w.Write("1.2.0.0"); w.Write(float.NaN); w.Write((byte)0); w.Write((byte)4); w.Write("now"); w.Write("");
            w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write("");
            // The series count comes first; 0xAAAA and 0xBBBB are written here and also feed the
            // checksum.
            w.Write(series.Length); w.Write(long.MaxValue); w.Write(0); w.Write(0xAAAAu); w.Write(0xBBBBu);
            foreach (var (abbreviation, points) in series)
            {
                // Each block holds a marker word, the abbreviation written twice, then the point
                // count as a long and one float pair per point.
                w.Write(0xAAAAu); w.Write(0); w.Write(7); w.Write(abbreviation); w.Write(abbreviation); w.Write(-1);
                w.Write((long)points.Length);
                foreach (var (t, v) in points)
                {
                    w.Write(t); w.Write(v);
                }
            }
            // The checksum depends only on the series count, not on the points. With one series it
            // is 43690 + 48059 + 1 + 1 = 91751; a checksumError of 1 gives 91752, and the open
            // refuses that file.
            w.Write(0xAAAAL + 0xBBBB + series.Length + 1 + checksumError);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Zip pairs times and values by index.
    /// </summary>
    private static (float T, float V)[] Points(ILoggingDataSeries series) => series.GetAllXPoints().Zip(series.GetAllYPoints()).ToArray();

    /// <summary>
    /// A missing file or series throws with the abbreviation as its message, so a failed assert
    /// names the series.
    /// </summary>
    private static (float T, float V)[] Points(LogFileData? data, string abbreviation) =>
        Points(data?.TryGetDataSeries(abbreviation) ?? throw new KeyNotFoundException(abbreviation));

    /// <summary>The file's XML on one line, without indentation.</summary>
    private static string Flat(string path) => string.Concat(File.ReadAllLines(path).Select(l => l.Trim()));

    [Fact]
    public void RecordingLogsTheChangingRuntimeAndAutoSavesItAsMlf()
    {
        var rpm = OpenDevice();
        var logging = Factory.DataLogger;
        var before = logging.LoadedLogFile;

        // Set before Start, so the first sample at time 0 holds 1000.
        rpm.UpdateRawValue(1000);
        logging.Start();
        // The two sleeps let samples be taken both before and after the value changes.
        Thread.Sleep(500);
        rpm.UpdateRawValue(2000);
        Thread.Sleep(700);
        logging.Stop();

        var recorded = Points(rpm.LoggedSeries);
        Assert.Equal((0f, 1000f), recorded[0]);
        // Distinct keeps first-seen order, so this also checks that 1000 precedes 2000.
        Assert.Equal(new float[] { 1000, 2000 }, recorded.Select(p => p.V).Distinct());
        Assert.Equal(recorded.OrderBy(p => p.T), recorded);
        // The last sample's time lies within 0.01 s of the logger's running Seconds.
        Assert.InRange(recorded[^1].T, logging.Seconds - 0.01f, logging.Seconds + 0.01f);

        // The auto-save may finish after Stop returns, so the test polls for up to 10 s for a new
        // loaded file.
        Assert.True(TestHost.Until(() => logging.LoadedLogFile != before, 10000));
        var saved = logging.LoadedLogFile;
        Assert.StartsWith("LogAutoSave_", saved.FileName);
        Assert.EndsWith(".mlf", saved.FileName);
        Assert.Contains(saved, logging.LogFiles);
        // Reopened from disk, the saved file holds exactly the recorded pairs.
        Assert.Equal(recorded, Points(Factory.Files.OpenLogFile(saved.FilePath), "Rpm"));
    }

    [Fact]
    public void MlfOpensZippedAndRawWithItsSeriesAndABadChecksumIsRefused()
    {
        OpenDevice();
        var points = new (float, float)[] { (0f, 1f), (0.5f, 2f), (1.25f, 3f) };
        var raw = Path.Combine(Dir, "raw.mlf");
        File.WriteAllBytes(raw, RawLog(0, ("Tps", points)));
        var zipped = Path.Combine(Dir, "zipped.mlf");
        using (var zip = new ZipFile())
        {
            zip.AddEntry("_metadata", ((MemoryStream)new XMLHandler().WriteLogMetaXmlStream(new LogFileMetaData { TargetDeviceName = "Bench" })).ToArray());
            // This entry holds a second series with no points.
            zip.AddEntry("PcLog_PerRuntime.mlf", RawLog(0, ("Tps", points), ("Empty", Array.Empty<(float, float)>())));
            zip.Save(zipped);
        }
        var corrupt = Path.Combine(Dir, "corrupt.mlf");
        File.WriteAllBytes(corrupt, RawLog(1, ("Tps", points)));

        var rawData = Factory.Files.OpenLogFile(raw);
        Assert.Equal(points, Points(rawData, "Tps"));
        // The start and end times are the first and last point times, 0 and 1.25.
        Assert.Equal((0f, 1.25f, "uPDM4", 42u), (rawData!.StartTime, rawData.EndTime, rawData.MetaData.TargetDeviceName, rawData.MetaData.DeviceSerialNumber));

        // The metadata entry stands for the header's fields; a series with no points is left out.
        var zippedData = Factory.Files.OpenLogFile(zipped);
        Assert.Equal(Points(rawData, "Tps"), Points(zippedData, "Tps"));
        Assert.Equal(new[] { "Tps" }, zippedData!.DataSeriesCollection.Keys);
        Assert.Equal("Bench", zippedData.MetaData.TargetDeviceName);

        // A checksum mismatch gives null rather than an exception.
        Assert.Null(Factory.Files.OpenLogFile(corrupt));
    }

    [Fact]
    public void CsvImportsIntoSeriesByTheOptionsIsSavedAsAndExportedBackAndAnEmptyCsvIsRefused()
    {
        OpenDevice();
        var csv = Path.Combine(Dir, "bench.csv");
        // The first two comment lines supply the device name and serial, and the other two are
        // skipped. "short;row" has too few fields and is dropped, leaving three points. The times
        // in column 1 are in milliseconds, so 500 becomes 0.5 s.
        File.WriteAllText(csv, "#Device: Bench\n#Serial: 77\n#Bench run\n#Dyno 2\nRpm;Time;Tps\n1000;0;5\n1100;500;6.5\nshort;row\n1200;1000;7\n");
        // Answers the import-options dialog that the import opens.
        TestDialogs.Instance.Answers[nameof(IDialogs.ShowCsvImportOptions)] = new CsvImportOptions { Delimiter = ';', TimeChannel = 1, TimeUnits = CsvTimeUnits.Milliseconds, CommentChar = "#" };
        var logging = Factory.DataLogger;

        // As the log manager's import ends, once the file is picked.
        var file = new LogFile(csv) { LogFileType = DataLogFileTypes.CSVLogFile };
        logging.OpenLogFile(file);
        // The open does not finish at once, so the test waits for the file to be loaded and to
        // carry data.
        Assert.True(TestHost.Until(() => logging.LoadedLogFile == file && file.Data != null, 10000));
        var data = file.Data;

        Assert.Equal(new[] { (0f, 1000f), (0.5f, 1100f), (1f, 1200f) }, Points(data, "Rpm"));
        Assert.Equal(new[] { 5f, 6.5f, 7f }, Points(data, "Tps").Select(p => p.V));
        // One decimal is taken from the value 6.5.
        Assert.Equal(1, data.DataSeriesCollection["Tps"].Decimals);
        // The duration is 1 s, from the last time of 1000 ms.
        Assert.Equal(("Bench", 77u, 1f), (data.MetaData.TargetDeviceName, data.MetaData.DeviceSerialNumber, data.Duration));

        // Save As and Export, as FileHandler runs them once the file is picked.
        var handler = new LogFileHandler();
        var mlf = Path.Combine(Dir, "bench_saved.mlf");
        // SaveLogFile returns a new LogFile at the target path, while the imported file keeps its
        // CSV path.
        var saved = handler.SaveLogFile(file, mlf, TestHostProxy.Progress())!;
        logging.AddLogFile(saved);
        Assert.Equal(mlf, saved.FilePath);
        Assert.EndsWith("bench.csv", file.FilePath);
        Assert.Contains(saved, logging.LogFiles);
        var exported = Path.Combine(Dir, "bench_export.csv");
        Assert.True(handler.SaveCsvLogFile(file, exported, TestHostProxy.Progress()));
        // After a semicolon import saved its options, the dialog shows that delimiter, so choosing Comma takes effect.
        new CsvImportOptions { Delimiter = ';' }.SaveDefaults();
        // Imported for the MTC, the dialog's first choice, it names the device a log recorded from an MTC names.
        var forMtc = new CsvImportOptionsViewModel(exported);
        forMtc.Delimiter = CsvDelimiters.Comma;
        // ButtonOK commits the view model's choices into ImportOptions, which then answer the next
        // dialog request.
        forMtc.ButtonOK();
        TestDialogs.Instance.Answers[nameof(IDialogs.ShowCsvImportOptions)] = forMtc.ImportOptions;
        var again = Factory.Files.ImportLogFileFromCsv(exported);
        Assert.Equal(DeviceTypes.PraetorPTC.ToString(), again.MetaData.TargetDeviceName);
        var fromMlf = Factory.Files.OpenLogFile(mlf);
        foreach (var name in new[] { "Rpm", "Tps" })
        {
            // Both round trips, through the CSV export and through the saved .mlf, must reproduce
            // the imported pairs.
            Assert.Equal(Points(data, name), Points(again, name));
            Assert.Equal(Points(data, name), Points(fromMlf, name));
        }

        var empty = Path.Combine(Dir, "empty.csv");
        File.WriteAllText(empty, "");
        // An empty CSV yields null.
        Assert.Null(Factory.Files.ImportLogFileFromCsv(empty));
    }

    [Fact]
    public void LogWithNoSeriesIsNeitherSavedNorExported()
    {
        OpenDevice();
        var handler = new LogFileHandler();
        var nothing = Factory.CreateLogFile(Path.Combine(Dir, "nothing.mlf"))!;
        nothing.Data = new LogFileData();
        // With no series, saving returns null and creates no file, while the CSV export throws
        // DisplayableException instead.
        Assert.Null(handler.SaveLogFile(nothing, nothing.FilePath, TestHostProxy.Progress()));
        Assert.False(File.Exists(nothing.FilePath));
        Assert.Throws<DisplayableException>(() => handler.SaveCsvLogFile(nothing, Path.Combine(Dir, "nothing.csv"), TestHostProxy.Progress()));
    }

    [Fact]
    public void GaugeLayoutOfTheDeviceLoadsFilteredAndIsSavedOnCloseAndAnotherKindIsRefused()
    {
        OpenDevice();
        var glf = Path.Combine(Dir, "gauges.glf");
        // Of four tabs, one is for this device, one for MVIC, and two have no Device attribute,
        // one of them headed "[Dev] Debug".
        File.WriteAllText(glf, "<ValvarioGaugeLayout Title=\"Bench\"><Tabs>" +
            "<Tab Header=\"Engine\" Device=\"uPDM4\"><Gauges><Gauge Type=\"Dial\" Title=\"RPM\"><Runtime Name=\"Rpm\" /></Gauge></Gauges></Tab>" +
            "<Tab Header=\"Valves\" Device=\"MVIC\" /><Tab Header=\"[Dev] Debug\" /><Tab Header=\"Any\" /></Tabs></ValvarioGaugeLayout>");
        AppConfig.Write("Paths", "GaugeLayoutPath_updm4", glf);
        // Turned off so that saving does not ask for confirmation.
        AppConfig.AskSaveGaugeLayout = false;

        var gauges = new GaugesViewModel();
        gauges.OnLoaded();
        // The MVIC tab and the "[Dev]" tab are left out of the view.
        Assert.Equal(new[] { "Engine", "Any" }, gauges.GaugeTabs.Select(t => t.Header));
        Assert.Equal("Engine", gauges.CurrentTab?.Header);

        var layout = GaugesViewModel.Layout;
        layout.AddTab(Factory.CreateGaugeTab(layout, "Added"));
        GaugesViewModel.SaveLayout();
        var reloaded = Factory.Files.LoadGaugeLayout(glf);
        // The save still writes all the tabs, hidden ones included, plus the added tab.
        Assert.Equal(new[] { "Engine", "Valves", "[Dev] Debug", "Any", "Added" }, reloaded.Tabs.Select(t => t.Header));
        Assert.Equal("Bench", reloaded.Title);
        Assert.Contains("<Gauge Type=\"Dial\" Title=\"RPM\"><Runtime Name=\"Rpm\" /></Gauge>", Flat(glf));

        var llf = Path.Combine(Dir, "not_gauges.llf");
        File.WriteAllText(llf, "<ValvarioLoggingLayout Title=\"Logging\" />");
        // A logging-layout root is refused as a gauge layout, and reloading from that path keeps
        // the current layout object.
        Assert.Null(Factory.Files.LoadGaugeLayout(llf));
        AppConfig.Write("Paths", "GaugeLayoutPath_updm4", llf);
        gauges.LoadGaugesLayout();
        Assert.Same(layout, GaugesViewModel.Layout);
        gauges.Dispose();
    }

    [Fact]
    public void LoggingLayoutOfTheDeviceLoadsAndSavesItsTabsAndAnotherKindGivesTheDefault()
    {
        OpenDevice();
        var llf = Path.Combine(Dir, "logging.llf");
        File.WriteAllText(llf, "<ValvarioLoggingLayout Title=\"Bench\" Description=\"Two tabs\"><Tabs>" +
            "<Tab Name=\"Engine\"><View Split=\"Vertical\"><Chart Title=\"Speed\" Runtimes=\"5\" /><Chart Type=\"XVsYVsZ\" RuntimeX=\"Rpm\" /></View></Tab>" +
            "<Tab Name=\"Valves\" /></Tabs></ValvarioLoggingLayout>");
        AppConfig.Write("Paths", "LoggingLayoutPath_updm4", llf);
        var logging = Factory.DataLogger;

        // As on opening the device: its own layout.
        logging.LoadLoggingLayout();
        var layout = logging.Layout;
        Assert.Equal(("Bench", "Two tabs"), (layout.Title, layout.Description));
        Assert.Equal(new[] { "Engine", "Valves" }, layout.Tabs.Select(t => t.Name));

        layout.Tabs.Add(Factory.CreateLoggingTab(2, layout, "Added"));
        // SaveIsRequired marks the layout dirty, and SaveLoggingLayout clears the flag after
        // writing.
        layout.SaveIsRequired();
        logging.SaveLoggingLayout();
        Assert.False(layout.SaveRequired);
        var reloaded = Factory.Files.LoadLoggingLayout(llf);
        Assert.Equal(new[] { "Engine", "Valves", "Added" }, reloaded.Tabs.Select(t => t.Name));
        // The chart attributes are written back exactly as they were read.
        Assert.Contains("<Chart Title=\"Speed\" Runtimes=\"5\" /><Chart Type=\"XVsYVsZ\" RuntimeX=\"Rpm\" />", Flat(llf));

        var glf = Path.Combine(Dir, "not_logging.glf");
        File.WriteAllText(glf, "<ValvarioGaugeLayout Title=\"Gauges\" />");
        // Unlike the gauge loader, a file of the wrong kind gives a default layout with a single
        // "Default" tab, not null.
        Assert.Equal(new[] { "Default" }, Factory.Files.LoadLoggingLayout(glf).Tabs.Select(t => t.Name));
    }
}
