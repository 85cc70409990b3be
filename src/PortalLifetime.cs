/*
 * Server-side portal lifetime switches and commands: both properties keep their flag in the shared
 * ModeServer.State and call MarkDirty only when the value actually changes, and the clear methods
 * send a ModeNet command. On a non-server, the setters and clear methods do nothing.
 */
using UnityEngine;

namespace PortalGun;

/// <summary>Portal lifetime settings that do not belong to a single mode.</summary>
internal static class PortalLifetime
{
    public static bool KeepPairsOfDeadOwners
    {
        get => ModeServer.State.KeepPairsOfDeadOwners;
        set
        {
            if (!ModeNet.IsServer || ModeServer.State.KeepPairsOfDeadOwners == value) return;
            ModeServer.State.KeepPairsOfDeadOwners = value;
            ModeServer.MarkDirty();
        }
    }

    /// <summary>Locks placement. Server only.</summary>
    public static bool PlacementLocked
    {
        get => ModeServer.State.PlacementLocked;
        set
        {
            if (!ModeNet.IsServer || ModeServer.State.PlacementLocked == value) return;
            ModeServer.State.PlacementLocked = value;
            ModeServer.MarkDirty();
            Plugin.Log.LogInfo($"Portal modes: Portal placement {(value ? "locked" : "unlocked")}");
        }
    }

    public static void ClearPair(int playerId)
    {
        if (!ModeNet.IsServer) return;
        // Targets one player's pair by id, while ClearAll passes -1 with its own command.
        ModeNet.SendCommand(ModeCommand.ClearPair, playerId);
    }

    public static void ClearAll()
    {
        if (!ModeNet.IsServer) return;
        ModeNet.SendCommand(ModeCommand.ClearAllPortals, -1);
    }
}
