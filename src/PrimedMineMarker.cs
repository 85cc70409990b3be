using FishNet.Object;
using UnityEngine;

namespace PortalGun
{
    // Marks a primed mine, with its id.
    public sealed class PrimedMineMarker : MonoBehaviour
    {
        /// <summary>
        /// The id of this primed mine, read from the marker on its object.
        /// </summary>
        public int Id;
    }
}
