using UnityEngine;

namespace PortalGun
{
    // Line rendering shared by the machine's live look and the flight trail.
    //
    // The lines use their own copy of the portal effect's line material, with a plain white
    // texture, so their colour comes from the line colours alone.

    internal static class LiveLines
    {
        private static Material _solid;
        /// <summary>
        /// Made once, on first use after the portal effect's material exists. Until then it returns
        /// null, and the next call tries again.
        /// </summary>
        public static Material Solid
        {
            get
            {
                if (_solid == null && PortalEffects.LineMaterial != null)
                {
                    _solid = new Material(PortalEffects.LineMaterial)
                    {
                        name = "PortalGun_LiveLine",
                        mainTexture = Texture2D.whiteTexture,
                    };
                }
                return _solid;
            }
        }

        /// <summary>
        /// Reports only the source material; Solid may not have been built yet.
        /// </summary>
        public static bool Available => PortalEffects.LineMaterial != null;

        // A fresh holder under the model - caller keeps a field and nulls it when Destroy leaves it dead.
        public static Transform Holder(Transform model, string name)
        {
            // The holder takes the model's layer at creation; FollowLayer keeps it in step
            // afterwards.
            var holder = new GameObject(name).transform;
            holder.SetParent(model, false);
            holder.gameObject.layer = model.gameObject.layer;
            return holder;
        }

        // A line on the shared solid material, with a constant width.
        public static LineRenderer Line(Transform holder, float width)
        {
            var l = Bolts.NewLine(holder, worldSpace: false, width: width);
            l.sharedMaterial = Solid;
            // A constant curve keeps the width the same along the whole line.
            l.widthCurve = AnimationCurve.Constant(0f, 1f, width);
            l.numCornerVertices = 1;
            return l;
        }

        // Follow the machine's layer down the holder, so a photo that hides the machine hides the energy too.
        public static void FollowLayer(Transform holder, Renderer body)
        {
            if (holder == null || body == null)
            {
                return;
            }
            int layer = body.gameObject.layer;
            // Only the holder's own layer is checked, so its children are assumed to have moved
            // with it on every earlier change.
            if (holder.gameObject.layer == layer)
            {
                return;
            }
            foreach (var t in holder.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
        }

        public static void Paint(LineRenderer l, Color c, float alpha)
        {
            c.a = alpha;
            l.startColor = c;
            l.endColor = c;
        }

        // The glow copies exactly this geometry.
        public static void Follow(LineRenderer halo, LineRenderer core)
        {
            // Copies positions only; the halo keeps its own width and colour.
            halo.positionCount = core.positionCount;
            for (int i = 0; i < core.positionCount; i++)
            {
                halo.SetPosition(i, core.GetPosition(i));
            }
        }

        // A near zero-length segment with round caps: a dot, width being diameter.
        public static void Dot(LineRenderer l, Vector3 at, Vector3 along, float width, Color c, float alpha)
        {
            l.widthCurve = AnimationCurve.Constant(0f, 1f, width);
            l.numCapVertices = 6;
            l.positionCount = 2;
            // The two points sit 0.001 * |along| apart. The round caps form the dot, so its size
            // comes from width alone while along is short.
            l.SetPosition(0, at - along * 0.0005f);
            l.SetPosition(1, at + along * 0.0005f);
            Paint(l, c, alpha);
        }

        public static void Off(LineRenderer a, LineRenderer b)
        {
            // Zero positions hide a line without destroying it; null lines are skipped.
            if (a != null) a.positionCount = 0;
            if (b != null) b.positionCount = 0;
        }

        public static void Off(LineRenderer a, LineRenderer b, LineRenderer c)
        {
            Off(a, b);
            if (c != null) c.positionCount = 0;
        }
    }
}
