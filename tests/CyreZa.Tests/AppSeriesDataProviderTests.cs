/*
 * Checks that SeriesDataProvider turns a logged runtime's samples into chart points. History
 * leaves out NaN gaps and follows the series' stored data type. Updates, once resumed, push the
 * whole log, then only new points until paused.
 */
using CyreZa.Core;

namespace CyreZa.Tests;

/// <summary>
/// The logging charts take a logged runtime's points through the program's SeriesDataProvider.
/// </summary>
public class AppSeriesDataProviderTests
{
    public AppSeriesDataProviderTests()
    {
        // xUnit builds a new instance for each test, so the factory is installed before every
        // test.
        TestUiFactory.Install();
    }

    private static Runtime NewLoggedRuntime()
    {
        // Scaling 2 and offset 10 make a raw 100 show as 100 * 2 + 10 = 210.
        var runtime = new Runtime(null, 7, "Engine Speed", "RPM", Valvario.Common.RuntimeTypes.UInt16, mult: 2, offset: 10);
        runtime.LogValue(0.0f, 100);
        // This NaN sample is the gap that history leaves out.
        runtime.LogValue(0.1f, float.NaN);
        runtime.LogValue(0.2f, 300);
        return runtime;
    }

    [Fact]
    public void HistoricalDataIsTheLoggedPointsInDisplayUnitsWithoutGaps()
    {
        var runtime = NewLoggedRuntime();
        var provider = new SeriesDataProvider(runtime);

        var data = provider.GetHistoricalData();
        Assert.Equal(new[] { 0.0f, 0.2f }, data.XValues);
        Assert.Equal(new[] { 100f, 300f }, data.YValues);

        // Raw samples are scaled by the runtime: display = raw * 2 + 10.
        runtime.LoggedSeries!.StoredDataType = LoggedDataTypes.RawValues;
        Assert.Equal(new[] { 210f, 610f }, provider.GetHistoricalData().YValues);
    }

    [Fact]
    public void UpdatesPushTheLogFromItsStartThenOnlyNewPointsUntilPaused()
    {
        var runtime = NewLoggedRuntime();
        var provider = new SeriesDataProvider(runtime);
        var batches = new System.Collections.Concurrent.BlockingCollection<XyValues>();
        // Batches arrive on another thread; TryTake waits up to 2000 ms for each one.
        provider.SubscribeUpdates(batches.Add);

        provider.ResumeUpdates();
        Assert.True(batches.TryTake(out var first, 2000));
        Assert.Equal(new[] { 0.0f, 0.2f }, first.XValues);

        runtime.LogValue(0.3f, 400);
        Assert.True(batches.TryTake(out var second, 2000));
        Assert.Equal(new[] { 0.3f }, second.XValues);
        Assert.Equal(new[] { 400f }, second.YValues);

        provider.PauseUpdates();
        runtime.LogValue(0.4f, 500);
        // Three intervals give any pending push time to arrive, so an empty take shows that
        // pausing stopped updates.
        Assert.False(batches.TryTake(out _, 3 * SeriesDataProvider.UpdateInterval));
    }
}
