/*
 * Drives the Real and the Pale through debug commands on the shared two-player World: crossing
 * through a door, a shot across dimensions, the Drain and the ejection at 1 HP, and the Spirit gun
 * cap, Siphon and Anchor. Every test begins with Fresh, and each ends by putting the dimension,
 * the drain and the lockout back, because the World carries state from one test to the next. Body
 * finds a player's health component by player id. On the scale the assertions use, health runs
 * 0.04 per HP: 4 is 100 HP, 2 is 50 and 0.04 is 1. Since reads the log from a mark taken just
 * before the action under test.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests
{
    public class DimensionTests
    {
        /// <summary>
        /// First throws InvalidOperationException when no body carries that player id.
        /// </summary>
        static PlayerHealth Body(int id) => Object.FindObjectsOfType<PlayerHealth>().First(h => h.GetComponent<PlayerValues>().sync___get_value_playerClient().PlayerId == id);

        // Both players alive in the Real at full health, nobody locked out, the Drain as set.
        static void Fresh()
        {
            // Waits up to 40 rounds of half a second, 20 s, for two living players, and goes on
            // after that even if there are fewer.
            for (int i = 0; i < 40 && Object.FindObjectsOfType<PlayerHealth>().Count(h => !h.sync___get_value_isKilled()) < 2; i++) World.Frames(0.5f);
            World.Cmd("dimension unlock");
            World.Cmd("drain settings");
            World.Cmd("dimension real 1");
            // 4f is full health on the scale the assertions use, 100 HP at 0.04 per HP.
            Body(0).sync___set_value_health(4f, true);
            Body(1).sync___set_value_health(4f, true);
            // A fifth of a second lets the new values settle before the tests read them.
            World.Frames(0.2f);
        }

        static string Since(int from) => World.Log.Substring(from);

        // The eye sits ahead of the body's turning axis, so a second aim is taken from the turned eye.
        static void AimHead() { World.Cmd("aim-head"); World.Cmd("aim-head"); }

        [Fact]
        public void DoorCrossesToThePaleAndAPlainShotAcrossChipsOnce()
        {
            Fresh();
            // Standing at x 25 and facing yaw 90, toward +x, the player should find the door 4.5 m
            // ahead at x 29.50.
            World.Cmd("tp 25 0.1 0");
            World.Cmd("look 90 0");
            World.Frames(0.2f);
            Assert.StartsWith("ok Door at (29.50", World.Cmd("door"));
            // Holding W for 0.8 s walks the player through the door, and the extra frames let the
            // crossing register.
            World.Cmd("key-hold W 0.8");
            World.Frames(1.2f);
            Assert.Contains("player 0 (this peer): the Pale", World.Cmd("dimension"));
            Assert.Contains("1 source object(s) muffled", World.Cmd("dimension-sound"));

            // Drain 0 leaves the shot below as the only thing that changes health.
            World.Cmd("drain 0");
            World.Cmd("give gun Revolver");
            World.Frames(0.3f);
            AimHead();
            int from = World.Log.Length;
            World.Cmd("mouse left");
            World.Frames(0.5f);
            // One point of damage is 0.04 of health, so 4.00 goes to 3.96.
            Assert.Contains("Dimension damage: 1 damage to the Spirit of player 1 with Revolver (health 4.00 -> 3.96)", Since(from));
            Assert.Equal(3.96f, Body(1).sync___get_value_health(), 3);
            World.Cmd("key Q");
            World.Frames(0.3f);
            // Q drops the held revolver, and the log line names its object id, which the group
            // captures for the lookup below.
            var dropped = Regex.Match(Since(from), @"Dimension items: weapon (\d+) is in the Pale \(dropped by its holder\)");
            Assert.True(dropped.Success);
            // Seen from the Real the Pale's weapon loses its collider, and gets it back seen from the Pale again.
            Collider revolver = Object.FindObjectsOfType<FishNet.Object.NetworkObject>().First(n => n.ObjectId == int.Parse(dropped.Groups[1].Value)).GetComponent<Collider>();
            World.Cmd("dimension real");
            // Until keeps polling until the collider turns off, and returns false if that never
            // happens.
            Assert.True(World.Until(() => !revolver.enabled));
            World.Cmd("dimension pale");
            Assert.True(World.Until(() => revolver.enabled));
            World.Cmd("dimension real");
            // Sends the local player back to the Real and the drain back to its settings for the
            // tests that follow.
            World.Cmd("drain settings");
        }

        [Fact]
        public void PaleDrainTakesHealthAndThrowsThePlayerOutAtOneHp()
        {
            Fresh();
            World.Cmd("drain 40");
            int from = World.Log.Length;
            World.Cmd("dimension pale");
            World.Frames(2f);
            // At drain 40, 1.6 of health, that is 40 HP, is gone after 2 s: 4 goes to 2.4.
            Assert.Equal(2.4f, Body(0).sync___get_value_health(), 3);
            Assert.Contains(Object.FindObjectsOfType<UnityEngine.UI.RawImage>(), i => i.name == "DeadPixels" && i.enabled);
            World.Frames(3.5f);
            // After 3.5 s more the drain stops at 0.04, which is 1 HP; there the host throws the
            // player out instead of killing them.
            Assert.Equal(0.04f, Body(0).sync___get_value_health(), 3);
            Assert.Contains(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.enabled && t.text == "THROWN OUT OF THE PALE");
            Assert.Contains("Dimension host: player 0 is at 1 HP in the Pale: ejected", Since(from));
            Assert.Contains("player 0 (this peer): Real, 1 HP, locked out", World.Cmd("dimension"));
            // Locked out, a Door Gun opens nothing.
            Assert.StartsWith("ok", World.Cmd("give door"));
            World.Frames(0.5f);
            World.Cmd("mouse left");
            World.Frames(0.5f);
            Assert.Contains("Dimension HUD: refused, the local player is locked out of the Pale", Since(from));
            // Fresh unlocks the Pale again and restores full health for the later tests.
            Fresh();
        }

        [Fact]
        public void SpiritGunIsCappedSiphonHealsAndAnchorHoldsTheDrain()
        {
            Fresh();
            Assert.Matches(@"^ok 6 spawn point\(s\), \d+ with a Pale weapon lying on it .*; 10 strong weapon\(s\), 5 Spirit gun\(s\) and 2 powerup\(s\) to pick from", World.Cmd("pale-loot"));
            World.Cmd("tp -10 0.1 -10");
            World.Cmd("drain 0");
            // Both the local player and player 1 go into the Pale, so the Spirit gun's target
            // shares the shooter's dimension.
            World.Cmd("dimension pale");
            World.Cmd("dimension pale 1");
            // 2f is 50 HP, which leaves room for the Siphon's heal to show.
            Body(0).sync___set_value_health(2f, true);
            Assert.StartsWith("ok gave player 0 a Revolver_Spirit", World.Cmd("give spirit revolver"));
            Assert.Contains("Spirit gun look 1", World.Cmd("spirit-gun-look 1"));
            World.Cmd("spirit-gun-look 3");
            Assert.StartsWith("ok Siphon started", World.Cmd("powerup siphon start"));
            World.Frames(0.3f);
            AimHead();
            int from = World.Log.Length;
            World.Cmd("mouse left");
            World.Frames(0.5f);
            // The shot is capped at 50 HP: player 1 drops from 4 to 2, that is 50 HP, and the
            // siphoning shooter gains 1, that is 25 HP or half the damage, going from 2 to 3.
            Assert.Contains("capped to 50 HP (50 of 50 this shot", Since(from));
            Assert.Equal(2f, Body(1).sync___get_value_health(), 3);
            Assert.Equal(3f, Body(0).sync___get_value_health(), 3);

            World.Cmd("look 0 0");
            // Looking level, the player lays the Anchor ahead.
            Assert.Contains("Anchor laid at", World.Cmd("powerup anchor"));
            World.Frames(1.5f);
            // Looking down 40 and pressing E takes the Anchor, after which powerup state names
            // player 0.
            World.Cmd("look 0 40");
            World.Cmd("key E");
            World.Frames(0.3f);
            Assert.Contains("Anchor: player 0", World.Cmd("powerup state"));
            World.Cmd("drain 40");
            World.Frames(2f);
            // Two seconds of drain 40 leave health at 3, while in the drain test above the same
            // time cost 1.6.
            Assert.Equal(3f, Body(0).sync___get_value_health(), 3);
            World.Frames(3.5f);
            // After 3.5 s more, neither powerup has a holder.
            Assert.StartsWith("ok Anchor: nobody; Siphon: nobody", World.Cmd("powerup state"));
            World.Cmd("dimension real");
            Fresh();
        }
    }
}
