namespace PortalGun
{
    /// <summary>
    /// The Portal Gun family's guns. PortalGunFamily.Members is indexed by (int)kind, so the values
    /// follow its order.
    /// </summary>
    internal enum PortalGunKind
    {
        Rail = 0,
        Launcher = 1,
        Mine = 2,
        Door = 3,
    }

    /// <summary>Which Portal Gun the map's spawners offer in normal play; a config entry and lobby data, by name.</summary>
    internal enum PortalGunSetChoice
    {
        Off,
        Launcher,
        Rail,
        Mine,
    }

    /// <summary>The Pale's powerups; indexes Powerups.Members and travels as a byte.</summary>
    internal enum PowerupKind
    {
        Anchor = 0,
        Siphon = 1,
    }

    /// <summary>The Rift weapons; indexes RiftFamily.Members.</summary>
    internal enum RiftKind
    {
        LuckyRift = 0,
        RiftBlade = 1,
    }
}
