using UnityEngine;

namespace PortalGun;

/// <summary>
/// The portal mine dressed as a dome model. In the hand it replaces the held gun's meshes; on an
/// arming preview it stands in for the ghost's meshes, wearing the ghost's colour.
/// </summary>
internal static class IrisMine
{
    /// <summary>
    /// DressGhost also looks for this name to tell that a preview is already dressed.
    /// </summary>
    internal const string ChildName = "IrisMine";

    /// <summary>The model's footprint across, in metres, at scale 1.</summary>
    internal const float Diameter = 0.316f;

    /// <summary>Times the mine's footprint the dome is drawn at.</summary>
    internal const float Scale = 1.5f;

    /// <summary>Names of the model's core and emitter parts; they cast no shadow and glow.</summary>
    internal const string CoreName = "MineCore";
    private const string EmitterName = "Emitter";

    internal static readonly PortalGunModel.Spec Spec = new PortalGunModel.Spec(
        "Iris Dome",
        "portalgun",
        "Assets/PortalGun/PortalMine.prefab",
        true,
        1f);

    /// <summary>The dome, instantiated under <paramref name="parent"/> on <paramref
    /// name="layer"/>, its core and emitter glowing and its arc targets wired into the
    /// lightning. Null when the model is not available.</summary>
    internal static IrisMineFx Attach(Transform parent, int layer, UnityEngine.Rendering.ShadowCastingMode shadows)
    {
        var prefab = PortalGunModel.LoadModelPrefab(Spec);
        if (prefab == null)
            return null;
        var dome = Object.Instantiate(prefab, parent, false);
        dome.name = ChildName;

        // The whole dome takes the layer it is given, so any camera that drew the replaced meshes
        // draws it too.
        foreach (var t in dome.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = layer;
        foreach (var r in dome.GetComponentsInChildren<Renderer>(true))
        {
            // Matched by the renderer's object name, exactly.
            bool part = r.name == CoreName || r.name == EmitterName;
            r.shadowCastingMode = part ? UnityEngine.Rendering.ShadowCastingMode.Off : shadows;
            if (part)
                r.gameObject.AddComponent<PortalGlowPart>();
        }

        /* The four ArcTarget markers move under their petals, so they turn with them. */
        var nodes = new System.Collections.Generic.List<Transform>();
        // If an ArcTarget or Petal with the same index is missing, that pair is skipped and the
        // lightning gets fewer targets.
        for (int i = 0; i < 4; i++)
        {
            var node = dome.transform.Find("ArcTarget" + i);
            var petal = dome.transform.Find("Petal" + i);
            if (node == null || petal == null)
                continue;
            // worldPositionStays is true, so the node keeps its place when it is reparented.
            node.SetParent(petal, true);  /* world preserved: the node already holds the model's position */
            nodes.Add(node);
        }

        // DressHeld overwrites this scale with one fitted to the gun.
        dome.transform.localScale = Vector3.one * Scale;

        var core = dome.transform.Find(CoreName);
        if (core != null)
        {
            PortalLightning.Add(dome, core,
                                PortalGameEnergy.Radius(core, dome.transform),
                                nodes.ToArray(), 3, 3);
        }

        return dome.AddComponent<IrisMineFx>();
    }

    /// <summary>
    /// In the hand, the dome replaces the held gun model: the gun's meshes are switched off
    /// and the dome is fitted to their bounds.
    /// </summary>
    internal static bool DressHeld(GameObject gun)
    {
        var prefab = PortalGunModel.LoadModelPrefab(Spec);
        if (prefab == null)
            return false;
        /* Only mesh renderers outside any preview count; the shallowest one decides where
         * the dome goes. */
        var renderers = new System.Collections.Generic.List<Renderer>();
        Renderer shallowest = null;
        int depth = int.MaxValue;
        foreach (var r in gun.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh and skinned mesh renderers are measured and hidden. Particles, lines and
            // other renderers stay on.
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
                continue;
            if (IsPreview(gun.transform, r.transform))
                continue;
            renderers.Add(r);
            // The shallowest renderer wins. On a tie, the first one found is kept.
            int d = Depth(r.transform, gun.transform);
            if (d < depth)
            {
                shallowest = r;
                depth = d;
            }
        }

        if (shallowest == null)
            return false;
        // The dome becomes a sibling of that renderer, or a child of the gun when the renderer has
        // no parent.
        var placement = shallowest.transform.parent != null ? shallowest.transform.parent : gun.transform;

        /* The dome is placed in the parent's space, fitted to the gun's meshes measured there. */
        Bounds bounds;
        // Returns before any renderer is disabled, so a failed fit leaves the gun as it was.
        if (!BoundsIn(placement, renderers, out bounds))
            return false;
        foreach (var r in renderers)
            r.enabled = false;

        var dome = Attach(placement, shallowest.gameObject.layer, shallowest.shadowCastingMode);
        if (dome == null)
            return false;
        var domeT = dome.transform;
        domeT.SetSiblingIndex(0);
        domeT.localRotation = Quaternion.identity;
        // Example: meshes 0.2 × 0.1 × 0.25 give 1.5 × 0.25 / 0.316 ≈ 1.19. That makes the
        // footprint 0.375 m, which is 1.5 times the widest side.
        domeT.localScale = Vector3.one * (Scale * Mathf.Max(bounds.size.x, bounds.size.z) / Diameter);
        // Centred across the meshes, with the dome's base on their lowest point.
        domeT.localPosition = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        Plugin.Log.LogInfo($"Portal Mine: {Spec.Label} model under '{placement.name}' on layer {shallowest.gameObject.layer}, " +
                           $"scale {domeT.localScale.x:F2} (the AP mine's meshes were {bounds.size.x:F3} x {bounds.size.y:F3} x {bounds.size.z:F3})");
        return true;
    }

    /// <summary>
    /// On an arming preview the ghost's meshes are dropped and the dome stands in, every
    /// material slot in the ghost's first material.
    /// </summary>
    internal static bool DressGhost(Transform preview)
    {
        var prefab = PortalGunModel.LoadModelPrefab(Spec);
        // A preview that already holds the dome is not dressed a second time.
        if (prefab == null || preview.Find(ChildName) != null)
            return false;

        Material ghostMaterial = null;
        foreach (var r in preview.GetComponentsInChildren<Renderer>(true))
        {
            // Taken from the first renderer, including inactive ones.
            if (ghostMaterial == null)
                ghostMaterial = r.sharedMaterial;
            /* The ghost's own meshes go. */
            if (r is SkinnedMeshRenderer skinned)
                skinned.sharedMesh = null;
            else if (r.TryGetComponent(out MeshFilter filter))
                filter.sharedMesh = null;
            r.enabled = false;
        }

        if (ghostMaterial == null)
            return false;
        var dome = Object.Instantiate(prefab, preview, false);
        dome.name = ChildName;
        // Divides by the preview's world scale so the dome ends up at Scale in world terms. A
        // preview at 0.5 gets a local scale of 3. The floor guards against dividing by zero.
        float scale = Mathf.Max(preview.lossyScale.x, 0.0001f);
        dome.transform.localScale = Vector3.one * (Scale / scale);
        foreach (var r in dome.GetComponentsInChildren<Renderer>(true))
        {
            // The slot count is kept, and every slot gets the ghost's material.
            var slots = new Material[r.sharedMaterials.Length];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = ghostMaterial;
            r.sharedMaterials = slots;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        return true;
    }

    /// <summary>True when <paramref name="t"/> sits under a preview object (by name) below
    /// <paramref name="root"/>.</summary>
    private static bool IsPreview(Transform root, Transform t)
    {
        // A case-insensitive substring match. The walk stops at root, so names above the gun do
        // not count.
        for (var c = t; c != null && c != root; c = c.parent)
            if (c.name.IndexOf("preview", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    private static int Depth(Transform t, Transform root)
    {
        int d = 0;
        // The root itself counts as 0. A transform outside root counts every step up to the scene
        // root.
        while (t != null && t != root)
        {
            d++;
            t = t.parent;
        }
        return d;
    }

    /// <summary>Bounds of every renderer, measured in <paramref name="space"/> from
    /// its mesh's own bounds. False when no renderer has a mesh.</summary>
    internal static bool BoundsIn(Transform space, System.Collections.Generic.List<Renderer> renderers, out Bounds bounds)
    {
        bounds = default;
        bool any = false;
        foreach (var r in renderers)
        {
            Mesh mesh = r is SkinnedMeshRenderer skinned
                        ? skinned.sharedMesh
                        : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null)
                continue;
            var mb = mesh.bounds;
            // Maps mesh-local points into space.
            var m = space.worldToLocalMatrix * r.transform.localToWorldMatrix;
            // Bits 0, 1 and 2 of c pick min or max for x, y and z, covering all 8 corners. The
            // result encloses the rotated box, so it can be looser than the mesh itself.
            for (int c = 0; c < 8; c++)
            {
                var corner = new Vector3((c & 1) == 0 ? mb.min.x : mb.max.x,
                                         (c & 2) == 0 ? mb.min.y : mb.max.y,
                                         (c & 4) == 0 ? mb.min.z : mb.max.z);
                var p = m.MultiplyPoint3x4(corner);
                if (!any)
                {
                    // The first corner seeds the bounds, so the default box at the origin is never
                    // included.
                    bounds = new Bounds(p, Vector3.zero);
                    any = true;
                }
                else
                    bounds.Encapsulate(p);
            }
        }

        return any;
    }
}
