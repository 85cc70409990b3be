using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests
{
    // J9-J14: players, objects and shots through portals and map teleporters, the views and the looks.
    public class ThroughTests
    {
        static int _parked;

        // Sets Portals A and B down on the floor at a spot not used before, so no later placement ray meets an old one
        // (a ray into a linked portal goes on out of its partner).
        static void Park()
        {
            string x = (-24 + 3 * (_parked++ % 17)).ToString(CultureInfo.InvariantCulture);
            foreach (string line in new[] { $"tp {x} 0.1 -16", "look 0 40", "portal b", $"tp {x} 0.1 -20", "look 0 40", "portal a" })
                Assert.StartsWith("ok", World.Cmd(line));
        }

        // Portal A on the south wall seen from (0, -20); Portal B where the player stands at `bx bz` looking along `yaw`.
        static void Pair(string bx, string bz, string yaw)
        {
            Park();
            foreach (string line in new[] { "tp 0 0.1 -20", "look 180 0", "portal a", $"tp {bx} 0.1 {bz}", $"look {yaw} 0", "portal b" })
                Assert.StartsWith("ok", World.Cmd(line));
        }

        static int Count(string text) => Regex.Matches(World.Log, Regex.Escape(text).Replace(@"\#", @"[\d.]+")).Count;   // # stands for a number

        static float[] Numbers(string text, string pattern) =>
            Regex.Match(text, pattern).Groups.Cast<Group>().Skip(1).Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();

        static bool Near(Vector3 a, Vector3 b, float within) => (a - b).magnitude < within;

        [Fact]
        public void WalkingIntoPortalAComesOutOfBTurned()
        {
            Pair("20", "10", "90");
            int before = Count("Traversal A->B");
            World.Cmd("tp 0 0.1 -26");
            World.Cmd("look 180 0");
            World.Cmd("key-hold w 1.2");
            World.Frames(1.5f);
            float[] at = Numbers(World.Cmd("where"), @"at \(([-\d.]+), [-\d.]+, ([-\d.]+)\) yaw ([-\d.]+)");
            Assert.True(at[0] > 22f && Mathf.Abs(at[1] - 10f) < 1f, "out of B on the east wall, walking on: " + string.Join(" ", at));
            Assert.Equal(270f, at[2], 1f);
            Assert.Equal(before + 1, Count("Traversal A->B"));
            // The thin capsule lets the body reach the wall portal closer than its own radius (0.5 m).
            float inAt = Numbers(World.Log.Split('\n').Last(l => l.Contains("Traversal A->B")), @"in at ([\d.]+) m")[0];
            Assert.True(inAt < 0.5f, "in at " + inAt);
        }

        [Fact]
        public void GrenadesAndLooseWeaponsGoThrough()
        {
            Pair("20", "10", "90");
            int grenades = Count("Object Traversal HandGrenadeProjectile(Clone) A->B");
            Assert.StartsWith("ok", World.Cmd("give gun HandGrenade"));
            World.Cmd("wait 0.3");
            World.Cmd("tp 0 0.1 -25");
            World.Cmd("look 180 -5");
            World.Cmd("mouse left");
            World.Frames(1f);
            Assert.Equal(grenades + 1, Count("Object Traversal HandGrenadeProjectile(Clone) A->B"));

            // A weapon dropped slowly into the map teleporter leaves its exit pushed out along it.
            int loose = Count("Object Traversal Shotgun(Clone) (teleporter): speed # -> 2.0 m/s");
            World.Cmd("tp 20 0.1 23.6");
            World.Cmd("look 0 0");
            Assert.StartsWith("ok dropped Shotgun", World.Cmd("give-item Shotgun"));
            World.Frames(0.3f);
            Assert.Equal(loose + 1, Count("Object Traversal Shotgun(Clone) (teleporter): speed # -> 2.0 m/s"));
        }

        [Fact]
        public void HitscanShotsAndTracersAndProjectilesGoThrough()
        {
            World.Boot();
            Assert.Contains("Shoot-through: patched Gun.ShootServer (4 calls)", World.Log);
            Assert.Contains("Shoot-through: patched LargeRaycastGun.ShootServer (5 calls)", World.Log);
            Pair("20", "20", "90");   // B on the east wall: the shot comes out over open floor to the west wall
            Assert.StartsWith("ok", World.Cmd("give gun AR15"));
            World.Cmd("wait 0.3");
            World.Cmd("tp 0 0.1 -20");
            World.Cmd("look 180 0");
            World.Cmd("mouse left");
            Transform[] all = Object.FindObjectsOfType<Transform>();
            Assert.Contains(all, t => t.name.StartsWith("BulletHole") && Near(t.position, new Vector3(-29.5f, 1.66f, 20f), 0.2f));
            LineRenderer[] trails = Object.FindObjectsOfType<LineRenderer>().Where(l => l.name.StartsWith("BulletTrail")).ToArray();
            Assert.Contains(trails, l => Mathf.Abs(l.GetPosition(1).z + 29.5f) < 0.1f);   // cut at Portal A
            Assert.Contains(trails, l => l.GetPosition(0).x > 29f && Near(l.GetPosition(1), new Vector3(-29.5f, 1.66f, 20f), 0.2f));   // carried out of B

            int shells = Count("Shoot-through: DF_BlisterShell(Clone) went through a Portal");
            Assert.StartsWith("ok", World.Cmd("give gun DF_Blister"));
            World.Frames(0.5f);   // in hand and ready, in game time
            World.Cmd("mouse left");
            Assert.True(World.Until(() => Count("Shoot-through: DF_BlisterShell(Clone) went through a Portal") == shells + 1));
        }

        [Fact]
        public void LinkedPortalsAreSeenThrough()
        {
            Pair("20", "10", "90");
            World.Cmd("tp 0 0.1 -22");
            World.Cmd("look 180 0");
            Assert.StartsWith("ok", World.Cmd("perf start"));
            World.Cmd("wait 0.5");
            string perf = World.Cmd("perf");
            Assert.Matches(@"PortalViewCamera [\d.]+ x[1-9]", perf);
            Assert.Contains("Portal rendering: view texture created", World.Log);
        }

        [Fact]
        public void MapTeleportersAreUpgraded()
        {
            string found = World.Cmd("teleporters");
            Assert.Contains("2 teleporter(s)", found);
            Assert.Contains("[0] 'TeleporterA' surface 'TeleporterA_Window'", found);
            Assert.StartsWith("ok", World.Cmd("give gun AR15"));
            World.Cmd("teleporters look 0");
            Assert.StartsWith("ok shot went through teleporter [0]", World.Cmd("teleporters shoot 0"));
            World.Cmd("teleporters hold on");   // dents stay in while they are read
            World.Cmd("mouse left");
            Assert.Contains("Teleporters: dents scale from the sniper's damage, 3 ('M2000')", World.Log);
            string rods = World.Cmd("teleporters rods 0");
            World.Cmd("teleporters hold off");
            Assert.Matches(@"[1-9]\d* pushed in", rods);

            int bodies = Count("Teleporters: a player went through 'TeleporterA'");
            World.Cmd("teleporters look 0");
            World.Cmd("key-hold w 1.2");
            World.Frames(1.5f);
            Assert.Contains("at (-20.00", World.Cmd("where"));
            Assert.Equal(bodies + 1, Count("Teleporters: a player went through 'TeleporterA'"));
        }

        [Fact]
        public void PortalsOpenCloseAndFizzleWithTheirLooks()
        {
            Park();
            World.Cmd("give rail");
            World.Cmd("tp 0 0.1 -20");
            World.Cmd("look 180 0");
            Assert.StartsWith("ok", World.Cmd("fire a"));
            World.Frames(0.6f);
            PortalLook a = Object.FindObjectsOfType<PortalLook>().Single(l => Near(l.transform.position, new Vector3(0f, 1.68f, -29.5f), 0.3f));
            Assert.Contains(a.GetComponentsInChildren<Transform>(), t => t.name == "Chip");   // Torn

            World.Cmd("look 160 0");
            Assert.StartsWith("ok", World.Cmd("fire a"));   // moved: the old one closes and leaves its fissure
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "PortalFissure" && Near(t.position, new Vector3(0f, 1.68f, -29.5f), 0.3f));

            ConfigEntryBase look = Object.FindObjectOfType<Plugin>().Config[new ConfigDefinition("Portals", "PortalLook")];
            look.SetSerializedValue("Simple");
            try
            {
                World.Frames(0.6f);
                Assert.DoesNotContain(a.GetComponentsInChildren<Transform>(), t => t.name == "Chip");
                Assert.Contains(a.GetComponentsInChildren<Transform>(), t => t.name == "TearRim");
            }
            finally { look.SetSerializedValue("Torn"); }
        }
    }
}
