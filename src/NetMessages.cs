using FishNet.Broadcast;

namespace PortalGun;

// The mod's FishNet broadcasts. Each carries its own bytes; the files that send them assign the
// serializers (GenericWriter/GenericReader) before registering them.

/// <summary>Host to clients: a Portal mode state or command (ModeNet).</summary>
internal struct ModeMessage : IBroadcast
{
    public byte[] Data;
}

/// <summary>Client to host: a <see cref="ModeRequest"/> (or a pose, 32 and up) with its value.</summary>
internal struct ModeRequestMessage : IBroadcast
{
    public byte Request;
    public int Value;
}

/// <summary>Host to clients: Primed Mine news (PrimedMines).</summary>
internal struct MineMessage : IBroadcast
{
    public byte[] Data;
}

/// <summary>Client to host: a Primed Mine request (PrimedMines).</summary>
internal struct MineRequestMessage : IBroadcast
{
    public byte[] Data;
}

/// <summary>Host to clients: who is in which dimension, and what came of it (DimensionNet).</summary>
internal struct DimensionMessage : IBroadcast
{
    public byte[] Data;
}

/// <summary>Client to host: a dimension request (DimensionNet).</summary>
internal struct DimensionRequestMessage : IBroadcast
{
    public byte[] Data;
}

/// <summary>Host to clients: a Rift Cut (RiftCuts).</summary>
internal struct RiftCutMessage : IBroadcast
{
    public byte[] Data;
}

/// <summary>Client to host: a Rift Cut swung here (RiftCuts).</summary>
internal struct RiftCutRequestMessage : IBroadcast
{
    public byte[] Data;
}
