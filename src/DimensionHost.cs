using System.Collections.Generic;
using BepInEx.Configuration;
using FishNet.Object;
using UnityEngine;

namespace PortalGun
{
    // In matches you HOST, the Pale is lethal: every Drain tick takes HP off the player (never
    // below 1) and throws the player back into the Real at 1 HP. The drain RAMPS UP the longer
    // you have been in the Pale.
    internal static class DimensionHost
    {
        private const float FloorHp = 1f;
        private const float Untouched = 1000f;

        private static ConfigEntry<bool> _drain;
        private static ConfigEntry<float> _start;
        private static ConfigEntry<float> _top;
        private static ConfigEntry<float> _rampSeconds;

        // How far each player's drain has sped up, from 0 to 1.
        private static readonly Dictionary<int, float> Ramp = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextTick = new Dictionary<int, float>();
        private static readonly List<int> Ids = new List<int>();

        /// <summary>
        /// Before Init this falls back to 1.15; a configured value is held between 1 (no boost) and
        /// 2.
        /// </summary>
        public static float SpeedBoost => _boost == null ? 1.15f : Mathf.Clamp(_boost.Value, 1f, 2f);
        private static ConfigEntry<float> _boost;

        public static void Init(ConfigFile config)
        {
            _drain = config.Bind("Dimensions", "Drain", true,
                "In matches you host, the Pale drains the health of players in it and throws them out at 1 HP.");
            _tick = config.Bind("Dimensions", "DrainTickSeconds", 1.5f,
                "Seconds between two drops of health in the Pale.");
            _start = config.Bind("Dimensions", "DrainStart", 1f,
                "HP one tick takes from a player who has just entered the Pale.");
            _top = config.Bind("Dimensions", "DrainTop", 5f,
                "HP one tick takes once the Drain has fully sped up.");
            _rampSeconds = config.Bind("Dimensions", "DrainRampSeconds", 10f,
                "Seconds in the Pale for a tick to grow from DrainStart to DrainTop. It winds back down at the same pace while the player is in Real.");
            _boost = config.Bind("Dimensions", "PaleSpeedBoost", 1.15f,
                "How much faster players move in the Pale in matches you host (1.15 = 15% faster, 1 = no boost).");
        }

        /// <summary>
        /// Zeroing _next makes the first poll after a reset count as a single Step, not the time
        /// since the last match.
        /// </summary>
        public static void Reset()
        {
            Ramp.Clear(); NextTick.Clear();
            _next = 0f;
        }

        public static void DebugRate(float hpPerSecond) { _override = hpPerSecond; }

        private static float _override = -1f;

        // Seconds between two drops of health.
        public static float TickSeconds => _tick == null ? 1.5f : Mathf.Max(0.1f, _tick.Value);

        private static ConfigEntry<float> _tick;

        // Each player's drop, in HP a tick, grown along that player's own ramp.
        public static float RateOf(int playerId)
        {
            // Any override of 0 or more replaces the ramped rate for every player; -1 turns it
            // off. The ramp itself still moves underneath.
            if (_override >= 0f) return _override;
            float ramp = Ramp.TryGetValue(playerId, out float r) ? r : 0f;
            // The Max keeps a DrainTop set below DrainStart from shrinking the drop. With start 1,
            // top 5 and ramp 0.5, a tick takes 3 HP.
            return Mathf.Lerp(_start.Value, Mathf.Max(_start.Value, _top.Value), ramp);
        }

        // The drain's clock. It only knows it is past due at the next poll, so the ramp moves by
        // the seconds that actually passed, and the clock restarts from now rather than stacking.
        private const float Step = 0.2f;

        private static float _next;

        public static void Tick()
        {
            // Only the server drains. It also does nothing before Init has bound the config.
            if (!ModeNet.IsServer || _drain == null) return;
            if (Time.time < _next) return;
            // Polled at 10.3 with _next at 10.0 gives elapsed = 0.2 + 0.3 = 0.5.
            float elapsed = _next <= 0f ? Step : Step + (Time.time - _next);
            _next = Time.time + Step;
            // _next has already moved on here, so an idle server still polls only every Step.
            if (Dimensions.InPale.Count == 0 && Ramp.Count == 0) return;

            // Elapsed 0.2 with DrainRampSeconds 10 moves the ramp 0.02, which is full after 10 s.
            // A ramp time of 0.01 or less jumps straight to the end.
            float rampStep = _rampSeconds.Value > 0.01f ? elapsed / _rampSeconds.Value : 1f;
            foreach (ModePlayer player in ModePlayers.All())
            {
                bool exposed = Dimensions.Of(player.Id) == Dimension.Pale;
                    float ramp = Ramp.TryGetValue(player.Id, out float r) ? r : 0f;
                // Anchored: the drain holds off and its ramp stays where it is.
                if (exposed && Powerups.Anchored(player.Id))
                {
                    // Pushing the tick forward on every poll means the first drop after the Anchor
                    // ends comes a full TickSeconds later.
                    NextTick[player.Id] = Time.time + TickSeconds;
                    continue;
                }
                ramp = Mathf.MoveTowards(ramp, exposed ? 1f : 0f, rampStep);
                // A ramp that reaches 0 is removed, so an empty Ramp together with an empty Pale
                // lets the early return above skip the loop.
                if (ramp > 0f) Ramp[player.Id] = ramp;
                else Ramp.Remove(player.Id);

                // Leaving the Pale drops the pending tick, so coming back waits a full TickSeconds
                // before the first drop.
                if (!exposed) { NextTick.Remove(player.Id); continue; }
                if (!player.Alive || player.Health == null) continue;

                // A health above Untouched is not a real reading yet.
                float hp = player.Health.sync___get_value_health();
                if (hp > Untouched) continue;

                if (!NextTick.TryGetValue(player.Id, out float nextTick))
                {
                    nextTick = Time.time + TickSeconds;
                    NextTick[player.Id] = nextTick;
                }
                // With Drain off the ramp still moves, but no health is taken.
                if (hp > DamageRule.OneHp && _drain.Value && Time.time >= nextTick)
                {
                    NextTick[player.Id] = Time.time + TickSeconds;
                    float rateOf = RateOf(player.Id);
                    if (rateOf > 0f)
                    {
                        // rateOf 5 takes 5 × 0.04 = 0.2 off the stored health, and the result
                        // stops at DamageRule.OneHp.
                        hp = Mathf.Max(DamageRule.OneHp, hp - rateOf * DamageRule.OneHp);
                        player.Health.sync___set_value_health(hp, true); // asServer: clients mirror it
                        Ramp.TryGetValue(player.Id, out float shown);
                        DimensionNet.Drained(player.Id, rateOf, shown, _rampSeconds.Value, hp / DamageRule.OneHp);
                    }
                }

                // This is checked on every poll, not only on a tick. The lock check in Eject keeps
                // a player at DamageRule.OneHp from being ejected twice.
                if (hp <= DamageRule.OneHp + 0.0001f) Eject(player);
            }

            // Forget whoever left the server, so a reconnecting player does not carry a half-drained
            // ramp straight back into the Pale.
            Ids.Clear();
            // Ids are gathered first because removing from Ramp while walking its Keys would
            // throw.
            foreach (int id in Ramp.Keys)
                if (!ClientInstance.playerInstances.ContainsKey(id)) Ids.Add(id);
            for (int i = 0; i < Ids.Count; i++) Ramp.Remove(Ids[i]);
        }

        // At 1 HP the Pale lets go of the player, and the door gun the player holds is taken back.
        private static void Eject(ModePlayer player)
        {
            if (Dimensions.IsLocked(player.Id)) return; // already thrown out
            Plugin.Log.LogInfo($"Dimension host: player {player.Id} is at 1 HP in the Pale: ejected");
            DimensionNet.Eject(player.Id);
            // The left hand is checked first, and at most one door gun is taken back.
            ModeWeapons.Hands(player, out NetworkObject left, out NetworkObject right);
            if (left != null && left.GetComponent<DoorGunWeapon>() != null)
                ModeWeapons.TakeBack(left, $"taken from player {player.Id}, ejected from the Pale");
            else if (right != null && right.GetComponent<DoorGunWeapon>() != null)
                ModeWeapons.TakeBack(right, $"taken from player {player.Id}, ejected from the Pale");
        }
    }
}
