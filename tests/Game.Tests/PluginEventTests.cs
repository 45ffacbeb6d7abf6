using Game.Plugins;
using Xunit;

namespace Game.Tests;

public class PluginEventTests
{
    [Fact]
    public void RepairCostDropsAMaterialSetToNothing()
    {
        var e = new StructureRepairEvent { Wood = 4, Stone = 2 };
        e.Wood = 0;
        Assert.False(e.Cost.ContainsKey("wood"));
        Assert.Equal(2, e.Stone);
    }
}
