/*
 * Collects per-player counts and causes of death during a Take, keyed by player id, and turns them
 * into a short summary card once the Take is decided. The recording methods (Catch, PortalShot,
 * GroundDeath, Died, PocketPull, ForcedTaunt) fill shared static collections; Reset empties them
 * and sets the mode for a new Take, while the Hider set is emptied separately by ResetHiders.
 * TakeDecided builds the card from a result line plus mode-specific highlights and sends it as a
 * Summary command; the _sent flag lets it go out only once until Reset or DebugSummary clears it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PortalGun;

/// <summary>What each mode adds to the summary card at the end of a Take. Host only.</summary>
internal static class ModeStats
{
    /// <summary>
    /// One player's tally for the current Take, created on first use by Of, so a player has an
    /// entry only once something was recorded for them.
    /// </summary>
    private sealed class PlayerStats
    {
        public int Catches;
        public int PortalHits;
        public int PortalKills;
        public int BestPortals;
        public int PocketPulls;
        public string Death;   // null while still standing
    }

    private static readonly Dictionary<int, PlayerStats> Players = new();
    private static readonly List<string> Catches = new();
    /// <summary>
    /// Filled by GroundDeath with the ground death cause per player and emptied by Reset.
    /// </summary>
    private static readonly Dictionary<int, string> PendingGround = new();
    /// <summary>
    /// Reset leaves this set alone; only ResetHiders empties it, so NoteHider calls for a Take must
    /// come after ResetHiders.
    /// </summary>
    private static readonly HashSet<int> TakeHiders = new();   // everyone who started as a Hider, even one who was caught

    /// <summary>
    /// Chooses which Highlights branch runs; while it is Off, TakeDecided sends nothing.
    /// </summary>
    private static PortalModeKind _mode = PortalModeKind.Off;
    private static int _forcedTaunts;
    private static string _reason;
    private static bool _sent;

    /// <summary>
    /// Get-or-create: a missing id gets a fresh zeroed entry stored under it before it is returned.
    /// </summary>
    private static PlayerStats Of(int id)
    {
        if (!Players.TryGetValue(id, out PlayerStats stats)) Players[id] = stats = new PlayerStats();
        return stats;
    }

    /// <summary>The player's display name, or a fallback.</summary>
    public static string Name(int id)
        => ClientInstance.playerInstances.TryGetValue(id, out ClientInstance client) && client != null
            ? client.PlayerNameTag
            : $"Player {id}";

    /// <summary>A new Take. Server only.</summary>
    public static void Reset(PortalModeKind mode)
    {
        Players.Clear();
        Catches.Clear();
        PendingGround.Clear();
        _mode = mode;
        _forcedTaunts = 0;
        _reason = null;
        _sent = false;
    }

    /// <summary>Why the mode decided the Take ended. Server only, set before the Take is taken.</summary>
    public static void Reason(string reason)
    {
        _reason = reason;
    }

    /// <summary>
    /// The hider's cause becomes "caught", which removes them from the "Stayed hidden" line;
    /// secondsIntoSeek 75.4 is shown by Clock as "1:15".
    /// </summary>
    public static void Catch(int seeker, int hider, float secondsIntoSeek)
    {
        Of(seeker).Catches++;
        Of(hider).Death = "caught";
        Catches.Add($"{Name(seeker)} caught {Name(hider)} at {Clock(secondsIntoSeek)}");
    }

    /// <summary>Taunts a player was forced to play. Server only.</summary>
    public static void ForcedTaunt() => _forcedTaunts++;

    public static void PocketPull(int player)
        => Of(player).PocketPulls++;

    /// <summary>
    /// BestPortals keeps the highest count seen; the victim's cause is written only on a kill and
    /// replaces any earlier one, e.g. portals 1 gives "shot through a Portal by …", portals 3 gives
    /// "shot through 3 Portals by …".
    /// </summary>
    public static void PortalShot(int shooter, int victim, int portals, bool kill)
    {
        PlayerStats shooterStats = Of(shooter);
        shooterStats.PortalHits++;
        shooterStats.BestPortals = Mathf.Max(shooterStats.BestPortals, portals);

        if (!kill) return;
        shooterStats.PortalKills++;
        Of(victim).Death = $"shot through {(portals == 1 ? "a Portal" : $"{portals} Portals")} by {Name(shooter)}";
    }

    /// <summary>
    /// Replaces any cause recorded earlier for this player.
    /// </summary>
    public static void GroundDeath(int player, bool noMansLand)
    {
        string cause = noMansLand ? "touched No man's land" : "touched Enemy ground";
        Of(player).Death = cause;
        PendingGround[player] = cause;
    }

    /// <summary>A death with no cause recorded yet counts as shot. Server only.</summary>
    public static void Died(int player)
    {
        // An existing cause is kept, so GroundDeath, PortalShot or Catch must run before Died for
        // their wording to stick.
        PlayerStats stats = Of(player);
        if (stats.Death == null) stats.Death = "shot";
    }

    /// <summary>
    /// Lazy sequence read by Build, which takes only the first four lines, so in a busy Take the
    /// trailing lines such as taunt counts can be cut off.
    /// </summary>
    private static IEnumerable<string> Highlights()
    {
        switch (_mode)
        {
            case PortalModeKind.HideAndSeek:
                foreach (string catchLine in Catches) yield return catchLine;

                // A Hider with no stats entry counts as hidden too, since entries exist only for
                // players something was recorded for.
                List<string> hidden = TakeHiders.Where(id => !Players.TryGetValue(id, out PlayerStats p) || p.Death == null).Select(Name).ToList();
                if (hidden.Count > 0) yield return $"Stayed hidden: {string.Join(", ", hidden)}";

                if (_forcedTaunts > 0) yield return $"Forced taunts played: {_forcedTaunts}";
                if (Catches.Count == 0 && hidden.Count == 0) yield return "Nobody was caught";
                break;

            case PortalModeKind.Territory:
                foreach (KeyValuePair<int, PlayerStats> player in Players.Where(p => p.Value.Death != null))
                    yield return $"{Name(player.Key)} {player.Value.Death}";
                ModeState state = ModeServer.State;
                // Elapsed Closing time is ClosingTime minus the phase's remaining time, clamped at
                // zero; ClosingTime 90 with 30.4 s remaining gives 59.6, rounded to "Ended 60 s
                // into Closing".
                if (state.Closing == 0) yield return "Ended before Closing";
                else if (state.Closing == 2) yield return "Ended with the whole map No man's land";
                else yield return $"Ended {Mathf.RoundToInt(Mathf.Max(0f, state.ClosingTime - PhaseClock.Remaining))} s into Closing";
                break;

            case PortalModeKind.TrickShots:
                List<KeyValuePair<int, PlayerStats>> shooters = Players.Where(p => p.Value.PortalHits > 0)
                                         .OrderByDescending(p => p.Value.PortalHits).ToList();
                foreach (KeyValuePair<int, PlayerStats> player in shooters)
                    yield return $"{Name(player.Key)}: {player.Value.PortalHits} Trick shot{(player.Value.PortalHits == 1 ? "" : "s")}, {player.Value.PortalKills} kill{(player.Value.PortalKills == 1 ? "" : "s")}";

                // FirstOrDefault on an empty list yields a pair with a null Value, hence the null
                // check; a best of one Portal is not worth a line.
                var best = shooters.OrderByDescending(p => p.Value.BestPortals).FirstOrDefault();
                if (best.Value != null && best.Value.BestPortals >= 2)
                    yield return $"Best: {Name(best.Key)} through {best.Value.BestPortals} Portals";
                if (shooters.Count == 0) yield return "No Trick shots landed";
                break;

            case PortalModeKind.Dimension:
                // Read from Dimensions at the time the card is built, not from recorded stats.
                List<int> thrownOut = ModePlayers.All().Select(p => p.Id).Where(Dimensions.IsLocked).ToList();
                foreach (int id in thrownOut) yield return $"{Name(id)} was thrown out of the Pale";
                if (thrownOut.Count == 0) yield return "Nobody was thrown out of the Pale";
                break;

            case PortalModeKind.PocketPortals:
                foreach (KeyValuePair<int, PlayerStats> player in Players
                                         .Where(p => p.Value.PocketPulls > 0 || p.Value.PortalKills > 0)
                                         .OrderByDescending(p => p.Value.PortalKills))
                    yield return $"{Name(player.Key)}: {player.Value.PortalKills} Portal kill{(player.Value.PortalKills == 1 ? "" : "s")}, pulled the Portal Gun {player.Value.PocketPulls} time{(player.Value.PocketPulls == 1 ? "" : "s")}";
                break;

            default:
                List<KeyValuePair<int, PlayerStats>> hit = Players.Where(p => p.Value.PortalKills > 0)
                                                      .OrderByDescending(p => p.Value.PortalKills).ToList();
                foreach (KeyValuePair<int, PlayerStats> player in hit)
                    yield return $"{Name(player.Key)}: {player.Value.PortalKills} kill{(player.Value.PortalKills == 1 ? "" : "s")} through Portals";
                // Matches the causes written by PortalShot, which all begin with "shot through".
                foreach (KeyValuePair<int, PlayerStats> player in Players.Where(p => p.Value.Death != null && p.Value.Death.StartsWith("shot through")))
                    yield return $"{Name(player.Key)} was {player.Value.Death}";
                if (hit.Count == 0) yield return "No kills through Portals";
                break;
        }
    }

    private static string Clock(float seconds)
    {
        // Rounds to whole seconds and clamps negatives to zero; 125.6 becomes 126, shown as
        // "2:06".
        int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
        return $"{total / 60}:{total % 60:00}";
    }

    /// <summary>A new Take has a new Hider list.</summary>
    public static void ResetHiders() => TakeHiders.Clear();

    /// <summary>Remembers a player who started the Take as a Hider.</summary>
    public static void NoteHider(int id)
    {
        TakeHiders.Add(id);
    }

    private static bool WasHider(int id)
    {
        return TakeHiders.Contains(id);
    }

    /// <summary>Sends the summary card again, with the local player's team as the winner. Host only.</summary>
    public static string DebugSummary()
    {
        if (!ModeNet.IsServer) return "error: host only";
        if (PortalModes.Active == null) return "error: no Portal mode is running";

        // Clearing _sent lets TakeDecided build and send a second card for the same Take; with no
        // local player the team is -1, which Result reports as a draw by nobody.
        _sent = false;
        int local = ModePlayers.LocalId();
        TakeDecided(local >= 0 ? ModePlayers.TeamOf(local) : -1, new int[0]);
        return "ok summary sent";
    }

    /// <summary>Builds the summary card once per Take and sends it. Server only.</summary>
    public static void TakeDecided(int winningTeam, int[] drawPlayers)
    {
        // Once _sent is set, later calls in the same Take are ignored, so the first decided result
        // wins.
        if (_sent || !ModeNet.IsServer || _mode == PortalModeKind.Off || PortalModes.Active == null) return;
        _sent = true;
        string card = Build(winningTeam, drawPlayers);
        ModeNet.SendCommand(ModeCommand.Summary, -1, null, card);
        Plugin.Log.LogInfo($"Summary card: {card.Replace("\n", " | ")}");
    }

    /// <summary>The result line followed by up to four highlights, one per line.</summary>
    private static string Build(int winningTeam, int[] drawPlayers)
    {
        StringBuilder sb = new();
        sb.Append(Result(winningTeam, drawPlayers)).Append('\n');

        foreach (string line in Highlights().Take(4)) sb.Append(line).Append('\n');
        // Drops the newline left after the final line.
        return sb.ToString().TrimEnd('\n');
    }

    private static string Result(int winningTeam, int[] drawPlayers)
    {
        // An empty reason is treated as none, so no empty brackets or colon appear.
        string reason = string.IsNullOrEmpty(_reason) ? null : _reason;

        // Any negative team means a draw, listing drawPlayers by name or "nobody" when there are
        // none.
        if (winningTeam < 0)
        {
            string who = drawPlayers != null && drawPlayers.Length > 0 ? string.Join(", ", drawPlayers.Select(Name)) : "nobody";
            return $"Draw: {who}{(reason != null ? $" ({reason})" : "")}";
        }

        string winners = Team(winningTeam);
        if (_mode == PortalModeKind.HideAndSeek)
        {
            // A winning team counts as Hiders if any member is in the current Hider list or was
            // noted as a Hider at the start of the Take.
            bool hidersPlayed = ScoreManager.Instance != null
                && ScoreManager.Instance.GetPlayerIdsForTeam(winningTeam).Any(id => ModeServer.State.Hiders.Contains(id) || WasHider(id));
            return $"{(hidersPlayed ? "Hiders" : "Seekers")} win: {reason ?? (hidersPlayed ? "every Seeker is out" : "every Hider was caught")}";
        }

        // Plural "win" follows the " and " joined by Team, e.g. "Ann and Bo win: last one
        // standing" when no reason was given.
        return $"{winners} {(winners.Contains(" and ") ? "win" : "wins")}{(reason != null ? $": {reason}" : ": last one standing")}";
    }

    /// <summary>The names of a team's players, or "Team n" when it has none.</summary>
    private static string Team(int team)
    {
        List<int> ids = ScoreManager.Instance != null ? ScoreManager.Instance.GetPlayerIdsForTeam(team) : null;
        if (ids == null || ids.Count == 0) return $"Team {team}";
        List<string> names = ids.Select(Name).ToList();
        if (names.Count == 1) return names[0];
        // Three names A, B, C give "A, B and C".
        return string.Join(", ", names.Take(names.Count - 1)) + " and " + names.Last();
    }
}
