/*
 * Maps a piece's dimension, owner and the viewed dimension to a Drawn state. Away always hides,
 * the viewed dimension draws normally, your own pieces elsewhere hide, and others show as Spirit
 * only under OtherLook.Spirit. Muted means Hidden, and the Undone checks report a renderer or
 * light that no longer matches the applied state.
 */
namespace PortalGun
{
    // How the other eye is drawn, decided in one place.
    internal static class LookRule
    {
        public static Drawn For(Dimension thing, OtherLook other, bool yours, Dimension viewed, bool away = false)
        {
            if (away)
            {
                return Drawn.Hidden;
            }
            if (thing == viewed)
            {
                return Drawn.Normal;
            }
            if (yours)
            {
                return Drawn.Hidden;
            }
            return other == OtherLook.Spirit ? Drawn.Spirit : Drawn.Hidden;
        }

        // A piece is muted whenever it is hidden.
        public static bool Muted(Dimension thing, OtherLook other, bool yours, Dimension local, bool away = false)
            => For(thing, other, yours, local, away) == Drawn.Hidden;

        public static bool RendererUndone(Drawn applied, bool forcedOff, bool hasGhost, bool showsGhost)
            => applied switch
            {
                Drawn.Hidden => !forcedOff,
                Drawn.Spirit => forcedOff || (hasGhost && !showsGhost),
                _ => false,
            };

        public static bool LightUndone(Drawn applied, bool enabled) => applied == Drawn.Hidden && enabled;
    }
}
