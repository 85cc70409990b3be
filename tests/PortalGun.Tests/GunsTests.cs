using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace PortalGun.Tests
{
    // The Portal guns from the start (J3-J8), driven as a player or developer drives them through the debug channel.
    public class GunsTests
    {
        const string SetRow = "LobbyMenu/PortalSettingsPanel/Selectors/PortalSettings Portal Guns/NewWeapon";

        const string RandomToggle = "LobbyMenu/HostRow/HostSettings/RandomWeaponsToggle";

        // What a map spawner puts down, again and again (each item taken away once seen).
        static string[] Draws(int count)
        {
            ItemSpawner spawner = Object.FindObjectsOfType<ItemSpawner>().First();
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < count; i++)
            {
                var before = new System.Collections.Generic.HashSet<ItemBehaviour>(Object.FindObjectsOfType<ItemBehaviour>());
                spawner.Spawn();
                foreach (ItemBehaviour item in Object.FindObjectsOfType<ItemBehaviour>().Where(b => !before.Contains(b)))
                {
                    names.Add(item.name);
                    Object.DestroyImmediate(item.gameObject);
                }
            }
            return names.ToArray();
        }

        // The log written since the mark, so a test reads only what its own commands brought back.
        static int Mark() { World.Boot(); return World.Log.Length; }
        static string Since(int mark) => World.Log.Substring(mark);

        // The last shot's recoil has settled (in game time) before the aim is set: a mine's kick and camera
        // recoil come to 7.2 degrees, and come back at 10 degrees a second.
        static void Aim(float x, float z, float yaw, float pitch)
        {
            Assert.StartsWith("ok", World.Cmd($"tp {x} 0.1 {z}"));
            World.Frames(1f);
            Assert.StartsWith("ok", World.Cmd($"look {yaw} {pitch}"));
            World.Frames(0.4f);
        }

        [Fact]
        public void FamilyIsBuiltAndTheSetDecidesWhatSpawnersOffer()
        {
            World.Boot();
            foreach (string gun in new[] { "PortalRail", "PortalLauncher", "PortalMine", "DoorGun" })
            {
                Assert.Contains(gun + " registered with FishNet: collection 613", World.Log);
                Assert.Contains(SpawnerManager.AllWeapons, w => w.name == gun);
            }
            Assert.StartsWith("ok 11 strong and 6 weak", World.Cmd("weapon-tiers"));
            Assert.StartsWith("ok gave player 0 a PortalLauncher", World.Cmd("give gun PortalLauncher"));

            // The host turns the game's random weapons on, then picks the Rail in the lobby's Portal Settings.
            Assert.StartsWith("ok clicked RandomWeaponsToggle", World.Cmd("click " + RandomToggle));
            try
            {
                Assert.StartsWith("ok", World.Cmd("open-portal-settings"));
                Assert.Equal("ok 'Rail' (value 2)", World.Cmd("select 2 " + SetRow));
                bool Shown(string weapon) => Object.FindObjectsOfType<WeaponRow>(true).Single(r => r.WeaponName == weapon).gameObject.activeSelf;
                Assert.True(Shown("PortalRail") && !Shown("PortalLauncher") && !Shown("DoorGun"));
                string[] offered = Draws(200);
                Assert.Contains("PortalRail", offered);
                Assert.DoesNotContain(offered, n => n == "PortalLauncher" || n == "PortalMine" || n == "DoorGun");
                Assert.Equal("ok 'Off' (value 0)", World.Cmd("select 0 " + SetRow));
                Assert.DoesNotContain(Draws(200), n => n.StartsWith("Portal") || n == "DoorGun");
            }
            finally
            {
                World.Cmd("select 0 " + SetRow);
                World.Cmd("close-portal-settings");
                World.Cmd("click " + RandomToggle);
            }
        }

        [Fact]
        public void RailPlacesBothPortalsAndFizzlesOnACrate()
        {
            int mark = Mark();
            Assert.StartsWith("ok", World.Cmd("give rail"));
            World.Frames(0.5f);
            Assert.Matches(@"^ok right PortalRail\(Clone\)#\d+, left PortalRail", World.Cmd("hands"));
            Aim(-20f, 0f, 0f, 0f);
            Assert.StartsWith("ok", World.Cmd("mouse left"));
            World.Frames(0.5f);
            Assert.Contains("Portal A of Player 0 placed at (-20.00, 1.68, 29.50)", Since(mark));
            Aim(-20f, 0f, 270f, 0f);
            Assert.StartsWith("ok fired Portal B", World.Cmd("fire b"));
            Assert.Matches(@"Portal B of Player 0 placed at \(-29\.50, 1\.68, -?0\.00\)", Since(mark));
            Aim(-8f, 2f, 0f, 0f);
            Assert.StartsWith("ok fired Portal A", World.Cmd("fire a"));
            Assert.Contains("Fizzle (Portal A): 'Crate' is a moving or breakable object", Since(mark));
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "PortalFizzleMark" && t.parent != null && t.parent.name == "Crate");
        }

        [Fact]
        public void LauncherShellFliesAndPlacesWhereItLands()
        {
            int mark = Mark();
            Assert.StartsWith("ok", World.Cmd("give launcher"));
            World.Frames(0.5f);
            Aim(-10f, -10f, 90f, 0f);
            Assert.StartsWith("ok", World.Cmd("mouse right"));
            World.Frames(1f);
            // 40 m/s level from 1.68 m under 16 m/s2: about 0.46 s and 18 m out to the floor.
            Assert.Matches(@"Shell landed \(Portal B\) at \(8\.\d\d, -?0\.00, -10\.00\) on 'Floor' after 0\.4\d s: Portal placed", Since(mark));
        }

        [Fact]
        public void MinesPrimeOpenTwoMinePortalsAndPullThePlayerThrough()
        {
            int mark = Mark();
            Assert.StartsWith("ok", World.Cmd("give mine"));
            World.Frames(0.5f);
            Aim(7f, 6f, 0f, 30f);
            Assert.StartsWith("ok PortalMine(Clone): can place Mine A", World.Cmd("placement"));
            World.Cmd("mouse left");
            Aim(-10f, -10f, 180f, 30f);
            Assert.Contains("can place Mine B at (-10.00, 0.00, -13.13)", World.Cmd("placement"));
            World.Cmd("mouse left");
            World.Frames(3f);
            string log = Since(mark);
            Assert.Contains("Mine Portal A of Player 0 placed at (7.00, 0.00, 9.13)", log);
            Assert.Contains("Mine Pull: into Mine Portal B from 3.2 m, out of A", log);
            Assert.Contains("Mine Pull: out of a Portal at (7.00, 0.16, 9.13)", log);
        }

        [Fact]
        public void DoorGunStandsAndClosesADoor()
        {
            // F9 drops a Door Gun in front of the player; he picks it up with the game's Interact key.
            int mark = Mark();
            Aim(4f, -10f, 0f, 0f);
            World.Cmd("key F9");
            World.Frames(2f);
            World.Cmd("look 0 55");
            World.Frames(0.3f);
            World.Cmd("key E");
            Assert.Matches(@"^ok right DoorGun\(Clone\)#\d+", World.Cmd("hands"));
            Aim(4f, -10f, 0f, 0f);
            World.Cmd("mouse left");
            World.Frames(0.5f);
            Assert.Contains("Door of Player 0 opened at (4.00, 1.68, 29.50)", Since(mark));
            World.Cmd("mouse right");
            World.Frames(0.5f);
            Assert.Contains("Closed a Door: its Owner closed it", Since(mark));
        }

        [Fact]
        public void HeadshotWithThePortalRailWarps()
        {
            int mark = Mark();
            Assert.StartsWith("ok", World.Cmd("give rail"));
            World.Frames(0.5f);
            Aim(-4f, -10f, 0f, 0f);
            Assert.StartsWith("ok", World.Cmd("fire a"));
            Aim(-4f, -10f, 180f, 0f);
            Assert.StartsWith("ok", World.Cmd("fire b"));
            Assert.Contains("Portal B of Player 0 placed at (-4.00, 1.68, -29.50)", Since(mark));
            // The guest's head, across the map: the shot is the warp (his own client throws him out of Portal B).
            Aim(-10f, -10f, 0f, 0f);
            Assert.Contains("first along the aim: 'Head_Col'", World.Cmd("aim-head"));
            World.Frames(0.4f);
            Assert.StartsWith("ok fired Portal A", World.Cmd("fire a"));
            Assert.Matches(@"Headshot Warp: Player 1 hit at .* by a Portal A shot, out of Portal B", Since(mark));
            // The developer's own head: shot, and thrown out of Portal B here.
            Aim(-10f, -10f, 0f, 0f);
            Assert.StartsWith("ok headshot on Player 0", World.Cmd("headshot-test a"));
            World.Frames(0.2f);
            Assert.Contains("Headshot Warp: out of a Portal at (-4.00, 0.68, -28.84)", Since(mark));
        }
    }
}
