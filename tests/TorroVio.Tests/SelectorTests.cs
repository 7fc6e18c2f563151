using TorroVio.Models;
using TorroVio.Services;

namespace TorroVio.Tests;

public class SelectorTests
{
    private static AreaItem Group(params int[] ids) =>
        new() { Area = new Area { NodeId = ids[0], RegionName = "华南线路", CityName = "广州", CollapseGroup = 7, CollapseNodeIds = [.. ids] } };

    [Fact]
    public void ResolveHonoursForcedNodeAndExclusions()
    {
        var group = Group(201, 202);
        group.Area.ForcedNodeId = 202;
        Assert.Equal(202, AreaNodeSelector.ResolveActualNode(group, new HashSet<int>()).NodeId);
        Assert.Equal(201, AreaNodeSelector.ResolveActualNode(group, new HashSet<int> { 202 }).NodeId);

        var plain = Group(201, 202);
        for (var i = 0; i < 20; i++)
            Assert.Equal(202, AreaNodeSelector.ResolveActualNode(plain, 201).NodeId);
    }

    [Fact]
    public void NothingLeftWhenEveryNodeOfTheGroupIsExcluded()
    {
        var group = Group(201, 202);

        Assert.True(AreaNodeSelector.HasConnectableNode(group, new HashSet<int> { 201 }));
        Assert.False(AreaNodeSelector.HasConnectableNode(group, new HashSet<int> { 201, 202 }));
        Assert.False(AreaNodeSelector.HasConnectableNode(new AreaItem { Area = new Area { NodeId = 101 } }, 101));
        Assert.Equal(201, AreaNodeSelector.ResolveActualNode(group, new HashSet<int> { 201, 202 }).NodeId);
        Assert.Equal("sk5:2:广州:7:201", AreaNodeSelector.BuildRandomScopeKey("sk5", 2, group));
    }

    [Fact]
    public void ExpandGivesEachNodeOfCheckedLinesLessExclusions()
    {
        var lines = new[] { Group(201, 202), new AreaItem { Area = new Area { NodeId = 101 } } };

        var expanded = AreaNodeSelector.ExpandActualNodeAreas(lines, new HashSet<int> { 202 });

        Assert.Equal([201, 101], expanded.Select(a => a.NodeId));
        Assert.All(expanded, a => Assert.Equal(a.NodeId, a.Area.ForcedNodeId));
    }

    [Fact]
    public void DisplayNameRenamesVirtualMixedLines()
    {
        Assert.Equal("随机自营B", new Area { Name = "混合大宽带2" }.DisplayName);
        Assert.Equal("华东线路", new Area { NodeId = 5, Name = "x", RegionName = "华东线路" }.DisplayName);
        Assert.Equal("x", new Area { NodeId = 5, Name = "x" }.DisplayName);
    }
}
