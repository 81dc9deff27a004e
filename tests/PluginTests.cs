using CriticalPath.Example;
using Xunit;

namespace CriticalPath.Tests
{
    public class PluginTests
    {
        [Fact]
        public void OpeningTheInventoryShowsThePanel()
        {
            Host.NewWorld();
            Host.Join(("Wood", 20), ("Hammer", 1));
            Host.Frame();
            string panel = World.Panel();
            Assert.StartsWith("Critical Path\nNext boss: Eikthyr. Armor 0/6 (low).", panel);
            Assert.Contains("Still to bring: 2 Deer trophy.", panel);
        }
    }
}
