/*
 * Exposes two dimension rules, fed by whether anyone is in the Pale and whether any door exists.
 */
namespace PortalGun
{
    internal static class DimensionOf
    {
        public static bool CanDiffer
        {
            get { return DimensionRule.CanDiffer(Dimensions.InPale.Count > 0, PortalManager.AnyDoor); }
        }

        public static bool PlayersDiffer
        {
            get { return DimensionRule.PlayersDiffer(Dimensions.InPale.Count > 0); }
        }
    }
}
