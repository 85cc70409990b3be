using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // This player's own legs, per dimension: while the local player is in
    // the Pale, the character's walk, sprint, crouch, slope and air speeds
    // are the game's own values times the dimension's speed boost; when the
    // player leaves it, the boost changes or the character changes, the
    // game's own values are put back.
    internal static class PaleSpeed
    {
        // walkSpeed sprintSpeed crouchSpeed slopeSpeed airSpeed sprintAirSpeed
        private static readonly string[] Names =
        {
            "walkSpeed", "sprintSpeed", "crouchSpeed", "slopeSpeed", "airSpeed", "sprintAirSpeed"
        };

        private static AccessTools.FieldRef<FirstPersonController, float>[] _fields;
        private static bool _failed;
        /// <summary>
        /// The boosted character's own values in Names order; only meaningful while _boosted is
        /// set.
        /// </summary>
        private static readonly float[] Own = new float[6];
        private static float _factor = 1f;
        private static FirstPersonController _boosted;

        /// <summary>
        /// 1 whenever nothing is boosted, whatever _factor held last.
        /// </summary>
        public static float Applied { get { return _boosted != null ? _factor : 1f; } }

        // Run once a frame: apply when this player's own dimension asks for
        // it, put the game's speeds back when it stops (or the character
        // changes underneath).
        public static void Tick()
        {
            if (_failed) return;
            FirstPersonController local = GameAccess.LocalPlayer();
            float factor = local != null && Dimensions.OfLocal == Dimension.Pale ? Dimensions.SpeedBoost : 1f;
            // Restoring first means Own is always read from unboosted values. Otherwise a changed
            // boost would stack: 5 m/s x1.5, then x1.5 again, gives 11.25.
            if (_boosted != null && (_boosted != local || factor != _factor)) Restore();
            // Factors up to 1.0001 count as no boost; a factor below 1 is never applied.
            if (local == null || factor <= 1.0001f || _boosted == local) return;
            if (!Bind()) return;
            for (int i = 0; i < _fields.Length; i++)
            {
                Own[i] = _fields[i](local);
                _fields[i](local) = Own[i] * factor;
            }
            _boosted = local;
            _factor = factor;
            Plugin.Log.LogInfo("Pale speed: x" + factor.ToString("F2") + " (walk "
                + Own[0].ToString("F1") + " -> " + (Own[0] * factor).ToString("F1")
                + ", sprint " + Own[1].ToString("F1") + " -> " + (Own[1] * factor).ToString("F1") + " m/s)");
        }

        // Back to the game's own speeds; also when the character that was
        // boosted is no longer the one being played.
        private static void Restore()
        {
            if (_boosted != null)
            {
                // A destroyed character compares equal to null, so it is skipped and simply
                // forgotten.
                for (int i = 0; i < _fields.Length; i++) _fields[i](_boosted) = Own[i];
                Plugin.Log.LogInfo("Pale speed: back to the game's own speeds");
            }
            _boosted = null;
            _factor = 1f;
        }

        // Binds every speed field or not at all, so a game that renames one
        // is no speed boost at all rather than a half-boosted body.
        private static bool Bind()
        {
            if (_fields != null) return true;
            try
            {
                var fields = new AccessTools.FieldRef<FirstPersonController, float>[Names.Length];
                for (int i = 0; i < Names.Length; i++)
                {
                    fields[i] = AccessTools.FieldRefAccess<FirstPersonController, float>(Names[i]);
                }
                // Assigned only once every field is bound, so a failure part way leaves _fields
                // null.
                _fields = fields;
                return true;
            }
            catch (System.Exception e)
            {
                // Permanent: Tick returns at once from now on, so no further bind is attempted.
                _failed = true;
                Plugin.Log.LogWarning("Pale speed: the game's speed values were not found, so there is no speed boost in the Pale: " + e.Message);
                return false;
            }
        }
    }
}
