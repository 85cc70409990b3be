using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PortalGun.Tests
{
    public class ModeTests
    {
        static string Since(int from) => World.Log.Substring(from);
        static string Lobby(string key) => SteamMatchmaking.GetLobbyData(new CSteamID(SteamLobby.Instance.CurrentLobbyID), key);
        static FirstPersonController Guest => Object.FindObjectsOfType<FirstPersonController>().First(b => !b.IsOwner);
        static string Path(string row) => "LobbyMenu/PortalSettingsPanel/Selectors/PortalSettings " + row + "/NewWeapon";

        // No mode running, time at its pace, on the map with the local player alive (a decided Take starts over within
        // seconds).
        static void Fresh()
        {
            World.Cmd("timescale 1");
            World.Cmd("mode-run stop");
            if (SceneManager.GetActiveScene().name != "Arena") World.Cmd("explore Arena");
            for (int i = 0; i < 40 && World.Cmd("where").StartsWith("error"); i++) World.Frames(0.5f);
        }

        // Game seconds run four times as fast.
        static void Fast(float gameSeconds)
        {
            World.Cmd("timescale 4");
            World.Frames(gameSeconds / 4f);
            World.Cmd("timescale 1");
        }

        // The Portal Settings window's mode row, from the lobby, then back on the map: the next Take.
        static void ChooseInWindow(int mode)
        {
            World.Cmd("leave");
            World.Frames(1.2f);
            World.Cmd("click LobbyMenu/HostRow/HostSettings/ButtonBar/PortalSettingsButton");
            World.Cmd("select " + mode + " " + Path("Portal mode"));
            World.Cmd("close-portal-settings");
            World.Cmd("explore Arena");
            World.Frames(0.3f);
        }

        [Fact]
        public void ModeHostPlaysTheChosenModeEveryTakeWithItsRules()
        {
            Fresh();
            int from = World.Log.Length;
            try
            {
                ChooseInWindow(1);
                Assert.StartsWith("2;Arena;", Lobby("PortalModes"));
                Assert.Contains("Portal modes: new Take in Portal Arena", Since(from));
                Assert.Contains("Portal modes: phase 'Setup' started (15 s)", Since(from));
                Assert.Contains("Portal modes: state now mode Arena, phase 'Setup'", Since(from));
                Assert.Contains("player 0 (this peer): Real, 25000000 HP", World.Cmd("dimension"));
                World.Cmd("tp 0 -260 0");
                World.Frames(0.2f);
                Assert.Contains("Portal modes: back at spawn", Since(from));
                Assert.DoesNotContain("at (0.00, -2", World.Cmd("where"));
                Assert.StartsWith("ok", World.Cmd("blind fold"));
                World.Frames(0.2f);
                Assert.Contains("blindfolded [0]", Since(from));
                World.Cmd("blind unfold");

                Fast(20f);
                Assert.Contains("frozen [0,1]", Since(from));
                Assert.Contains("Portal modes: No damage off", Since(from));
                Assert.Contains("player 0 (this peer): Real, 100 HP", World.Cmd("dimension"));
                int fight = World.Log.Length;
                World.Cmd("tp 0 -38 0");
                World.Frames(7f);
                Assert.Contains("Mode card: TAKE OVER | Guest wins: last one standing", Since(fight));
                Assert.Contains("Portal modes: new Take in Portal Arena", Since(fight));
            }
            finally
            {
                ChooseInWindow(0);
            }
            Assert.StartsWith("2;Off;", Lobby("PortalModes"));
        }

        [Fact]
        public void ArenaArmsThenGathersThenFights()
        {
            Fresh();
            int from = World.Log.Length;
            Assert.Equal("ok running Arena", World.Cmd("mode-run Arena"));
            World.Frames(0.5f);
            Assert.Matches("right PortalLauncher.*left PortalLauncher", World.Cmd("hands"));
            Assert.Contains("Portal modes: gave player 1 a PortalLauncher", Since(from));
            World.Cmd("tp 5 0.1 5");
            Fast(16f);
            Assert.Contains("Portal modes: 2 weapon(s) mode weapons taken back", Since(from));
            Assert.Contains("Portal modes: back at spawn (-10.00, 0.10, -10.00) (sent back by the mode)", Since(from));
            Assert.Contains("Portal modes: phase 'Get ready' started (3 s)", Since(from));
            Assert.Contains("frozen [0,1]", Since(from));
            Assert.StartsWith("ok right empty, left empty", World.Cmd("hands"));
            Fast(4f);
            Assert.Contains("Portal modes: phase 'Get ready' ended", Since(from));
            Assert.Contains("Portal modes: unfrozen", Since(from));
            World.Cmd("mode-run stop");
        }
    }
}
