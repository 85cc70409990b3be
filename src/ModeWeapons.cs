using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace PortalGun
{
  /// <summary>
  /// Gives players weapons for a Take and takes them back again. The first one is the Portal
  /// Gun the mode's settings choose.
  ///
  /// The server spawns each weapon, drops it as a weapon dispenser does, and only then tells the
  /// player to take it into the chosen hand. When weapons are taken back, every peer drops or
  /// shrinks them, and the server despawns them a moment later.
  /// </summary>
  internal static class ModeWeapons
  {
    /// <summary>
    /// Whether the map's own weapons are kept in play during a Take; reset to false for each new Take.
    /// </summary>
    public static bool HoldMapWeapons { get; set; }

    /// <summary>
    /// Gives the Portal Gun the mode's settings choose, in the right hand.
    /// </summary>
    public static bool GiveModePortalGun(int playerId)
    {
      // The family is built before any prefab is asked for.
      PortalGunFamily.EnsureBuilt();
      switch (PortalModes.Settings.Gun)
      {
        case ModePortalGunChoice.Launcher:
          return Give(playerId, PortalGunFamily.Prefab(PortalGunKind.Launcher)) != null;
        case ModePortalGunChoice.Mine:
          return Give(playerId, PortalGunFamily.Prefab(PortalGunKind.Mine)) != null;
        // Any choice other than Launcher or Mine gets the Rail gun.
        default:
          return Give(playerId, PortalGunFamily.Prefab(PortalGunKind.Rail)) != null;
      }
    }

    /// <summary>
    /// Spawns a pickable weapon by someone as a weapon dispenser does, then tells the player
    /// to take it into the given hand.
    /// </summary>
    public static NetworkObject Give(int playerId, GameObject prefab, bool rightHand = true)
    {
      if (!ModeNet.IsServer)
      {
        return null;
      }
      if (prefab == null)
      {
        Plugin.Log.LogWarning(string.Format("Portal modes: nothing to give player {0} (the weapon prefab is missing)", playerId));
        return null;
      }
      ModePlayer player;
      if (!ModePlayers.TryGet(playerId, out player) || !player.Alive)
      {
        Plugin.Log.LogInfo(string.Format("Portal modes: player {0} has no living body to give a {1} to", playerId, prefab.name));
        return null;
      }
      try
      {
        Transform body = player.Body.transform;
        GameObject weapon = UnityEngine.Object.Instantiate(prefab, body.position + Vector3.up * 1.2f, body.rotation);
        // Spawned on the network before the drop and before the command, so the object id sent
        // below already exists for the clients.
        ModeNet.Manager().ServerManager.Spawn(weapon);
        // Dropped as a dispenser drops it, so a pick-up can find it.
        ItemBehaviour behaviour = weapon.GetComponent<ItemBehaviour>();
        if (behaviour != null)
        {
          behaviour.DispenserDrop(Vector3.zero);
        }
        NetworkObject nob = weapon.GetComponent<NetworkObject>();
        // Tracked so the weapon can be taken back when the Take ends or is reset.
        Given.Add(nob);
        Plugin.Log.LogInfo(string.Format("Portal modes: gave player {0} a {1} ({2} hand, object {3})", playerId, prefab.name, rightHand ? "right" : "left", nob.ObjectId));
        // The object's id and the hand, so the player takes it into the expected mount.
        ModeNet.SendCommand(ModeCommand.Give, playerId, new[] { nob.ObjectId, rightHand ? 1 : 0 }, null);
        return nob;
      }
      catch (System.Exception ex)
      {
        Plugin.Log.LogError(string.Format("Portal modes: could not give player {0} a {1}: ", playerId, prefab.name) + ex);
        return null;
      }
    }

    /// <summary>
    /// Takes back every weapon one player has, shrinking each away.
    /// </summary>
    public static void Take(int playerId)
    {
      ModePlayer player;
      if (!ModeNet.IsServer || !ModePlayers.TryGet(playerId, out player) || player.Body == null)
      {
        return;
      }
      // Weapons taken from one player shrink away rather than drop.
      Remove(HeldBy(player), string.Format("taken from player {0}", playerId), vanish: true);
    }

    private static List<NetworkObject> HeldBy(ModePlayer player)
    {
      List<NetworkObject> weapons = new List<NetworkObject>();
      if (player.Body == null)
      {
        return weapons;
      }
      // Inactive children are included, and each object is listed only once.
      foreach (ItemBehaviour item in player.Body.GetComponentsInChildren<ItemBehaviour>(true))
      {
        NetworkObject nob = item.GetComponent<NetworkObject>();
        if (nob != null && !weapons.Contains(nob))
        {
          weapons.Add(nob);
        }
      }
      PlayerPickup pickup = player.Body.GetComponent<PlayerPickup>();
      if (pickup != null)
      {
        // The pickup's synced records catch held objects that are not children of the body.
        AddHeld(weapons, pickup.sync___get_value_objInHand());
        AddHeld(weapons, pickup.sync___get_value_objInLeftHand());
      }
      return weapons;
    }

    /// <summary>Takes back every weapon given to start a Take with — used when the Take ends.</summary>
    public static void TakeAllGiven()
    {
      if (!ModeNet.IsServer)
      {
        return;
      }
      // A copy is passed on because Remove prunes the list it receives. Given is cleared first, so
      // nothing lingers in it.
      List<NetworkObject> doomed = new List<NetworkObject>(Given);
      Given.Clear();
      Remove(doomed, "mode weapons taken back");
    }

    /// <summary>
    /// Takes back one weapon: dropped if someone holds it, otherwise despawned at once.
    /// </summary>
    public static void TakeBack(NetworkObject nob, string why)
    {
      if (!ModeNet.IsServer || nob == null)
      {
        return;
      }
      // A held weapon is first dropped on every peer through Remove. A loose one is despawned at
      // once, without a command.
      if (HeldBySomeone(nob.gameObject))
      {
        Remove(new List<NetworkObject> { nob }, why);
        return;
      }
      Given.Remove(nob);
      // An object that is no longer spawned is simply forgotten.
      if (!nob.IsSpawned)
      {
        return;
      }
      Plugin.Log.LogInfo(string.Format("Portal modes: 1 weapon {0} (object {1})", why, nob.ObjectId));
      Despawn(nob);
    }

    /// <summary>
    /// Shrinks a weapon back to nothing and throws it away.
    /// </summary>
    public static void Vanish(NetworkObject nob, string why)
    {
      if (!ModeNet.IsServer || nob == null)
      {
        return;
      }
      Remove(new List<NetworkObject> { nob }, why, vanish: true);
    }

    /// <summary>Is this object in the player's hand?</summary>
    public static bool Holds(ModePlayer player, GameObject weapon)
    {
      // A dead player holds nothing.
      if (!player.Alive || weapon == null || player.Body == null)
      {
        return false;
      }
      // An in-world weapon is a child of its hand mount; the pickup's own record is the
      // second place a held object is remembered.
      if (weapon.transform.IsChildOf(player.Body.transform))
      {
        return true;
      }
      PlayerPickup pickup = player.Body.GetComponent<PlayerPickup>();
      return pickup != null && (pickup.sync___get_value_objInHand() == weapon || pickup.sync___get_value_objInLeftHand() == weapon);
    }

    /// <summary>
    /// What a player's hands hold: the object in the right hand and the one in the left (the
    /// same object in both when it is held with both hands).
    /// </summary>
    public static void Hands(ModePlayer player, out NetworkObject right, out NetworkObject left)
    {
      right = null;
      left = null;
      if (!player.Alive || player.Body == null)
      {
        return;
      }
      PlayerPickup pickup = player.Body.GetComponent<PlayerPickup>();
      foreach (NetworkObject nob in HeldBy(player))
      {
        Transform t = nob.transform;
        bool isLeft = pickup != null && UnderAny(t, pickup.pickupPositionLeftHand);
        bool isBoth = pickup != null && UnderAny(t, pickup.pickupPositionBothHand);
        // The object in the left-hand record counts as left even when it is not under a left
        // mount.
        if (pickup != null && nob.gameObject == pickup.sync___get_value_objInLeftHand())
        {
          isLeft = true;
        }
        // An object under a both-hands mount fills both hands. When several objects share a hand,
        // the last one found wins.
        if (isBoth)
        {
          right = nob;
          left = nob;
        }
        else if (isLeft)
        {
          left = nob;
        }
        else
        {
          right = nob;
        }
      }
    }

    private static bool UnderAny(Transform t, Transform[] mounts)
    {
      if (mounts == null)
      {
        return false;
      }
      foreach (Transform mount in mounts)
      {
        if (mount != null && t.IsChildOf(mount))
        {
          return true;
        }
      }
      return false;
    }

    private static bool HeldBySomeone(GameObject weapon)
    {
      foreach (ModePlayer player in ModePlayers.All())
      {
        if (Holds(player, weapon))
        {
          return true;
        }
      }
      return false;
    }

    private static void AddHeld(List<NetworkObject> list, GameObject held)
    {
      NetworkObject nob = held != null ? held.GetComponent<NetworkObject>() : null;
      if (nob != null && !list.Contains(nob))
      {
        list.Add(nob);
      }
    }

    /// <summary>
    /// Tells every peer to drop or shrink the weapons, then queues them to be despawned.
    /// </summary>
    private static void Remove(List<NetworkObject> doomed, string why, bool vanish = false)
    {
      // Null and already despawned objects are removed first; an empty list sends nothing.
      doomed.RemoveAll(delegate (NetworkObject nob) { return nob == null || !nob.IsSpawned; });
      if (doomed.Count == 0)
      {
        return;
      }
      // At most 255 ids go into the command, but every doomed object is still queued for despawn.
      int[] ids = new int[Mathf.Min(doomed.Count, 255)];
      for (int i = 0; i < ids.Length; i++)
      {
        ids[i] = doomed[i].ObjectId;
      }
      ModeNet.SendCommand(vanish ? ModeCommand.VanishObjects : ModeCommand.DropObjects, -1, ids, null);
      foreach (NetworkObject d in doomed)
      {
        Given.Remove(d);
        // The delay gives every peer time to drop or shrink the weapon before it is despawned.
        DespawnQueue.Add(new Doomed { At = Time.time + DespawnDelay, Object = d });
      }
      Plugin.Log.LogInfo(string.Format("Portal modes: {0} weapon(s) {1}", doomed.Count, why));
    }

    private struct Doomed
    {
      public float At;
      public NetworkObject Object;
    }

    /// <summary>
    /// Weapons handed out by Give that are still out; TakeAllGiven and ResetForNewTake take these
    /// back.
    /// </summary>
    private static readonly List<NetworkObject> Given = new List<NetworkObject>();
    private static readonly List<Doomed> DespawnQueue = new List<Doomed>();

    /// <summary>How long a dropped or shrinking weapon stays before it is despawned.</summary>
    private const float DespawnDelay = 0.35f;

    /// <summary>
    /// Despawns the queued weapons that are due.
    /// </summary>
    internal static void ServerTick()
    {
      // Walked backwards so that RemoveAt does not skip the next entry.
      for (int i = DespawnQueue.Count - 1; i >= 0; i--)
      {
        if (Time.time < DespawnQueue[i].At)
        {
          continue;
        }
        Despawn(DespawnQueue[i].Object);
        DespawnQueue.RemoveAt(i);
      }
    }

    private static void Despawn(NetworkObject nob)
    {
      // Errors are logged rather than thrown, so one failed despawn does not stop the rest of the
      // queue or the reset.
      try
      {
        NetworkManager manager = ModeNet.Manager();
        if (nob != null && nob.IsSpawned && manager != null && manager.IsServer)
        {
          manager.ServerManager.Despawn(nob);
        }
      }
      catch (System.Exception ex)
      {
        Plugin.Log.LogWarning("Portal modes: could not despawn a weapon: " + ex.Message);
      }
    }

    /// <summary>
    /// Despawns queued and given weapons at once, without waiting out their delay or telling peers
    /// to drop them first.
    /// </summary>
    internal static void ResetForNewTake()
    {
      HoldMapWeapons = false;
      foreach (Doomed doomed in DespawnQueue)
      {
        Despawn(doomed.Object);
      }
      DespawnQueue.Clear();
      foreach (NetworkObject nob in Given)
      {
        Despawn(nob);
      }
      Given.Clear();
    }
  }
}
