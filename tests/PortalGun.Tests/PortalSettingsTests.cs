/*
 * Drives the mod's portal settings window through World's debug command channel and checks each
 * change in three places: the Steam lobby's data, the plugin's BepInEx config file and text on the
 * window's UI. Pick records a row's old dropdown value on a stack before selecting a new one. Each
 * test's finally block reopens the window and pops that stack, so the rows go back in reverse
 * order, and BackToMap then closes the window and returns to Arena. Log checks note the log's
 * length before a command and read only what was written after it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests
{
    public class PortalSettingsTests
    {
        const string Panel = "LobbyMenu/PortalSettingsPanel/";
        /// <summary>
        /// Rows in the right column are named "PortalSettings " followed by the row's id, so the
        /// trailing space joins the two.
        /// </summary>
        const string Right = Panel + "PortalSettingsRightColumn/PortalSettings ";

        /// <summary>
        /// The file is read again on each use, so an assert sees whatever the last change wrote.
        /// </summary>
        static string Config => File.ReadAllText(Path.Combine(World.BepInEx, "config", Plugin.Guid + ".cfg"));
        static string Since(int from) => World.Log.Substring(from);
        /// <summary>
        /// Reads one key of the lobby this client is currently in.
        /// </summary>
        static string Lobby(string key) => SteamMatchmaking.GetLobbyData(new CSteamID(SteamLobby.Instance.CurrentLobbyID), key);
        static string Text(string path) => World.Find(path).GetComponent<TMP_Text>().text;

        // The lobby scene, once the mod has found the Swapper Settings button (it looks once a second).
        static void InLobby()
        {
            World.Cmd("leave");
            // The 1.2 s wait covers the once-a-second lookup for the Swapper Settings button.
            World.Frames(1.2f);
        }

        static void BackToMap()
        {
            World.Cmd("close-portal-settings");
            World.Cmd("explore Arena");
            World.Frames(0.3f);
        }

        // A row's value dropdown, shown or not, by the row's id.
        static TMP_Dropdown Box(string row) => Resources.FindObjectsOfTypeAll<TMP_Dropdown>()
            .First(d => d.gameObject.scene.IsValid() && d.name == "NewWeapon" && d.transform.parent.name == "PortalSettings " + row);

        /// <summary>
        /// Recursing to the root and joining names with "/" gives, for a root "A" with child "B",
        /// the path "A/B", which is the form "select" and "click" take.
        /// </summary>
        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        // Picks option i of a row through the debug channel, noting the row's old value to put back.
        static string Pick(Stack<(string, int)> undo, string row, int i)
        {
            TMP_Dropdown box = Box(row);
            // The old value is pushed before the select, so the finally block can put it back even
            // when the select's assertion fails.
            undo.Push((row, box.value));
            return World.Cmd("select " + i + " " + PathOf(box.transform));
        }

        [Fact]
        public void WindowChangesLobbyAndPersonalSettings()
        {
            InLobby();
            var undo = new Stack<(string, int)>();
            List<CSteamID> players = SteamLobby.Instance.players;
            try
            {
                // Opens the window from the host's button bar before any row is touched.
                Assert.Equal("ok clicked PortalSettingsButton (Button)", World.Cmd("click LobbyMenu/HostRow/HostSettings/ButtonBar/PortalSettingsButton"));
                Assert.Equal("ok 'Rail' (value 2)", Pick(undo, "Portal Guns", 2));
                Assert.Equal("Rail", Lobby("PortalGunSet"));
                Pick(undo, "Rift weapons", 1);
                Assert.Equal("Off", Lobby("PortalRiftWeapons"));
                Assert.Equal("ok 'Portal Hide and Seek' (value 2)", Pick(undo, "Portal mode", 2));
                Pick(undo, "Mode Portal Gun", 2);
                Pick(undo, "Hide and Seek: Seek time", 1);
                Pick(undo, "Hider's Portals", 1);
                Pick(undo, "Hide and Seek: Forced taunt", 1);
                Pick(undo, "Hide and Seek: Forced taunt volume", 0);
                // PortalModes is a semicolon list; the pattern fixes some fields and lets the
                // others be any run of digits.
                Assert.Matches(@"^\d+;HideAndSeek;Mine;Clear;\d+;\d+;45;\d+;\d+;\d+;\d+;1;\d+;100$", Lobby("PortalModes"));

                // Territory needs two sides: a third player in the lobby has it refused.
                players.Add(new CSteamID(76561190000000099UL));
                int from = World.Log.Length;
                // This select bypasses Pick, so nothing goes on the stack; the reply still names
                // value 2 because the Territory choice is refused.
                Assert.Equal("ok 'Portal Hide and Seek' (value 2)", World.Cmd("select 3 " + PathOf(Box("Portal mode").transform)));
                Assert.Contains("Portal Settings: Territory needs exactly two sides", Since(from));
                // The extra player is removed at once so later steps see the usual lobby.
                players.RemoveAt(players.Count - 1);

                Pick(undo, "Portal look", 1);
                Pick(undo, "Portal opening sound", 1);
                Pick(undo, "Teleporter view", 1);
                // These three rows are personal settings, so they are checked in the config file
                // rather than in lobby data.
                Assert.Contains("PortalLook = Simple", Config);
                Assert.Contains("PortalOpeningSound = Crisp", Config);
                Assert.Contains("SeeThroughMapTeleporters = false", Config);

                from = World.Log.Length;
                World.Cmd("click " + Panel + "PortalSettings HowToPlay");
                Assert.Contains("How to play page shown", Since(from));
                World.Cmd("click " + Panel + "PortalSettings Advanced");
                // While the advanced page shows, the Advanced button's label reads "Back".
                Assert.Equal("Back", Text(Panel + "PortalSettings Advanced/Text"));
                Assert.StartsWith("ok hint 'The Pale takes your health'", World.Cmd("adv-hint Drain"));
                Assert.Contains("The Pale takes your health", Text(Right + "Advanced hint/OldWeapon/Text"));
                World.Cmd("key Escape");
                // Escape has already closed the window, so closing it again reports "not open".
                Assert.Equal("ok (not open)", World.Cmd("close-portal-settings"));
                Assert.Equal("ok", World.Cmd("open-portal-settings"));
                Assert.Equal("ok", World.Cmd("close-portal-settings"));
            }
            finally
            {
                // If an assertion failed between adding and removing the extra player, it is
                // removed here, but only while the lobby has more than two players.
                if (players.Count > 2) players.RemoveAt(players.Count - 1);
                // Reopened so the restoring selects go through the window as the picks did.
                World.Cmd("open-portal-settings");
                // Popping restores the last change first, which undoes the picks in reverse order.
                while (undo.Count > 0)
                {
                    (string row, int was) = undo.Pop();
                    World.Cmd("select " + was + " " + PathOf(Box(row).transform));
                }
                BackToMap();
            }
        }

        [Fact]
        public void YourKeysRebindClearCancelAndShowClashes()
        {
            InLobby();
            const string Row = Right + "Key Toggle with Pocket Portals/NewWeapon";
            try
            {
                Assert.Equal("ok", World.Cmd("open-portal-settings"));
                Assert.Equal("ok clicked NewWeapon (Button)", World.Cmd("click " + Row));
                // Clicking puts the key button into listening mode, shown by its "Press a key"
                // label.
                Assert.Equal("Press a key", Text(Row + "/Text"));
                World.Cmd("key G");
                Assert.Equal("G", Text(Row + "/Text"));
                Assert.Contains("DoorGunToggleKeyWithPocketPortals = G", Config);
                // Keys status lists clashes, and G is also the Pocket Portal key.
                Assert.StartsWith("G: Toggle with Pocket Portals is also Pocket Portal", Text(Right + "Keys status/OldWeapon/Text"));

                int from = World.Log.Length;
                World.Cmd("click " + Row);
                World.Cmd("key Escape");
                // Escape cancels the rebind and is logged, and the key stays G.
                Assert.Contains("no new key for Toggle with Pocket Portals (Escape)", Since(from));
                Assert.Equal("G", Text(Row + "/Text"));
                // Cancelling a rebind leaves the window open.
                Assert.Equal("ok (already open)", World.Cmd("open-portal-settings"));

                World.Cmd("click " + Row);
                // Backspace clears the binding, which then shows and saves as None.
                World.Cmd("key Backspace");
                Assert.Equal("None", Text(Row + "/Text"));
                Assert.Contains("DoorGunToggleKeyWithPocketPortals = None", Config);
            }
            finally
            {
                World.Cmd("open-portal-settings");
                World.Cmd("click " + Row);
                // Whatever the test left behind, the row ends up bound to H.
                World.Cmd("key H");
                BackToMap();
            }
        }
    }
}
