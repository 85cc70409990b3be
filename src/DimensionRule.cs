namespace PortalGun
{
    /// Which world a spirit ends up in after crossing doors: each door crossed moves him to
    /// the other world, so an odd number of doors puts him in the other world and an even
    /// number brings him back.
    internal static class DimensionRule
    {
        /// Only the two worlds there are. Nobody is ever put anywhere else.
        public static Dimension Other(Dimension dimension)
        {
            // Any value other than Real gives Real.
            return dimension == Dimension.Real ? Dimension.Pale : Dimension.Real;
        }

        /// Where a spirit ends up after crossing the given number of doors. No doors, and
        /// he stays where he is.
        public static Dimension After(Dimension start, int doors)
        {
            // A count of zero or less counts as no doors. Example: Real after 3 doors is Pale, and
            // after 2 doors it is Real.
            return doors > 0 && doors % 2 == 1 ? Other(start) : start;
        }

        /// <summary>The same, for one door or none.</summary>
        public static Dimension Through(Dimension current, bool isDoor)
        {
            return After(current, isDoor ? 1 : 0);
        }

        /// Somebody in the Pale, or somewhere to put him.
        public static bool CanDiffer(bool anyoneInPale, bool anyDoor)
        {
            return anyoneInPale || anyDoor;
        }

        /// Players can only be in different worlds while somebody is in the Pale.
        public static bool PlayersDiffer(bool anyoneInPale)
        {
            return anyoneInPale;
        }
    }
}
