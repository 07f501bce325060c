using CyreZa.Core;
using EmNetServer;

namespace CyreZa.Tests;

/// <summary>
/// The build manager asks the build server (a licence server, here its refusing stand-in)
/// which builds the device may use.
/// </summary>
[Collection("App")]
public class BuildManagerTests
{
    [Fact]
    public async Task NoBuildIsEnabledWhenTheServerRefuses()
    {
        using var server = new RefusingBuildServer();
        TestUiFactory.Install();
        AppConfig.Write("Comms", "BuildServerUrl", server.Url);
        var manager = new BuildManagerViewModel(null!);

        await manager.OnLoaded();

        Assert.Equal(1, server.RequestCount);
        Assert.Equal("/api/v1/enabled-builds", server.LastPath);
        Assert.NotEmpty(manager.AvailableBuilds!);
        Assert.DoesNotContain(manager.AvailableBuilds!, b => b.IsAvailable);

        // With no build enabled there is no activation key to ask for.
        manager.CommandEnable.Execute(null);
        Assert.Equal(1, server.RequestCount);
    }
}
