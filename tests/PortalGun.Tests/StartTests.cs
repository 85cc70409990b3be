/*
 * Boots the world and checks the plugin's load line and config sections, then that the debug
 * channel answers known and unknown commands.
 */
using System.IO;
using Xunit;

namespace PortalGun.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithEverySectionBound()
        {
            // Boot runs first, so later tests find the plugin already loaded.
            World.Boot();
            Assert.Contains("Portal Gun 1.26.4 loaded", World.Log);
            string cfg = File.ReadAllText(Path.Combine(World.BepInEx, "config", Plugin.Guid + ".cfg"));
            foreach (string section in new[] { "[Debug]", "[Portals]", "[Rendering]", "[Teleporters]", "[Portal modes]", "[Dimensions]", "[Portal Gun set]" })
                Assert.Contains(section, cfg);
        }

        [Fact]
        public void DebugChannelAnswersCommands()
        {
            Assert.Equal("ok at (1.00, 2.00, 3.00)", World.Cmd("tp 1 2 3"));
            Assert.Contains("scene 'Arena'", World.Cmd("where"));
            // An unknown command gets an answer starting with "error" rather than none.
            Assert.StartsWith("error", World.Cmd("no-such-command"));
        }
    }
}
