using FishNet.Object;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// The owner's half of a shell gun: firing launches the authoritative shell from the eye along
    /// the aim, at the configured speed and gravity, and relays it for the others to see.
    /// </summary>
    public abstract partial class PortalShellGun
    {
        /// <summary>Whether this portal's shell is still travelling: one at a time per portal.</summary>
        internal bool ShellInFlight(bool isB) => _inFlight[isB ? 1 : 0] != null;

        /// <summary>
        /// Fires a shell for Portal A or B. The shell starts at the eye and eases in from the muzzle,
        /// so it lands where the crosshair points however the gun is drawn.
        /// </summary>
        internal void FireShell(bool isB)
        {
            if (cam == null || rootObject == null || ShellInFlight(isB)) return;
            CooldownLeft = PortalShellTuning.FireInterval;

            Transform eye = cam.transform;
            Vector3 origin = eye.position;
            Vector3 velocity = eye.forward * PortalShellTuning.Speed;
            float gravity = PortalShellTuning.Gravity;
            _inFlight[isB ? 1 : 0] = PortalShell.Launch(rootObject, isB, origin, velocity, gravity, this, true, true);
            SendShell(rootObject.GetComponent<NetworkObject>(), isB, origin, velocity, gravity);
            OnShellFired(isB, true);
            Kick();
            Plugin.Log.LogInfo($"Shell fired (Portal {(isB ? "B" : "A")}) from {origin:F2} heading {eye.forward:F2} at {PortalShellTuning.Speed:F1} m/s, gravity {gravity:F1} m/s2");
        }
    }
}
