using HarmonyLib;
using System;

namespace PortalGun;

/// <summary>
/// Runs when the game decides a Take: on the server the Portal World Take is ended, and
/// ModeStats writes the Take summary.
/// </summary>
[HarmonyPatch(typeof(GameManager), "AchievementTakeResult")]
internal static class TakeResultSummaryPatch
{
    /// <summary>
    /// The parameter names must match the game method's own, because Harmony fills them in by name.
    /// </summary>
    private static void Postfix(int winningTeamId, int[] drawPlayers)
    {
        // An error is logged here rather than thrown into the game's method.
        try
        {
            // Server only: this is where the Portal World Take is reset.
            if (ModeNet.IsServer)
            { TakeResult.GameDecided(); }
            // Runs on every peer, not only the server.
            ModeStats.TakeDecided(winningTeamId, drawPlayers);
        }
        catch (Exception e)
        { Plugin.Log.LogWarning($"Summary card: could not build it: {e.Message}"); }
    }
}
