using System.Collections.Generic;
using UnityEngine;

namespace PortalGun;

/// <summary>No damage. While it is on, every living player's health is held at an untouchable
/// value. When it is turned off, the real health is put back. Server only.</summary>
internal static class ModeDamage
{
    public const float Untouchable = 1_000_000f;

    public static bool NoDamage
    {
        get => ModeServer.State.NoDamage;
        set
        {
            if (!ModeNet.IsServer || ModeServer.State.NoDamage == value) return;
            ModeServer.State.NoDamage = value;
            // Turning off leaves the restore to the next tick. Turning on needs no flag, because
            // NoDamage alone keeps the tick running.
            _restoring = !value;
            ModeServer.MarkDirty();
            Plugin.Log.LogInfo($"Portal modes: No damage {(value ? "on" : "off")}");
        }
    }

    /// <summary>Per player, the real health to put back when No damage is turned off. Server only.</summary>
    private static readonly Dictionary<PlayerHealth, float> Saved = new Dictionary<PlayerHealth, float>();

    /// <summary>True while health still has to be put back. Server only.</summary>
    private static bool _restoring;

    /// <summary>Called every server tick.</summary>
    internal static void ServerTick()
    {
        bool noDamage = ModeServer.State.NoDamage;
        if (!noDamage && !_restoring) return;

        foreach (ModePlayer player in ModePlayers.All())
        {
            if (player.Health == null) continue;
            float current = player.Health.sync___get_value_health();
            if (current <= 0f) continue; // already dead. Restoring health here would revive them.
            // Anything above half of Untouchable is taken to be the held value, so it is never
            // saved as real health.
            bool untouchable = current > 500_000f;

            if (noDamage)
            {
                // Read the real number whenever it looks real, so we always have the right one to restore.
                if (!untouchable) Saved[player.Health] = current;
                if (current != Untouchable) player.Health.sync___set_value_health(Untouchable, true);
            }
            else if (untouchable)
            {
                float restored = Saved.TryGetValue(player.Health, out float remembered)
                    ? remembered
                    : (player.Health.fullHealth > 0f && player.Health.fullHealth < 500_000f ? player.Health.fullHealth : FallbackHealth);
                player.Health.sync___set_value_health(restored, true);
            }
        }

        // One pass restores every living player, so the flag and saved values can go after the
        // loop.
        if (!noDamage)
        {
            // Finished restoring. Stop ticking and forget what we saved.
            _restoring = false;
            Saved.Clear();
        }
    }

    private const float FallbackHealth = 4f;

    /// <summary>A new Take: check health once more on the next tick.</summary>
    internal static void ResetForNewTake()
    {
        // If nobody is above the threshold, the next tick changes no health and only clears Saved.
        _restoring = true;
    }
}
