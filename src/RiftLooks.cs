using System.Collections.Generic;
using UnityEngine;

namespace PortalGun;

/// <summary>
/// Dresses the Rift weapons with their own models: the copied weapon's renderers are switched off
/// and the model is put in as a child (tagged with <see cref="RiftLookTag"/>), rotated and scaled
/// to the measured bounds of the renderers it replaces. A model that is unavailable leaves the
/// violet placeholder in place instead (<see cref="RiftFamily"/>).
/// </summary>
internal static class RiftLooks
{
    /// <summary>The name of the model's child.</summary>
    internal const string ChildName = "RiftLook";

    /// <summary>How far along the blade from the grip point the handle sits.</summary>
    private const float FistAlong = 0.023f;

    /// <summary>
    /// This holds the world height of the first Lucky Rift dressed. A value of 0 means none has
    /// been dressed yet.
    /// </summary>
    private static float _heldGrenadeHeight;

    // ---------- Placement and look along the weapon's own axes ----------

    /// <summary>
    /// The handle's offset from the grip point when it cannot be measured from the base weapon's
    /// vertices.
    /// </summary>
    private static readonly Vector3 FistFromWrist = new Vector3(-0.015f, 0.023f, 0.134f);

    /// <summary>How far, in degrees, the blade is turned from its long axis toward its side axis.</summary>
    private const float BladeLean = 30f;

    /// <summary>
    /// The centre of the vertices in the quarter of <paramref name="bounds"/> at the low end along
    /// <paramref name="along"/>, in <paramref name="space"/>; false when there are none.
    /// </summary>
    private static bool HandleCentre(List<Renderer> renderers, Transform space, Vector3 along, Bounds bounds,
        out Vector3 centre, out int count)
    {
        centre = Vector3.zero;
        count = 0;
        // The cut is the low end along the axis plus a quarter of the length. The Abs keeps this
        // right when along was negated. For example, a centre of 0.5 and a size of 1 along the
        // axis give a cut at 0.25.
        float cut = Vector3.Dot(bounds.center, along) - Mathf.Abs(Vector3.Dot(bounds.extents, along))
                    + 0.25f * Mathf.Abs(Vector3.Dot(bounds.size, along));
        foreach (var r in renderers)
        {
            Mesh mesh = r is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            // The vertices of a non-readable mesh cannot be read, so such a mesh adds nothing.
            if (mesh == null || !mesh.isReadable) continue;
            var toSpace = space.worldToLocalMatrix * r.transform.localToWorldMatrix;
            foreach (Vector3 vertex in mesh.vertices)
            {
                var point = toSpace.MultiplyPoint3x4(vertex);
                if (Vector3.Dot(point, along) <= cut)
                {
                    centre += point;
                    count++;
                }
            }
        }
        // With no vertices the caller falls back to FistFromWrist.
        if (count == 0) return false;
        centre /= count;
        return true;
    }

    /// <summary>
    /// Dresses <paramref name="root"/> with the weapon's model; returns a description for the build
    /// log, or null when nothing was done (the model is unavailable, the weapon is already dressed,
    /// or there are no renderers to measure).
    /// </summary>
    internal static string Dress(GameObject root, RiftKind kind)
    {
        PortalGunModel.Spec spec = kind == RiftKind.RiftBlade ? Blade : Grenade;
        GameObject model = PortalGunModel.LoadModelPrefab(spec);
        // The Find check means a root is dressed at most once.
        if (model == null || root.transform.Find(ChildName) != null) return null;

        // The weapon's own enabled mesh renderers; the one nearest the root sets the space.
        var weaponRenderers = new List<Renderer>();
        Renderer nearestRenderer = null;
        int weaponDepth = int.MaxValue;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            if (r.transform.name == ChildName || r.GetComponentInParent<RiftLookTag>() != null) continue;
            // This uses activeSelf rather than activeInHierarchy, because the prefab sits under an
            // inactive holder where nothing is active in the hierarchy.
            if (!r.enabled || !r.gameObject.activeSelf) continue;
            weaponRenderers.Add(r);
            int depth = 0;
            // Counts the steps up to the root. On a tie, the first renderer found keeps its place.
            for (var t = r.transform; t != null && t != root.transform; t = t.parent) depth++;
            if (depth < weaponDepth) { nearestRenderer = r; weaponDepth = depth; }
        }
        if (nearestRenderer == null) return null;
        Transform space = nearestRenderer.transform != root.transform && nearestRenderer.transform.parent != null ? nearestRenderer.transform.parent : root.transform;
        // This is checked before the base renderers are switched off, so a failure leaves the
        // weapon as it was.
        if (!IrisMine.BoundsIn(space, weaponRenderers, out Bounds measured)) return null;

        foreach (var r in weaponRenderers) r.enabled = false;
        GameObject dressed = Object.Instantiate(model, space, false);
        dressed.name = ChildName;
        dressed.AddComponent<RiftLookTag>();
        dressed.transform.SetSiblingIndex(0);
        foreach (Transform t in dressed.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = nearestRenderer.gameObject.layer;
        foreach (var r in dressed.GetComponentsInChildren<Renderer>(true))
        {
            // Parts of the model that cast no shadow keep it that way, and the rest follow the
            // weapon's setting.
            if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) r.shadowCastingMode = nearestRenderer.shadowCastingMode;
        }

        Vector3 size = measured.size;
        // Picks the longest side, with ties going to x and then y. The side axis is the longer of
        // the other two. For example, a size of 0.1 × 0.9 × 0.2 gives along y and side z.
        int alongM = size.x >= size.y && size.x >= size.z ? 0 : (size.y >= size.z ? 1 : 2);
        int sideM = alongM == 0 ? (size.y >= size.z ? 1 : 2) : (alongM == 1 ? (size.x >= size.z ? 0 : 2) : (size.x >= size.y ? 0 : 1));
        Vector3 along = Axis(alongM), side = Axis(sideM);

        // The blade is placed from its grip: the item's right grip, else the first Grip under it.
        var bladeItem = root.GetComponent<ItemBehaviour>();
        Vector3 origin = measured.center;
        Transform gripSpace = bladeItem != null && bladeItem.gripRight != null ? bladeItem.gripRight : null;
        if (gripSpace == null)
        {
            var grips = root.GetComponentsInChildren<Grip>(true);
            if (grips.Length > 0) gripSpace = grips[0].transform;
        }
        bool wear = kind == RiftKind.RiftBlade && gripSpace != null;
        Vector3 gripPoint = wear ? space.InverseTransformPoint(gripSpace.position) : measured.center;
        // Makes along point from the grip toward the bounds centre, which is the blade's far end.
        if (wear && Vector3.Dot(measured.center - gripPoint, along) < 0) along = -along;

        string placement = "";
        if (wear && HandleCentre(weaponRenderers, space, along, measured, out Vector3 handleCentre, out int handleVertices))
        {
            float fist = Vector3.Dot(gripPoint, along) + FistAlong;
            // Keeps the handle centre's position across the axis and sets its position along the axis to
            // the grip plus FistAlong.
            origin = handleCentre - along * Vector3.Dot(handleCentre, along) + along * fist;
            placement = $", handle from {handleVertices} vertices";
        }
        else if (wear) { origin = gripPoint + FistFromWrist; placement = ", handle measured on the Couperet"; }
        if (wear)
        {
            // Turns the blade from its long axis toward its side axis.
            float lean = BladeLean * Mathf.Deg2Rad;
            var oldAlong = along; var s = side;
            // This is a 30° turn within the along–side plane (cos 0.866, sin 0.5), and both
            // vectors stay unit length and at right angles.
            along = (oldAlong * Mathf.Cos(lean) + s * Mathf.Sin(lean)).normalized;
            side = (s * Mathf.Cos(lean) - oldAlong * Mathf.Sin(lean)).normalized;
        }

        // The blade model runs along its z axis and the grenade model along its y axis, which
        // matches modelAlong below.
        Quaternion rotation = kind == RiftKind.RiftBlade
            ? Quaternion.LookRotation(along, side)
            : Quaternion.LookRotation(side, along);

        Bounds modelBounds = ModelBounds(dressed);
        float modelAlong = kind == RiftKind.RiftBlade ? modelBounds.size.z : modelBounds.size.y;
        // Fits the model's length to the base's long side. For example, a 0.6 long side and a 1.2
        // model give a scale of 0.5. The floor avoids dividing by zero.
        float scale = size[alongM] / Mathf.Max(modelAlong, 0.0001f);
        float weaponScale = Mathf.Max(space.lossyScale.x, 1e-6f);

        // The first Lucky Rift dressed sets the height; one dressed later without a RiftItem is
        // sized to match it.
        string sizing = "";
        if (kind == RiftKind.LuckyRift)
        {
            // World height is model length × scale × the x scale of space. A later Lucky Rift
            // without a RiftItem is scaled back to that height.
            if (_heldGrenadeHeight <= 0f) _heldGrenadeHeight = modelAlong * scale * weaponScale;
            else if (root.GetComponent<RiftItem>() == null)
            {
                scale = _heldGrenadeHeight / weaponScale / Mathf.Max(modelAlong, 0.0001f);
                sizing = $", sized as held ({_heldGrenadeHeight:F3} m)";
            }
        }

        dressed.transform.localRotation = rotation;
        dressed.transform.localScale = Vector3.one * scale;
        // Find only looks among direct children, so the grip's localPosition is in the model
        // root's own space, and it is scaled and rotated here to put the grip on origin.
        var grip = dressed.transform.Find("RightGrip");
        // With a RightGrip the model's grip goes on the handle; otherwise the model's centre goes
        // on the measured centre.
        if (wear && grip != null) dressed.transform.localPosition = origin - rotation * (grip.localPosition * scale);
        else dressed.transform.localPosition = measured.center - rotation * (modelBounds.center * scale);
        return $"{spec.Label} model under '{space.name}' on layer {nearestRenderer.gameObject.layer}, scale {scale:F3}{sizing}, " +
            $"base meshes {size.x:F3} x {size.y:F3} x {size.z:F3} (long side {"xyz"[alongM]}, then {"xyz"[sideM]})" +
            (wear ? $", grip at {origin.x:F3}, {origin.y:F3}, {origin.z:F3}{placement} (bounds centre {measured.center.x:F3}, {measured.center.y:F3}, {measured.center.z:F3})" : "");
    }

    private static Vector3 Axis(int i) => i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);

    private static Bounds ModelBounds(GameObject model)
    {
        var renderers = new List<Renderer>(model.GetComponentsInChildren<Renderer>(true));
        IrisMine.BoundsIn(model.transform, renderers, out Bounds b);
        return b;
    }

    internal static readonly PortalGunModel.Spec Blade = new PortalGunModel.Spec("Rift Blade Shard", "portalgun", "Assets/PortalGun/RiftBlade.prefab", true, 1f);
    internal static readonly PortalGunModel.Spec Grenade = new PortalGunModel.Spec("Lucky Rift Lure", "portalgun", "Assets/PortalGun/LuckyRift.prefab", true, 1f);
}

/// <summary>Marks the model the Rift weapons wear (RiftLooks).</summary>
internal sealed class RiftLookTag : MonoBehaviour { }
