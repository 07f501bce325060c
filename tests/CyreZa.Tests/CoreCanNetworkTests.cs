/*
 * Checks that CanNetwork.FindItem searches every level of the tree, both by numeric ID (a node's
 * ID or a message's MessageId) and by label, and returns null when nothing matches; the
 * constructor installs the test UI factory first.
 */
using CyreZa.Core;

namespace CyreZa.Tests;

public class CoreCanNetworkTests
{
    public CoreCanNetworkTests()
    {
        TestUiFactory.Install();
    }

    [Fact]
    public void FindItemSearchesTheWholeTreeByIdAndByName()
    {
        var network = new CanNetwork("Vehicle");
        var engine = new CanNetworkNode("Engine") { ID = 7 };
        var gearbox = new CanNetworkNode("Gearbox") { ID = 8 };
        Assert.True(network.AddItem(engine, network));
        Assert.True(network.AddItem(gearbox, network));

        var speed = new CanNetworkMessage("Wheel Speeds") { MessageId = 0x120 };
        gearbox.AddMessage(speed);

        Assert.Same(engine, network.FindItem(7));
        // The message is found even though it sits one level below the nodes.
        Assert.Same(speed, network.FindItem(0x120));
        Assert.Same(speed, network.FindItem("Wheel Speeds"));
        Assert.Same(gearbox, network.FindItem("Gearbox"));
        Assert.Null(network.FindItem(99));
        Assert.Null(network.FindItem("Brakes"));
    }
}
