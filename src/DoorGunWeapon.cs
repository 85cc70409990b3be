using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace PortalGun
{
  /// <summary>
  /// The Door Gun: one door at a time, stood up where the shot lands (the rest is in
  /// <see cref="PortalRailWeapon"/>). The secondary closes the door, and the close
  /// goes through the server to every other client.
  /// </summary>
  public sealed class DoorGunWeapon : PortalRailWeapon
  {
    /// <summary>
    /// Server and observer halves of closing need distinct ids, and they must not clash with other
    /// rpcs on this object.
    /// </summary>
    private const uint RpcCloseServer = 248u;
    private const uint RpcCloseObservers = 249u;
    /// <summary>
    /// Keeps the close rpcs from being registered twice if RegisterMoreRpcs runs again.
    /// </summary>
    private bool _closeRpcsRegistered;

    protected override bool OneRole => true;

    protected override bool MayOpen()
    {
      if (!Dimensions.LocalLocked) return true;
      // Show why nothing happened instead of failing silently.
      DimensionHud.Refuse();
      return false;
    }

    protected override bool WarpsOnHeadshot => false;

    // Pink, not the other guns' magenta: the spirit world's accent.
    protected override Color ShotColour(bool ownedByViewer, bool isB) => DimensionLook.Accent;

    internal override void PlaceLanded(GameObject ownerPlayer, bool isB, PortalPose pose, Dimension dimension)
    {
      // A door answers for both ends, so there is only ever one.
      PortalManager.PlaceDoor(ownerPlayer, pose);
    }

    internal override bool OverlapsOnLanding(GameObject ownerPlayer, bool isB, PortalPose pose) => PortalManager.OverlapsDoor(pose, ownerPlayer);

    protected override void RegisterMoreRpcs()
    {
      base.RegisterMoreRpcs();
      // The secondary closes the door, so closing is an rpc of its own.
      if (_closeRpcsRegistered) return;
      _closeRpcsRegistered = true;
      RegisterServerRpc(RpcCloseServer, OnCloseServer);
      RegisterObserversRpc(RpcCloseObservers, OnCloseObservers);
    }

    protected override bool Secondary()
    {
      var player = rootObject;
      if (player == null || PortalManager.FindDoor(player) == null) return true; // nothing of ours to close
      // Closed locally at once rather than after a round trip. Observers skip the owner for this
      // reason.
      PortalManager.CloseDoor(player, "its Owner closed it");
      SendClose(player.GetComponent<NetworkObject>());
      return true;
    }

    // Ask the server to tell everyone else the door is closed.
    private void SendClose(NetworkObject ownerPlayer)
    {
      if (ownerPlayer == null || !CanSend) return;
      var writer = WriterPool.Retrieve();
      writer.WriteNetworkObject(ownerPlayer);
      SendServerRpc(RpcCloseServer, writer, Channel.Reliable, DataOrderType.Default);
      // The writer goes back to the pool only after the send has used it.
      writer.Store();
    }

    private void OnCloseServer(PooledReader reader, Channel channel, NetworkConnection sender) // SERVER
    {
      var ownerPlayer = reader.ReadNetworkObject();
      // Relayed only when the sender owns that player, so a client cannot close someone else's
      // door.
      if (!IsServer || !PortalGunWeapon.FromOwner(ownerPlayer, sender, "Door closing")) return;

      var writer = WriterPool.Retrieve();
      writer.WriteNetworkObject(ownerPlayer);
      SendObserversRpc(RpcCloseObservers, writer, Channel.Reliable, DataOrderType.Default, false, false, false);
      writer.Store();
    }

    private void OnCloseObservers(PooledReader reader, Channel channel)
    {
      var ownerPlayer = reader.ReadNetworkObject();
      // Null when the player is not spawned here. The owner already closed it in Secondary.
      if (ownerPlayer == null || ownerPlayer.IsOwner) return;
      PortalManager.CloseDoor(ownerPlayer.gameObject, "its Owner closed it");
    }
  }
}
