namespace PortalGun;

/// <summary>
/// The Portal mode a Take is played in. Sent as one byte and cast from the settings dropdown's
/// index, so the order is the dropdown's; Off (0) is the default, normal play.
/// </summary>
internal enum PortalModeKind : byte
{
    Off,
    Arena,
    HideAndSeek,
    Territory,
    TrickShots,
    PocketPortals,
    Dimension,
}

/// <summary>
/// What a player asks of the host (ModeNet.SendRequest). Every value stays below 32: the bytes
/// from 32 up are Hide and Seek poses.
/// </summary>
internal enum ModeRequest : byte
{
    PocketKey,
    DoorStash,
    DoorKeyDown,
    DoorKeyUp,
    PortalHit,
    PortalKill,
    GroundEnemy,
    GroundNoMansLand,
}

/// <summary>What the host tells the clients to do (ModeNet.SendCommand, run by ModeClient.Run).</summary>
internal enum ModeCommand : byte
{
    SendToSpawn,
    Give,
    DropObjects,
    VanishObjects,
    ClearPair,
    ClearAllPortals,
    Kill,
    Summary,
    ForcedTaunt,
    MoveSpawn,
}

/// <summary>The Portal Gun every Portal mode hands out; stored and sent by name.</summary>
internal enum ModePortalGunChoice
{
    Launcher,
    Rail,
    Mine,
}

/// <summary>Hide and Seek: what becomes of a Hider's Portals when the Hide time ends (dropdown index).</summary>
internal enum HidersPortalsChoice
{
    Stay,
    Clear,
}

/// <summary>The mode times the Portal Settings window shows and changes.</summary>
internal enum PortalModeTime
{
    Setup,
    Hide,
    Seek,
    Territory,
    Closing,
    TrickShotsSetup,
    TrickShotsFight,
    TauntInterval,
}

/// <summary>One timed phase of a mode, run by <see cref="PhaseClock"/>; the seconds may be infinite.</summary>
internal readonly struct Phase
{
    public readonly string Name;
    public readonly float Seconds;

    public Phase(string name, float seconds)
    {
        Name = name;
        Seconds = seconds;
    }
}

/// <summary>A connected player as a mode sees it (ModePlayers.Describe fills it in).</summary>
internal struct ModePlayer
{
    public int Id;
    public int Team;
    public FirstPersonController Body;
    public PlayerHealth Health;
    /// <summary>Has a live, active body with health left.</summary>
    public bool Alive;
}
