using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
  /// <summary>
  /// Who is playing a mode's Take, on which team, and what the server does to them: freezing,
  /// blindfolding, spawns and kills. The acts run only on the server and reach the clients
  /// through <see cref="ModeServer"/>'s state and <see cref="ModeNet"/>'s commands.
  /// </summary>
  internal static class ModePlayers
  {
    /// <summary>Every connected player, described for a mode.</summary>
    public static List<ModePlayer> All()
    {
      List<ModePlayer> players = new List<ModePlayer>();
      // Null entries are skipped, so the list can be shorter than the dictionary.
      foreach (KeyValuePair<int, ClientInstance> entry in ClientInstance.playerInstances)
      {
        if (entry.Value == null)
        {
          continue;
        }
        players.Add(Describe(entry.Key, entry.Value));
      }
      return players;
    }

    public static bool TryGet(int playerId, out ModePlayer player)
    {
      ClientInstance client;
      if (ClientInstance.playerInstances.TryGetValue(playerId, out client) && client != null)
      {
        player = Describe(playerId, client);
        return true;
      }
      player = default(ModePlayer);
      return false;
    }

    private static ModePlayer Describe(int playerId, ClientInstance client)
    {
      // The team is filled in even when there is no body; Alive then stays false.
      ModePlayer player = new ModePlayer { Id = playerId, Team = TeamOf(playerId) };
      PlayerManager manager = client.GetComponent<PlayerManager>();
      FirstPersonController body = manager != null ? manager.player : null;
      if (body == null)
      {
        return player;
      }
      player.Body = body;
      player.Health = body.GetComponent<PlayerHealth>();
      // The body can be switched off, as it is while a player is dying.
      player.Alive = body.gameObject.activeInHierarchy && player.Health != null && player.Health.sync___get_value_health() > 0f;
      return player;
    }

    public static int TeamOf(int playerId)
    {
      // Without a score manager, each player is their own team.
      ScoreManager scores = ScoreManager.Instance;
      return scores != null ? scores.GetTeamId(playerId) : playerId;
    }

    /// <summary>The id of whoever has this player body, or -1.</summary>
    public static int IdOf(GameObject body)
    {
      if (body == null)
      {
        return -1;
      }
      PlayerValues values = body.GetComponent<PlayerValues>();
      ClientInstance client = values != null ? values.sync___get_value_playerClient() : null;
      // Returns -1 when the body has no PlayerValues or no client.
      return client != null ? client.PlayerId : -1;
    }

    public static int LocalId()
    {
      return ClientInstance.Instance != null ? ClientInstance.Instance.PlayerId : -1;
    }

    /// <summary>
    /// Marks someone as frozen in place in the shared mode state.
    /// </summary>
    public static void Freeze(int playerId, bool frozen = true)
    {
      if (!ModeNet.IsServer)
      {
        return;
      }
      // Add and Remove report whether the set changed, so peers are updated only on a real change.
      if (frozen ? ModeServer.State.Frozen.Add(playerId) : ModeServer.State.Frozen.Remove(playerId))
      {
        ModeServer.MarkDirty();
      }
    }

    public static bool IsFrozen(int playerId)
    {
      // Readable on every peer, from the shared state the server sets.
      return ModeServer.State.Frozen.Contains(playerId);
    }

    /// <summary>Marks someone as blindfolded in the shared mode state.</summary>
    public static void Blindfold(int playerId, bool on = true)
    {
      if (!ModeNet.IsServer)
      {
        return;
      }
      if (on ? ModeServer.State.Blindfolded.Add(playerId) : ModeServer.State.Blindfolded.Remove(playerId))
      {
        ModeServer.MarkDirty();
      }
    }

    /// <summary>Puts someone back at their spawn.</summary>
    public static void SendToSpawn(int playerId)
    {
      if (!ModeNet.IsServer)
      {
        return;
      }
      // Only a command is sent from here; the move happens where the command is handled.
      ModeNet.SendCommand(ModeCommand.SendToSpawn, playerId, null, null);
    }

    public static void SendAllToSpawn()
    {
      if (!ModeNet.IsServer)
      {
        return;
      }
      // A player id of -1 addresses every player.
      ModeNet.SendCommand(ModeCommand.SendToSpawn, -1, null, null);
    }

    /// <summary>
    /// Whether a player who falls into the void is rescued; only the server changes it.
    /// </summary>
    public static bool VoidRescue
    {
      get
      {
        return ModeServer.State.VoidRescue;
      }
      set
      {
        // An unchanged value is not marked dirty, so nothing is re-sent.
        if (!ModeNet.IsServer || ModeServer.State.VoidRescue == value)
        {
          return;
        }
        ModeServer.State.VoidRescue = value;
        ModeServer.MarkDirty();
      }
    }

    private struct SpawnPose
    {
      public Vector3 Position;
      public Quaternion Rotation;
    }

    private static readonly Dictionary<int, SpawnPose> Spawns = new Dictionary<int, SpawnPose>();

    public static bool TryGetSpawn(int playerId, out Vector3 position, out Quaternion rotation)
    {
      SpawnPose spawn;
      if (Spawns.TryGetValue(playerId, out spawn))
      {
        position = spawn.Position;
        rotation = spawn.Rotation;
        return true;
      }
      position = default(Vector3);
      // A missing spawn still yields an identity rotation.
      rotation = Quaternion.identity;
      return false;
    }

    /// <summary>Re-records someone's spawn and sends it to every peer.</summary>
    public static void MoveSpawn(int playerId, Vector3 position, Quaternion rotation)
    {
      if (!ModeNet.IsServer)
      {
        return;
      }
      RecordSpawn(playerId, position, rotation);
      global::System.Globalization.CultureInfo culture = global::System.Globalization.CultureInfo.InvariantCulture;
      // Invariant culture and the round-trip "R" format let every peer parse the numbers back
      // exactly, whatever its locale. Only the yaw is sent, so pitch and roll are dropped.
      string text = string.Join(";", new[] { position.x.ToString("R", culture), position.y.ToString("R", culture), position.z.ToString("R", culture), rotation.eulerAngles.y.ToString("R", culture) });
      ModeNet.SendCommand(ModeCommand.MoveSpawn, playerId, null, text);
    }

    internal static bool TryDecodePose(string text, out Vector3 position, out Quaternion rotation)
    {
      position = default(Vector3);
      rotation = Quaternion.identity;
      string[] parts = text == null ? null : text.Split(';');
      // The text must have exactly four fields: x;y;z;yaw. On any failure, the outputs stay at the
      // origin and identity rotation.
      if (parts == null || parts.Length != 4)
      {
        return false;
      }
      global::System.Globalization.CultureInfo culture = global::System.Globalization.CultureInfo.InvariantCulture;
      global::System.Globalization.NumberStyles style = global::System.Globalization.NumberStyles.Float;
      float x, y, z, yaw;
      if (!float.TryParse(parts[0], style, culture, out x) || !float.TryParse(parts[1], style, culture, out y)
        || !float.TryParse(parts[2], style, culture, out z) || !float.TryParse(parts[3], style, culture, out yaw))
      {
        return false;
      }
      position = new Vector3(x, y, z);
      rotation = Quaternion.Euler(0f, yaw, 0f);
      return true;
    }

    internal static void RecordSpawn(int playerId, Vector3 position, Quaternion rotation)
    {
      // A later record overwrites an earlier one. The table lives on each peer and is cleared for
      // every new Take.
      Spawns[playerId] = new SpawnPose { Position = position, Rotation = rotation };
    }

    /// <summary>Takes someone out of the Take: logs it and sends the kill command.</summary>
    public static void Kill(int playerId, string logText = null)
    {
      if (!ModeNet.IsServer)
      {
        return;
      }
      // An empty reason is logged as "mode kill" but sent unchanged.
      Plugin.Log.LogInfo(string.Format("Portal modes: player {0} is out of the Take ({1})", playerId, string.IsNullOrEmpty(logText) ? "mode kill" : logText));
      ModeNet.SendCommand(ModeCommand.Kill, playerId, null, logText);
    }

    internal static void ResetForNewTake()
    {
      Spawns.Clear();
    }
  }
}
