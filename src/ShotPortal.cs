using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// <summary>An opening a shot can enter and leave from somewhere else (PortalPhysics).</summary>
    internal interface IShotPortal
    {
        /// <summary>Whether a ray from origin along direction enters it, and how far along.</summary>
        bool TryEnter(Vector3 origin, Vector3 direction, float margin, out float distance);

        /// <summary>Whether a point lies in its opening, or behind it.</summary>
        bool Swallows(Vector3 point, float margin);

        /// <summary>Carries a point and a heading through to the far side.</summary>
        void Carry(ref Vector3 point, ref Vector3 direction);

        /// <summary>A far-side point brought back to this side.</summary>
        Vector3 CarryBack(Vector3 point);
    }

    /// <summary>Hands the shot solver the openings it has right now.</summary>
    internal interface IShotPortalSource
    {
        void Collect(List<IShotPortal> into);
    }

    /// <summary>How a Portal Gun shot ended.</summary>
    internal enum ShotResult
    {
        Miss,
        Fizzle,
        Placed,
    }
}
