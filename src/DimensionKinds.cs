namespace PortalGun
{
    /// <summary>What DimensionLook keeps a look for.</summary>
    internal enum LookKind
    {
        Body,
        Item,
        Effect,
    }

    /// <summary>How a thing shows to an eye in the other dimension.</summary>
    internal enum OtherLook
    {
        Spirit,
        Hidden,
    }

    /// <summary>How a thing was last drawn (LookRule.For); Unset, the default, until it is first applied.</summary>
    internal enum Drawn
    {
        Unset,
        Normal,
        Spirit,
        Hidden,
    }

    /// <summary>
    /// The host's verdict on one hit (DamageRule.Of). Count is a hit taken as it is, without
    /// judging.
    /// </summary>
    internal enum Verdict
    {
        Hit,
        Chip,
        Ignore,
        HitCapped,
        Count,
    }

    /// <summary>The kind of weapon a hit came from, as the damage rule tells them apart.</summary>
    internal enum WeaponKind
    {
        Normal,
        SpiritGun,
        Tear,
    }

    /// <summary>How a hit reached its victim through shared space; None for a plain hit.</summary>
    internal enum Reach
    {
        None,
        Area,
        Radial,
        Along,
    }
}
