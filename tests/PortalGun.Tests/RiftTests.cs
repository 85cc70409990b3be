/*
 * Gives the local player each rift weapon through debug commands, fires it and checks the logged
 * results, plus, for the blade, health and position after crossing a cut.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests
{
    public class RiftTests
    {
        /// <summary>
        /// Picks the FirstPersonController owned by this client.
        /// </summary>
        static FirstPersonController Local() => Object.FindObjectsOfType<FirstPersonController>().First(p => p.IsOwner);

        [Fact]
        public void ThrownLuckyRiftOpensACrackThatEjectsThreeGrenades()
        {
            World.Cmd("tp -10 0.1 -10");
            World.Cmd("look 0 30");
            // Turned on only for this throw and turned off once the frames have run.
            World.Cmd("lucky-grenades on");
            Assert.StartsWith("ok gave", World.Cmd("give gun LuckyRift"));
            int from = World.Log.Length;
            World.Cmd("mouse left");
            World.Frames(6f);
            World.Cmd("lucky-grenades off");
            string log = World.Log.Substring(from);
            Assert.Matches(@"Lucky Rift opened at .* on \w+", log);
            // Exactly three log lines must report a live grenade.
            Assert.Equal(3, Regex.Matches(log, @"Lucky Rift: thing \d is a live grenade").Count);
        }

        [Fact]
        public void RiftBladeSwingTearsACutAndACrossingHurtsAndYanks()
        {
            World.Cmd("tp -20 0.1 0");
            World.Cmd("look 90 0");
            Assert.StartsWith("ok gave", World.Cmd("give gun RiftBlade"));
            World.Cmd("mouse left");
            World.Frames(0.2f);
            Assert.NotNull(World.Find("RiftCut"));
            World.Frames(2.2f);
            // The cut must be gone by about 2.4 s after the swing.
            Assert.Null(World.Find("RiftCut"));

            PlayerHealth health = Local().GetComponent<PlayerHealth>();
            // Starting at 4 health, one crossing's 1.0 damage should leave exactly 3.
            health.sync___set_value_health(4f, true);
            Vector3 was = Local().transform.position;
            int from = World.Log.Length;
            Assert.StartsWith("ok Rift Cut", World.Cmd("rift-cut 0"));
            World.Frames(0.5f);
            Assert.Contains("crossed, 1.0 damage, yanked 3.0 m", World.Log.Substring(from));
            Assert.Equal(3f, health.sync___get_value_health());
            // Precision 1 allows the 3 m yank to be off by a few hundredths.
            Assert.Equal(3f, Vector3.Distance(Local().transform.position, was), 1);
        }
    }
}
