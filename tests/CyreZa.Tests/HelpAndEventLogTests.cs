/*
 * Setting HelpKey on HelpViewModel fills its main, secondary and hint texts from Language's help
 * strings, and an unknown key gives null or the fallback passed in. The second test subscribes to
 * FrontEndLogger.NewFrontEndLog around two logged messages, one Informative and one Debug, and
 * checks which of them is raised.
 */
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;

namespace CyreZa.Tests;

/// <summary>The help pane's texts by help key, and the event log window's messages.</summary>
[Collection("App")]
public class HelpAndEventLogTests
{
    [Fact]
    public void HelpKeyGivesItsTextsAndMissingKeysFallBack()
    {
        var help = new HelpViewModel { HelpKey = "CanBrpPtc" };
        // The secondary text of "CanBrpPtc" is the help string stored under the key with "2"
        // appended.
        Assert.Equal(Language.FindHelpString("CanBrpPtc2"), help.HelpTextSecondary);
        Assert.True(help.HasSecondaryText);

        help.HelpKey = "ActiveLevel";
        Assert.Equal("Active Level", help.HelpTextMain);
        Assert.Equal("", help.HelpTextSecondary);
        Assert.False(help.HasSecondaryText);
        Assert.Equal("", help.HelpTextHint);

        Assert.Null(Language.FindHelpString("NoSuchHelpKey"));
        Assert.Equal("Fallback", Language.FindHelpString("NoSuchHelpKey", "Fallback"));
    }

    [Fact]
    public void EventLogReceivesLoggedMessagesAtItsLevel()
    {
        var shown = new List<string>();
        EventHandler<FrontEndLoggerEventArgs> onLog = (_, e) =>
        {
            // The "EventLog:" prefix keeps out messages other code logs meanwhile, and the lock
            // lets any thread that raises the event add to the list.
            if (e.Message.StartsWith("EventLog:")) lock (shown) shown.Add(e.Message);
        };
        FrontEndLogger.NewFrontEndLog += onLog;
        try
        {
            Factory.Logger.Log("EventLog: device opened", LogLevel.Informative);
            Factory.Logger.Log("EventLog: frame detail", LogLevel.Debug);
        }
        finally
        {
            FrontEndLogger.NewFrontEndLog -= onLog;
        }

        // Only the Informative message arrives; the Debug message is not raised to front-end
        // subscribers.
        Assert.Equal(["EventLog: device opened"], shown);
    }
}
