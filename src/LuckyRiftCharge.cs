/*
 * Declares an empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine;

namespace PortalGun
{
    internal sealed class LuckyRiftCharge : MonoBehaviour
    {
    }
}
