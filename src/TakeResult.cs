using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using System;

namespace PortalGun;

/// <summary>Decides who wins a Take when a mode ends it. Works through the game's own
/// GameManager.RecordPlayerDeath and its recentDeaths list. Server only.</summary>
internal static class TakeResult
{
    private static readonly MethodInfo RecordPlayerDeath = AccessTools.Method(typeof(GameManager), "RecordPlayerDeath");
    private static readonly FieldInfo RecentDeaths = AccessTools.Field(typeof(GameManager), "recentDeaths");   // SyncList<Death>
    private static readonly FieldInfo WaitForDraw = AccessTools.Field(typeof(GameManager), "waitForDrawCoroutine");

    /// <summary>Whether this game version has what is needed to end a Take.</summary>
    public static bool Available => RecordPlayerDeath != null && RecentDeaths != null;

    /// <summary>True once the current Take has been decided under mode control.</summary>
    public static bool Decided => _decided;
    private static bool _noScore;
    private static bool _decided;
    /// <summary>
    /// True only while this class calls RecordPlayerDeath itself, so AfterDeathRecorded does not
    /// count those outs as deaths from play.
    /// </summary>
    private static bool _recording;

    /// <summary>Marks the Take as decided while a mode is running. Server only.</summary>
    internal static void GameDecided()
    {
        if (PortalModes.Active != null) _decided = true;
    }

    /// <summary>When everybody is dead, keep only the players who died last as the result.</summary>
    public static bool ExactDeathOrder { get; set; }

    /// <summary>Ends the Take with one winning team. Server only.</summary>
    public static void End(int winningTeam, string reason)
    {
        ModeStats.Reason(reason);
        // The reason is stored even when Begin refuses. TakeDecided still builds at most one card
        // per Take.
        if (!Begin($"won by team {winningTeam}: {reason}")) return;
        ModeStats.TakeDecided(winningTeam, null);

        GameManager game = GameManager.Instance;
        int losers = 0;
        // Loop over a copy, because recording an out can change alivePlayers during the loop.
        foreach (int id in new List<int>(game.alivePlayers))
        {
            if (ModePlayers.TeamOf(id) == winningTeam) continue;
            Record(game, id);
            losers++;
        }

        if (losers == 0) Plugin.Log.LogInfo("Portal modes: no other side was alive; the game's own rule decides this Take");

        // If winners are still standing, the game's own rule picks them, so recentDeaths is left
        // alone.
        if (game.alivePlayers.Count > 0) return;

        // Nobody is left standing, so the winner is named through the dead list.
        ScoreManager scores = ScoreManager.Instance;
        List<int> winners = scores != null ? scores.GetPlayerIdsForTeam(winningTeam) : null;
        if (winners == null || winners.Count == 0)
        {
            Plugin.Log.LogWarning($"Portal modes: team {winningTeam} has no players; the game's draw rule decides this Take");
            return;
        }

        // One id per team is enough for recentDeaths to name that team.
        DeadWinners.Add(winners[0]);
        KeepOnly(game);
    }

    /// <summary>Ends the Take with any number of winning teams. Server only.</summary>
    public static void EndMany(ICollection<int> winningTeams, string reason)
    {
        ModeStats.Reason(reason);
        // A single team goes through End, so its players stay alive instead of all being recorded.
        if (winningTeams.Count == 1)
        {
            foreach (int team in winningTeams) End(team, reason);
            return;
        }
        if (winningTeams.Count == 0)
        {
            EndNoScore($"{reason} (no winning side)");
            return;
        }
        if (!Begin($"won by teams {string.Join(", ", winningTeams)}: {reason}")) return;
        foreach (int team in winningTeams)
        {
            ModeStats.TakeDecided(team, null);
            break; // one summary card is enough
        }

        GameManager game = GameManager.Instance;
        foreach (int team in winningTeams)
        {
            List<int> ids = ScoreManager.Instance != null ? ScoreManager.Instance.GetPlayerIdsForTeam(team) : null;
            if (ids != null && ids.Count > 0) DeadWinners.Add(ids[0]);
        }
        // Every living player, winners included, is recorded. The game then sees nobody standing
        // and reads the winners from recentDeaths.
        foreach (int id in new List<int>(game.alivePlayers)) Record(game, id);

        KeepOnly(game);
    }

    /// <summary>Ends a Take nobody won. Server only.</summary>
    public static void EndNoScore(string reason)
    {
        ModeStats.Reason(reason);
        if (!Begin($"no score: {reason}")) return;
        // Team -1 with no players makes the card read "Draw: nobody".
        ModeStats.TakeDecided(-1, new int[0]);
        _noScore = true;

        GameManager game = GameManager.Instance;
        foreach (int id in new List<int>(game.alivePlayers)) Record(game, id);

        // An empty recentDeaths gives a draw with nobody, which RewordLog turns into "No score
        // this take".
        ClearRecentDeaths(game);
    }

    /// <summary>Guards and bookkeeping for a result. False when the Take may not be ended now.</summary>
    private static bool Begin(string result)
    {
        if (!ModeNet.IsServer || GameManager.Instance == null) return false;
        if (!Available)
        {
            Plugin.Log.LogError("Portal modes: cannot end the Take: GameManager.RecordPlayerDeath / recentDeaths not found in this game version");
            return false;
        }
        // The game is already counting down to a draw.
        if (WaitForDraw?.GetValue(GameManager.Instance) != null)
        {
            Plugin.Log.LogInfo($"Portal modes: Take result '{result}' ignored, the game is already ending this Take by its own rule");
            return false;
        }
        if (_decided)
        {
            Plugin.Log.LogInfo($"Portal modes: Take result '{result}' ignored, the Take was already decided");
            return false;
        }
        _decided = true;
        Plugin.Log.LogInfo($"Portal modes: Take ended by the mode, {result}");
        // Nobody can take damage after the decision, so play cannot add deaths that would change
        // the result.
        ModeDamage.NoDamage = true;
        ModePlayers.VoidRescue = true;
        return true;
    }

    /// <summary>Records a player as out of the Take through the game's own RecordPlayerDeath.</summary>
    private static void Record(GameManager game, int playerId)
    {
        _recording = true;
        try
        {
            RecordPlayerDeath.Invoke(game, new object[] { playerId, game.sync___get_value_currentTakeGeneration() });
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Portal modes: could not record player {playerId} as out of the Take: {e}");
        }
        finally
        {
            _recording = false;
        }
    }

    /// <summary>Whether a death belongs to a living player of the current Take generation.</summary>
    internal static bool IsRealDeath(GameManager game, int playerId, uint spawnGeneration)
    {
        // A different spawn generation means the death belongs to an earlier Take.
        return game != null && game.alivePlayers.Contains(playerId) && spawnGeneration == game.sync___get_value_currentTakeGeneration();
    }

    /// <summary>Called after the game recorded a death. realDeath is the value from IsRealDeath.</summary>
    internal static void AfterDeathRecorded(GameManager game, int playerId, bool realDeath)
    {
        // Only deaths from play reach Deaths and the mode; outs made by Record are skipped.
        if (realDeath && !_recording)
        {
            Deaths.Add(new RealDeath { PlayerId = playerId, Frame = Time.frameCount });
            PortalModes.OnPlayerDied(playerId);
        }

        // The game may change recentDeaths on every recorded death, so it is reset each time. No
        // score comes first, then named winners, then death order.
        if (_noScore)
        {
            ClearRecentDeaths(game);
            return;
        }

        if (DeadWinners.Count > 0)
        {
            KeepOnly(game);
            return;
        }

        if (ExactDeathOrder && game.alivePlayers.Count == 0 && Deaths.Count > 0)
            KeepOnlyLastDeaths(game);
    }

    /// <summary>Forgets everything about the previous Take.</summary>
    internal static void ResetForNewTake()
    {
        Deaths.Clear();
        _noScore = false;
        _decided = false;
        DeadWinners.Clear();
        // Off for every new Take; a mode has to turn it on again.
        ExactDeathOrder = false;
    }

    private static readonly List<RealDeath> Deaths = new();
    private static readonly List<int> DeadWinners = new();

    /// <summary>
    /// Frame groups deaths that happened on the same frame.
    /// </summary>
    private struct RealDeath
    {
        public int PlayerId;
        public int Frame;
    }

    /// <summary>Sets recentDeaths to exactly the winners.</summary>
    private static void KeepOnly(GameManager game)
    {
        if (RecentDeaths?.GetValue(game) is not IList<Death> list) return;
        list.Clear();
        foreach (int id in DeadWinners)
            list.Add(new Death { PlayerId = id, TimeOfDeath = Time.time });
    }

    /// <summary>Sets recentDeaths to the players who died in the last frame anyone died.</summary>
    private static void KeepOnlyLastDeaths(GameManager game)
    {
        if (RecentDeaths?.GetValue(game) is not IList<Death> list) return;
        // The caller makes sure Deaths is not empty. With deaths on frames 100, 240 and 240, both
        // deaths on frame 240 are kept.
        int finalFrame = Deaths[Deaths.Count - 1].Frame;
        list.Clear();
        List<int> last = new List<int>();
        foreach (RealDeath death in Deaths)
        {
            if (death.Frame != finalFrame) continue;
            list.Add(new Death { PlayerId = death.PlayerId, TimeOfDeath = Time.time });
            last.Add(death.PlayerId);
        }
        Plugin.Log.LogInfo($"Portal modes: everyone is dead; last to die: player(s) {string.Join(", ", last)}");
    }

    private static void ClearRecentDeaths(GameManager game)
    {
        if (RecentDeaths?.GetValue(game) is IList<Death> list)
        {
            list.Clear();
        }
    }

    /// <summary>Rewords "A draw happened" when the mode decided the Take.</summary>
    internal static void RewordLog(ref string text)
    {
        // Only the game's draw message is changed; any other text passes through unchanged.
        if (text == null || !text.StartsWith("A draw happened")) return;
        if (_noScore)
        {
            text = "No score this take";
            return;
        }

        if (DeadWinners.Count > 0)
        {
            List<string> names = new List<string>();
            foreach (int id in DeadWinners)
                if (ClientInstance.playerInstances.TryGetValue(id, out ClientInstance client) && client != null)
                    names.Add(client.PlayerNameTag);
            if (names.Count > 0)
                text = $"{string.Join(", ", names)}{(names.Count == 1 ? "'s side won the take" : " won the take")}";
        }
    }
}
