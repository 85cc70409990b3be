/*
 * Text commands for the debug console that inspect and change the dimension framework, each
 * answering with a reply string that starts with ok or error. Arguments arrive as one string and
 * are split on spaces; Floats parses numbers with the invariant culture. Dimension with no
 * argument reports each player's dimension, health, lockout and Drain, then the Pale speed, the
 * looks and the Portals. The other commands ask the host to move a player, place a test Door, or
 * retune the Drain, the Pale look and the Spirit look; the two look commands call ValuesChanged
 * after storing new values.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PortalGun
{
    // The debug console's dimension commands. The host moves either player; a client can only move itself (and asks).
    internal static class DimensionDebug
    {
        /// <summary>
        /// Used with RemoveEmptyEntries, this separator lets repeated spaces between words pass.
        /// </summary>
        static readonly char[] Space = new[] { ' ' };

        public static string Dimension(string arg)
        {
            // A null argument becomes empty, so "dimension" alone falls through to the State
            // readout.
            var parts = (arg ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return State();

            if (parts[0] == "unlock")
            {
                if (!ModeNet.IsServer) return "error: only the host can lift a lockout";
                DimensionNet.Reset("debug unlock");
                DimensionHost.Reset();
                return "ok everyone is in Real and nobody is locked out (this peer; other peers follow at the next Take)";
            }
            if (parts[0] == "trace")
            {
                // Any second word other than "on", or none at all, turns tracing off, so "trace"
                // alone switches it off.
                DimensionDamage.Trace = parts.Length > 1 && parts[1] == "on";
                return "ok trace " + (DimensionDamage.Trace ? "on: the local player's hitscan casts are logged step by step (Dimension trace lines)" : "off");
            }
            // The type is qualified because this method is itself named Dimension.
            PortalGun.Dimension to;
            if (parts[0] == "real") to = PortalGun.Dimension.Real;
            else if (parts[0] == "pale") to = PortalGun.Dimension.Pale;
            else return "error: dimension [real|pale] [player id]";

            var local = ModePlayers.LocalId();
            // The player defaults to the local id. A second word overwrites it through TryParse,
            // and a failed parse returns the error.
            var player = local;
            if (parts.Length > 1 && !int.TryParse(parts[1], out player)) return "error: the player id is a number (see 'dimension')";
            // A negative id is refused here, whether it came from the local lookup or was typed
            // in.
            if (player < 0) return "error: no local player yet";
            if (player != local && !ModeNet.IsServer) return "error: only the host may move another player";

            // Every peer, the host included, goes through DimensionNet.Request, and the reply only
            // reports the request.
            DimensionNet.Request(player, to);
            return string.Format("ok asked the host to put player {0} in {1}", player, Dimensions.Name(to));
        }

        // A temporary Door where Portal A would be placed, so the framework can be tested on its own
        public static string Door()
        {
            var player = GameAccess.LocalPlayer();
            var camera = player != null ? player.playerCamera : null;
            if (player == null || camera == null) return "error: no local player or camera";
            PortalPose pose;
            string reason;
            Vector3 point, normal;
            PortalGun.Dimension surface;
            // Resolve is asked as for a real shot. Any result other than Placed is reported with
            // its reason, and no Door is made.
            var result = PortalPlacement.Resolve(camera.transform, player.gameObject, null, out pose, out point, out normal, out reason, out surface, null);
            if (result != ShotResult.Placed) return "error: " + result + " (" + reason + ")";
            if (PortalManager.OverlapsDoor(pose, player.gameObject)) return "error: it would overlap a Portal or another Door";
            PortalManager.PlaceDoor(player.gameObject, pose);
            return string.Format("ok Door at {0:F2} normal {1:F2}", pose.Position, pose.Normal);
        }

        static string Health(int playerId)
        {
            // Takes the first PlayerHealth in the scene whose player id matches; if none matches,
            // the result is ", no body".
            foreach (var health in UnityEngine.Object.FindObjectsOfType<PlayerHealth>())
            {
                if (ModePlayers.IdOf(health.gameObject) == playerId)
                {
                    // The stored health is multiplied by 25 for display, so a stored 2 reads as ",
                    // 50 HP".
                    return ", " + (health.sync___get_value_health() * 25f).ToString("0.#", CultureInfo.InvariantCulture) + " HP";
                }
            }
            return ", no body";
        }

        static string Rules(int playerId)
        {
            var locked = Dimensions.IsLocked(playerId) ? ", locked out" : "";
            // The Drain rate appears only on the host and only for a player in the Pale. Otherwise
            // only the lockout note is shown.
            var pale = ModeNet.IsServer && Dimensions.Of(playerId) == PortalGun.Dimension.Pale;
            return locked + (pale
                ? ", Drain " + DimensionHost.RateOf(playerId).ToString("0.##", CultureInfo.InvariantCulture)
                    + " HP every " + DimensionHost.TickSeconds.ToString("0.##", CultureInfo.InvariantCulture) + " s"
                : "");
        }

        // drain <HP per tick>|settings: the host only
        public static string Drain(string arg)
        {
            if (!ModeNet.IsServer) return "error: only the host runs the Drain";
            if (arg == "settings")
            {
                // A rate of -1 hands the Drain back to the settings. The numeric form below
                // refuses negatives, so only "settings" reaches this call.
                DimensionHost.DebugRate(-1f);
                return "ok the Drain follows the settings again";
            }
            float[] values;
            // Exactly one non-negative number is accepted, e.g. "drain 0.5". Two numbers, a
            // negative value or a bad parse each give the usage line.
            if (!Floats(arg, out values) || values.Length != 1 || values[0] < 0f) return "error: drain <HP per tick>|settings";
            DimensionHost.DebugRate(values[0]);
            return "ok the Drain is " + F(values[0]) + " HP per tick (" + F(DimensionHost.TickSeconds) + " s) for everyone in the Pale";
        }

        static string State()
        {
            var sb = new StringBuilder("ok");
            var local = ModePlayers.LocalId();
            // Entries with a null value are skipped. Each remaining key serves as the player id
            // for the dimension, health and rules lookups.
            foreach (var entry in ClientInstance.playerInstances)
            {
                if (entry.Value == null) continue;
                sb.Append(string.Format(" player {0}{1}: {2}{3}{4};", entry.Key, entry.Key == local ? " (this peer)" : "", Dimensions.Name(Dimensions.Of(entry.Key)), Health(entry.Key), Rules(entry.Key)));
            }
            sb.Append(" speed x" + F(PaleSpeed.Applied) + ";");
            sb.Append(" Pale look " + (PaleLook.Graded ? "on" : "off") + "; " + DimensionLook.SpiritRenderers(LookKind.Body) + " body renderer(s) drawn as a Spirit; " + DimensionLook.ThingsReadout() + ";");
            foreach (var portal in PortalManager.All)
            {
                if (portal.IsDoor) continue;
                sb.Append(" Portal " + portal.RoleName + " of " + (portal.OwnerPlayer != null ? portal.OwnerPlayer.name : "?")
                    + " in " + Dimensions.Name(portal.Dimension) + (portal.Ghosted ? " (a ghost here)" : "") + ";");
            }
            return sb.ToString();
        }

        // pale-set <saturation 0..1> <fog density> [tint r g b [fog r g b]]
        public static string PaleSet(string arg)
        {
            float[] values;
            // Only 2, 5 or 8 numbers are accepted. Any other count prints the usage along with the
            // current values.
            if (!Floats(arg, out values) || (values.Length != 2 && values.Length != 5 && values.Length != 8))
                return "error: pale-set <saturation 0..1> <fog density> [tint r g b [fog r g b]]; now "
                    + F(PaleLook.Saturation) + " " + F(PaleLook.FogDensity) + " " + Rgb(PaleLook.Tint) + " " + Rgb(PaleLook.FogColour);
            // Saturation is clamped to 0..1 and fog density to at least 0, but the colours are
            // taken as given. For example, "0.3 0.05" changes only those two values, and five
            // numbers also set the tint.
            PaleLook.Saturation = Mathf.Clamp01(values[0]);
            PaleLook.FogDensity = Mathf.Max(0f, values[1]);
            if (values.Length >= 5) PaleLook.Tint = new Color(values[2], values[3], values[4], 1f);
            if (values.Length == 8) PaleLook.FogColour = new Color(values[5], values[6], values[7], 1f);
            PaleLook.ValuesChanged();
            return "ok Pale look: saturation " + F(PaleLook.Saturation) + ", fog density " + F(PaleLook.FogDensity)
                + ", tint " + Rgb(PaleLook.Tint) + ", fog " + Rgb(PaleLook.FogColour);
        }

        // spirit-set <r g b> [fill 0..1] [rim 0.5..8] [glow r g b]: how a player in the Pale is drawn. glow
        // defaults to the colour; fill and rim keep their values when left out
        public static string SpiritSet(string arg)
        {
            float[] values;
            // Accepted counts are 3, 4, 5 or 8, because 6 or 7 would give only part of a glow
            // colour.
            if (!Floats(arg, out values) || values.Length < 3 || values.Length > 8 || values.Length == 6 || values.Length == 7)
                return "error: spirit-set <r g b> [fill 0..1] [rim 0.5..8] [glow r g b]; now " + Rgb(DimensionLook.SpiritColour) + " "
                    + F(DimensionLook.SpiritFill) + " " + F(DimensionLook.SpiritRim) + " " + Rgb(DimensionLook.SpiritGlow);
            DimensionLook.SpiritColour = new Color(values[0], values[1], values[2], 1f);
            // Glow resets to the new colour on every call unless all eight numbers are given. Fill
            // and rim keep their old values when left out.
            DimensionLook.SpiritGlow = values.Length == 8 ? new Color(values[5], values[6], values[7], 1f) : DimensionLook.SpiritColour;
            if (values.Length > 3) DimensionLook.SpiritFill = Mathf.Clamp01(values[3]);
            // Rim is clamped to 0.5..8, so 10 becomes 8 and 0.1 becomes 0.5.
            if (values.Length > 4) DimensionLook.SpiritRim = Mathf.Clamp(values[4], 0.5f, 8f);
            DimensionLook.ValuesChanged();
            return "ok Spirit: colour " + Rgb(DimensionLook.SpiritColour) + ", fill " + F(DimensionLook.SpiritFill)
                + ", rim " + F(DimensionLook.SpiritRim) + ", glow " + Rgb(DimensionLook.SpiritGlow);
        }

        static bool Floats(string arg, out float[] values)
        {
            var parts = (arg ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            values = new float[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                // With the invariant culture the decimal mark is '.', so "0.5" parses and "0,5"
                // fails; the first failure returns false.
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            }
            // An empty or all-space argument yields no values and returns false, so each caller
            // prints its usage.
            return parts.Length > 0;
        }

        /// <summary>
        /// Prints at most three decimals and no trailing zeros, so 0.12345 gives "0.123" and 2
        /// gives "2".
        /// </summary>
        static string F(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        static string Rgb(Color c) { return F(c.r) + " " + F(c.g) + " " + F(c.b); }
    }
}
