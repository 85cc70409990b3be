using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Put on a powerup's visual, so that a powerup can be told apart from the rest of the scene and
    /// its kind read without going anywhere near the name.
    /// </summary>
    public sealed class PowerupMark : MonoBehaviour
    {
        /// <summary>
        /// Stored as an int for serialization; Kind casts it on every read.
        /// </summary>
        [SerializeField] internal int kind;
        internal PowerupKind Kind => (PowerupKind)kind;
    }
}
