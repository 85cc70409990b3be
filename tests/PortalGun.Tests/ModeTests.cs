/*
 * Drives the running game through World.Cmd console commands and checks the game's log, Steam
 * lobby data and UI dump to confirm that each Portal mode keeps its rules: Arena, Hide and Seek,
 * Trick Shots, Pocket Portals, Dimension, the debug test mode and Territory. Each test first calls
 * Fresh, then notes World.Log's length and reads only the text logged after that mark through
 * Since, so lines left by earlier tests cannot satisfy a check. Fast runs game time at four times
 * speed and then sets it back to 1. Window leaves for the lobby, picks rows in the Portal Settings
 * window and returns to the map, which begins the next Take. Tests that change lobby rows set them
 * back in a finally block.
 */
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
        /// <summary>
        /// The argument must be a length read from World.Log earlier; a larger value makes
        /// Substring throw.
        /// </summary>
        static string Since(int from) => World.Log.Substring(from);
        /// <summary>
        /// Reads one key of the current lobby's data, with the stored lobby ID wrapped in a
        /// CSteamID.
        /// </summary>
        static string Lobby(string key) => SteamMatchmaking.GetLobbyData(new CSteamID(SteamLobby.Instance.CurrentLobbyID), key);
        /// <summary>
        /// The first controller the local peer does not own; First throws if no guest is present,
        /// so the tests that use this need a second player.
        /// </summary>
        static FirstPersonController Guest => Object.FindObjectsOfType<FirstPersonController>().First(b => !b.IsOwner);
        /// <summary>
        /// Builds the path of a row's selector, for example Row("Portal mode") gives
        /// "LobbyMenu/PortalSettingsPanel/Selectors/PortalSettings Portal mode/NewWeapon".
        /// </summary>
        static string Row(string row) => "LobbyMenu/PortalSettingsPanel/Selectors/PortalSettings " + row + "/NewWeapon";

        // No mode running, time at its pace, on the map with the local player alive (a decided Take starts over within
        // seconds, and that start is waited out).
        static void Fresh()
        {
            World.Cmd("timescale 1");
            // The mode is stopped before the wait, so no new Take begins while the between-rounds
            // pause runs out; the Until result is ignored.
            World.Cmd("mode-run stop");
            World.Until(() => !PauseManager.BetweenRounds, 10f);
            if (SceneManager.GetActiveScene().name != "Arena") World.Cmd("explore Arena");
            // Polls "where" up to 40 times, half a second apart (about 20 s), until it stops
            // answering with an error, that is until the local player exists again.
            for (int i = 0; i < 40 && World.Cmd("where").StartsWith("error"); i++) World.Frames(0.5f);
        }

        // Game seconds run four times as fast.
        static void Fast(float gameSeconds)
        {
            World.Cmd("timescale 4");
            // Fast(20f) waits Frames(5f) while the timescale is 4; setting it back to 1 afterwards
            // keeps later waits at normal pace.
            World.Frames(gameSeconds / 4f);
            World.Cmd("timescale 1");
        }

        // Rows of the Portal Settings window chosen in the lobby ("<index> <row>"), then back on the map: the next Take.
        static void Window(params string[] picks)
        {
            World.Cmd("leave");
            World.Frames(1.2f);
            World.Cmd("click LobbyMenu/HostRow/HostSettings/ButtonBar/PortalSettingsButton");
            foreach (string pick in picks)
            {
                // Splits at the first space, so "0 Territory: Fight time" gives index "0" and row
                // "Territory: Fight time"; a pick with no space gives -1 and Substring throws.
                int split = pick.IndexOf(' ');
                Assert.StartsWith("ok", World.Cmd("select " + pick.Substring(0, split) + " " + Row(pick.Substring(split + 1))));
            }
            // The window is closed before exploring Arena; the return to the map begins the next
            // Take under the new settings.
            World.Cmd("close-portal-settings");
            World.Cmd("explore Arena");
            World.Frames(0.3f);
        }

        [Fact]
        public void ModeHostPlaysTheChosenModeEveryTakeWithItsRules()
        {
            Fresh();
            int from = World.Log.Length;
            // The finally block returns the Portal mode row to index 0 even when an assertion
            // fails, so later tests do not start inside Arena Takes.
            try
            {
                Window("1 Portal mode");
                Assert.StartsWith("2;Arena;", Lobby("PortalModes"));
                Assert.Contains("Portal modes: new Take in Portal Arena", Since(from));
                Assert.Contains("Portal modes: phase 'Setup' started (15 s)", Since(from));
                Assert.Contains("Portal modes: state now mode Arena, phase 'Setup'", Since(from));
                // During Setup the dimension command reports 25000000 HP for the local player;
                // after Setup ends it reports 100 (checked below).
                Assert.Contains("player 0 (this peer): Real, 25000000 HP", World.Cmd("dimension"));
                // A drop far below the floor is rescued by the mode: the log shows the return to
                // spawn and "where" no longer reports a y of -2 hundreds.
                World.Cmd("tp 0 -260 0");
                World.Frames(0.2f);
                Assert.Contains("Portal modes: back at spawn", Since(from));
                Assert.DoesNotContain("at (0.00, -2", World.Cmd("where"));
                Assert.StartsWith("ok", World.Cmd("blind fold"));
                World.Frames(0.2f);
                Assert.Contains("blindfolded [0]", Since(from));
                World.Cmd("blind unfold");

                // Twenty game seconds pass the 15 s Setup, which turns No damage off.
                Fast(20f);
                Assert.Contains("Portal modes: No damage off", Since(from));
                Assert.Contains("player 0 (this peer): Real, 100 HP", World.Cmd("dimension"));
                int fight = World.Log.Length;
                // Dropping the host out of the map leaves the guest last one standing; within the
                // 7 s wait the Take is decided and a new one starts.
                World.Cmd("tp 0 -38 0");
                World.Frames(7f);
                Assert.Contains("Mode card: TAKE OVER | Guest wins: last one standing", Since(fight));
                Assert.Contains("Portal modes: new Take in Portal Arena", Since(fight));
            }
            finally
            {
                Window("0 Portal mode");
            }
            // Read after the finally block, so it checks the state that Window("0 Portal mode")
            // left behind.
            Assert.StartsWith("2;Off;", Lobby("PortalModes"));
        }

        [Fact]
        public void ArenaArmsThenGathersThenFights()
        {
            Fresh();
            int from = World.Log.Length;
            Assert.Equal("ok running Arena", World.Cmd("mode-run Arena"));
            // A give left from a Take that was stopped at once can hold this one back for its 6 s.
            Assert.True(World.Until(() => Regex.IsMatch(World.Cmd("hands"), "right PortalLauncher.*left PortalLauncher"), 7f));
            Assert.Contains("Portal modes: gave player 1 a PortalLauncher", Since(from));
            // The host is moved away from spawn, so the send-back logged below can only come from
            // the mode.
            World.Cmd("tp 5 0.1 5");
            // Sixteen game seconds end the arming phase: both mode weapons are taken back, the
            // host returns to (-10, 0.1, -10) and the 3 s Get ready phase freezes both players.
            Fast(16f);
            Assert.Contains("Portal modes: 2 weapon(s) mode weapons taken back", Since(from));
            Assert.Contains("Portal modes: back at spawn (-10.00, 0.10, -10.00) (sent back by the mode)", Since(from));
            Assert.Contains("Portal modes: phase 'Get ready' started (3 s)", Since(from));
            Assert.Contains("frozen [0,1]", Since(from));
            Assert.StartsWith("ok right empty, left empty", World.Cmd("hands"));
            // Four game seconds run past the 3 s Get ready, so both players are unfrozen.
            Fast(4f);
            Assert.Contains("Portal modes: phase 'Get ready' ended", Since(from));
            Assert.Contains("Portal modes: unfrozen", Since(from));
            World.Cmd("mode-run stop");
        }

        [Fact]
        public void HideAndSeekPosesFreezesCatchesAndDecides()
        {
            Fresh();
            int from = World.Log.Length;
            Assert.StartsWith("ok Hide and Seek started", World.Cmd("hide-mode"));
            World.Frames(0.2f);
            // The Seekers' side turns every Take: the host hides while the guest's side seeks.
            if (Regex.Matches(Since(from), @"Hide and Seek Take \d+: Seekers (\d+)").Last().Groups[1].Value == "0")
            {
                // The mark is reset, so the checks below read only the Take in which the host
                // hides.
                from = World.Log.Length;
                World.Cmd("mode-run HideAndSeek");
                World.Frames(0.2f);
            }
            Assert.Contains("Seekers 1; Hiders 0", Since(from));
            Assert.Contains("frozen [1], blindfolded [1]", Since(from));
            // Opening the pose wheel at an offset of 0, -150 and releasing it picks a pose; the
            // log must show Sitting.
            World.Cmd("wheel open 0 -150");
            World.Frames(0.3f);
            World.Cmd("wheel release");
            World.Frames(0.3f);
            Assert.Contains("Portal modes: Hider 0 took Pose Sitting", Since(from));
            Vector3 seeker = Guest.transform.position;
            // Invariant culture keeps '.' as the decimal mark in the command; the host is set 3 m
            // along -x from the guest.
            World.Cmd(string.Format(System.Globalization.CultureInfo.InvariantCulture, "tp {0} 0.1 {1}", seeker.x - 3f, seeker.z));

            // Twenty-one game seconds run past the hiding phase, whose HUD timer starts near 0:20
            // (see the HUD test).
            Fast(21f);
            Assert.Contains("Portal modes: phase 'Seek' started", Since(from));
            Assert.Contains("frozen [0], blindfolded []", Since(from));
            World.Cmd("view free");
            World.Frames(0.2f);
            Assert.Contains("Hider view: Free", Since(from));
            World.Cmd("view off");
            World.Cmd("forced-taunt");
            Assert.Contains("Portal modes: Forced taunt from player 0 at 300%", Since(from));
            // The Seeker walks up to the Hider (the guest's own input, which no one gives here).
            Guest.transform.position = seeker + Vector3.left * 2f;
            // The guest now stands 1 m from the host; within 6 s the catch ends the Take for the
            // Seekers, and the Hiders are shown.
            World.Frames(6f);
            Assert.Contains("Portal modes: player 0 is out of the Take (was caught)", Since(from));
            Assert.Contains("Mode card: TAKE OVER | Seekers win: every Hider was caught | Guest caught Host", Since(from));
            Assert.Contains("Hide and Seek: the Take is decided, showing Hiders 0", Since(from));
            Assert.StartsWith("ok showing Hiders", World.Cmd("reveal 1"));
            World.Cmd("mode-run stop");
        }

        /// <summary>
        /// Yaw from one point to another in degrees, with +z as 0 and +x as 90: from (0, 0, 0) to
        /// (1, 0, 1) gives "45.00", formatted for the look command.
        /// </summary>
        static string Yaw(Vector3 from, Vector3 to) => (Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void TrickShotsHurtOnlyThroughAPortal()
        {
            Fresh();
            int from = World.Log.Length;
            Assert.Equal("ok Trick Shots started (Setup 20 s, fight 120 s)", World.Cmd("trick-mode"));
            Vector3 guest = Guest.transform.position, corner = new Vector3(-10f, 0.1f, 20f);
            // From the corner (-10, 0.1, 20), looking at yaw 270 puts Portal a on the wall at x
            // -29.50.
            World.Cmd("tp -10 0.1 20");
            World.Cmd("look 270 0");
            Assert.StartsWith("ok Portal a at (-29.50", World.Cmd("portal a"));
            // Portal b is aimed at the point on the z 29.5 line that matches the guest's x.
            World.Cmd("look " + Yaw(corner, new Vector3(guest.x, 0f, 29.5f)) + " 0");
            Assert.StartsWith("ok Portal b", World.Cmd("portal b"));
            // Twenty-four game seconds pass the 20 s Setup, so the fight and its trick-shot rule
            // are on.
            Fast(24f);
            Assert.Contains("Trick Shots: only Trick shots hurt: True", Since(from));
            // These two checks read the whole log rather than Since(from).
            Assert.Matches(@"Trick Shots: weapon pool \(\d+\): [^\n]*AR15", World.Log);
            Assert.DoesNotMatch(@"Trick Shots: weapon pool [^\n]*(Katana|PortalLauncher)", World.Log);

            World.Cmd("give gun AR15");
            World.Frames(0.5f);
            // The host's position after Setup has moved it; the shot is aimed straight at the
            // guest from there, so the hit is direct and must be ignored.
            Vector3 spawn = Object.FindObjectsOfType<FirstPersonController>().First(b => b.IsOwner).transform.position;
            World.Cmd("look " + Yaw(spawn, guest) + " 0");
            World.Cmd("mouse left");
            Assert.Contains("Trick Shots: direct hit on <1> ignored (a hitscan weapon)", Since(from));
            // Back at the corner facing Portal a, the same weapon's shot passes one Portal and
            // hurts the guest.
            World.Cmd("tp -10 0.1 20");
            World.Cmd("look 270 0");
            World.Frames(0.3f);
            World.Cmd("mouse left");
            Assert.Contains("Trick Shots: hit <1> through 1 Portal with a hitscan weapon", Since(from));
            // Up to eight more shots, 0.2 s apart, stop as soon as the portal kill is logged.
            for (int i = 0; i < 8 && !Since(from).Contains("Portal kill on <1> through 1 Portal"); i++) { World.Cmd("mouse left"); World.Frames(0.2f); }
            string dump = UiDump();
            Assert.Contains("TrickShotsHud/Callout  [", dump);
            Assert.Contains("\"TRICK SHOT\"", dump);
            // Three more seconds give the Take time to be decided and its summary card to be
            // logged.
            World.Frames(3f);
            Assert.Matches(@"Mode card: TAKE OVER \| Host wins: last one standing \| Host: \d+ Trick shots, 1 kill", Since(from));
            Assert.Equal("ok rule off here", World.Cmd("trick-rule off"));
            Assert.Equal("ok Trick Shots stopped", World.Cmd("trick-mode stop"));
        }

        [Fact]
        public void PocketKeyHandsTheModeGunAndTakesItBack()
        {
            Fresh();
            int from = World.Log.Length;
            Assert.StartsWith("ok Pocket Portals started (Pocket key G", World.Cmd("pocket-mode"));
            // Hands are emptied first, so the Pocket key has nothing to hold back.
            World.Cmd("hands take");
            World.Cmd("key G");
            World.Frames(0.5f);
            Assert.Contains("Pocket Portals: player 0 pressed the Pocket key, 1 Pocket Portal Gun(s) given", Since(from));
            Assert.Matches("right PortalLauncher.*left PortalLauncher.*; 1 Pocket Portal Gun", World.Cmd("hands"));
            // Q drops the gun; a Pocket Portal Gun that leaves its holder's hands is despawned,
            // and the count goes back to 0.
            World.Cmd("key Q");
            World.Frames(0.5f);
            Assert.Contains("Pocket Portal Gun (object", Since(from));
            Assert.Contains("left their hands, despawning it", Since(from));
            Assert.StartsWith("ok right empty, left empty; 0 Pocket Portal Gun(s)", World.Cmd("hands"));
            Assert.Equal("ok Pocket Portals stopped", World.Cmd("pocket-mode stop"));
        }

        [Fact]
        public void DimensionKeyStashesTheHandsForTheDoorGun()
        {
            Fresh();
            int from = World.Log.Length;
            Assert.Equal("ok running Dimension", World.Cmd("mode-run Dimension"));
            World.Cmd("give gun AR15");
            World.Frames(0.5f);
            // Holding the Door Gun key stashes the AR15 and hands out a Door Gun; letting go puts
            // the Door Gun away and returns the stashed weapon.
            World.Cmd("door-key down");
            World.Frames(0.5f);
            Assert.Contains("Dimension mode: player 0 pressed the Door Gun key, a Door Gun given, 1 weapon(s) stashed", Since(from));
            Assert.Matches("right DoorGun.*left DoorGun", World.Cmd("hands"));
            Assert.Contains("key Holding, 1 weapon(s) in the local stash", World.Cmd("door-key state"));
            World.Cmd("door-key up");
            World.Frames(0.6f);
            Assert.Contains("Dimension mode: player 0's 1 stashed weapon(s) back (the Door Gun was put away)", Since(from));
            Assert.Matches("right AR15.*left AR15", World.Cmd("hands"));
            int toggle = World.Log.Length;
            // G works as a toggle: the first press hands out the Door Gun, the second puts it away
            // and returns the stashed AR15.
            World.Cmd("key G");
            World.Frames(0.5f);
            Assert.Matches("right DoorGun.*left DoorGun", World.Cmd("hands"));
            World.Cmd("key G");
            World.Frames(0.6f);
            Assert.Contains("Dimension mode: Door Gun put away (toggle key pressed again), 1 weapon(s) to take back", Since(toggle));
            Assert.Matches("right AR15.*left AR15", World.Cmd("hands"));
            World.Cmd("mode-run stop");
        }

        [Fact]
        public void DebugTestModeWalksItsPhasesToANoScoreEnd()
        {
            Fresh();
            int from = World.Log.Length;
            World.Cmd("key K");
            Assert.Contains("Debug test mode started", Since(from));
            Assert.Contains("Portal modes: phase 'Setup' started (12 s)", Since(from));
            // The phases last 12 + 6 + 4 + 15 = 37 game seconds, so 38 reach the script's end.
            Fast(38f);
            Assert.Contains("phase 'Frozen' 6 s, no damage True, void rescue True, placement locked True, keep Pairs True, trick shots only False, frozen [0,1], blindfolded []", Since(from));
            Assert.Contains("phase 'Blindfold' 4 s, no damage True, void rescue True, placement locked True, keep Pairs True, trick shots only False, frozen [0,1], blindfolded [0,1]", Since(from));
            Assert.Contains("phase 'Fight' 15 s, no damage False", Since(from));
            Assert.Contains("Portal modes: Take ended by the mode, no score: the debug test mode's script is over", Since(from));
            // Within 7 s of the no-score end the mode begins a new Take.
            World.Frames(7f);
            Assert.Contains("Portal modes: the debug test mode Take over (new Take)", Since(from));
            int key = World.Log.Length;
            World.Cmd("key K");
            Assert.Contains("Debug test mode stopped", Since(key));
        }

        static string UiDump()
        {
            // The ui-dump command writes its text to PortalGunShots/ui-dump.txt under
            // World.Folder, which is read back whole.
            World.Cmd("ui-dump");
            return File.ReadAllText(Path.Combine(World.Folder, "PortalGunShots", "ui-dump.txt"));
        }

        [Fact]
        public void ModeHudsShowCardsCountdownBlindfoldAndSummary()
        {
            Fresh();
            int from = World.Log.Length;
            // The host seeks (and is blindfolded) in every other Take; a Take of another mode before it makes the intro
            // card the full one.
            for (int i = 0; i < 2 && !Since(from).Contains("Seekers 0;"); i++)
            {
                // Each round runs one Arena Take and then a Hide and Seek Take; at most two rounds
                // are tried.
                from = World.Log.Length;
                World.Cmd("mode-run Arena");
                World.Frames(0.2f);
                World.Cmd("mode-run HideAndSeek");
                World.Frames(0.2f);
            }
            Assert.Contains("Seekers 0; Hiders 1", Since(from));
            string dump = UiDump();
            // The blindfold is a full 1920x1080 image at 0,0 while the host seeks.
            Assert.Contains("PortalModeHud/Blindfold  [0,0 1920x1080]  {Image}", dump);
            // Either 0:19 or 0:20 is accepted, allowing for a timer tick before the dump.
            Assert.Matches("PortalModeHud/Phase .*\"Hide 0:(19|20)\"", dump);
            Assert.Matches("PortalModeCards/Card/Text .*PORTAL HIDE AND SEEK", dump);
            Assert.Contains("Mode card: PORTAL HIDE AND SEEK | You are a Seeker", Since(from));
            World.Cmd("timescale 4");   // the Seek runs out with the Hider unfound
            // Waits up to 30 s for the Seek to run out.
            Assert.True(World.Until(() => Since(from).Contains("Hide and Seek: the Take is decided"), 30f));
            World.Cmd("timescale 1");
            Assert.Matches("PortalModeCards/Card/Text .*TAKE OVER", UiDump());
            Assert.Contains("Hide and Seek: drawing Hiders [1 (4 meshes)] through walls", Since(from));
            World.Cmd("mode-run stop");
            World.Frames(0.2f);
            // After the mode stops, the Blindfold line must no longer end with {Image}.
            Assert.DoesNotMatch("PortalModeHud/Blindfold [^\n]*\\{Image\\}\r?\n", UiDump());
        }

        [Fact]
        public void TerritorySplitsTheGroundAndClosesIn()
        {
            Fresh();
            int from = World.Log.Length;
            try
            {
                // Sets the Portal mode row to index 3 and the Fight time and Closing time rows to
                // index 0 before the Take begins.
                Window("3 Portal mode", "0 Territory: Fight time", "0 Territory: Closing time");
                Assert.Contains("Portal modes: new Take in Territory", Since(from));
                Assert.Contains("back side players [0], front side players [1]", Since(from));
                // The host's side is -1, and the reported distance from it is shown with two
                // decimals.
                Assert.Matches(@"home side -1, player -1\d\.\d\d m from it", World.Cmd("territory"));
                Assert.Contains("player 1.00 m from it", World.Cmd("territory step 1"));
                // Within 7 s the host reaches the enemy side, which ends the Take for the guest.
                World.Frames(7f);
                Assert.Contains("Territory: my player touched Enemy ground", Since(from));
                Assert.Contains("Mode card: TAKE OVER | Guest wins: last one standing | Host touched Enemy ground", Since(from));

                int key = World.Log.Length;
                // J starts the Territory debug test; pressing it again below stops it.
                World.Cmd("key J");
                Assert.Contains("Territory debug test started", Since(key));
                // Forty-six game seconds reach the Closing, in which No man's land grows 14.1 m to
                // each side over 15 s.
                Fast(46f);
                Assert.Contains("Portal modes: Closing started; No man's land grows 14.1 m to each side in 15 s", Since(key));
                Assert.Contains("Territory: my player touched No man's land", Since(key));
                World.Frames(7f);
                Assert.Contains("Host touched No man's land", Since(key));
                World.Cmd("key J");
                Assert.Contains("Territory debug test stopped", Since(key));
            }
            finally
            {
                // Sets both Territory rows to index 3 and the Portal mode row to 0, so later tests
                // start outside Territory.
                Window("3 Territory: Fight time", "3 Territory: Closing time", "0 Portal mode");
            }
        }
    }
}
