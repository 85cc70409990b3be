// Stand-in for FishNet's NetworkTransform: its settings, held; one process has no transform to sync.
using FishNet.Object;
using UnityEngine;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        [SerializeField] private bool _clientAuthoritative = true;
        [SerializeField] private bool _enableTeleport = false;
        [SerializeField] private float _teleportThreshold = 1f;
    }
}
