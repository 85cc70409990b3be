using System.Linq;
using UnityEngine;

namespace PortalGun;

/// The game's own Taser particle effect, copied onto the Portal Gun's energy ball so it glows and
/// crackles the way the game's charging weapons do; the model's own arc bursts and sparks are removed.
internal static class PortalGameEnergy
{
    private const float SizeToBall = 0.85f;

    private static GameObject _template;
    private static float _templateSize;
    private static bool _looked;

    /// The model's energy ball, or null when the model has no arcs at all
    public static Transform FindBall(Transform modelRoot)
    {
        // Includes inactive children, so hidden arcs and balls are still found.
        Transform[] all = modelRoot.GetComponentsInChildren<Transform>(true);
        if (!all.Any(t => t.name.Contains("Arcs")))
            return null;

        // Null also when arcs exist but no child has one of these names.
        return all.FirstOrDefault(t => t.name == "EnergyBall" || t.name == "ShellCore" || t.name == "Core");
    }

    /// The ball's own size - the particles are scaled to match
    public static float Radius(Transform ball, Transform modelRoot)
    {
        MeshFilter mesh = ball.GetComponent<MeshFilter>();
        if (mesh == null || mesh.sharedMesh == null)
            return 0.08f;

        // Only the x scale is read; the ball's scale is taken relative to the model root, so the
        // radius is in the root's units.
        float scale = ball.lossyScale.x / Mathf.Max(0.0001f, modelRoot.lossyScale.x);
        return mesh.sharedMesh.bounds.extents.x * scale;
    }

    /// Puts a copy of the game's effect on the ball, sized to it and looping, and removes the
    /// model's own arc bursts and sparks
    public static bool Dress(Transform modelRoot, Transform ball, float ballRadius, int layer)
    {
        GameObject template = Template();
        if (template == null || ball == null)
            return false;

        // Parented without keeping world position, so the copy sits in the ball's space.
        GameObject fx = Object.Instantiate(template, ball, false);
        fx.name = "GameEnergy";
        fx.transform.localPosition = Vector3.zero;
        fx.transform.localRotation = Quaternion.identity;

        float size = ballRadius * 2f * SizeToBall;
        float containerScale = ball.lossyScale.x / Mathf.Max(0.0001f, modelRoot.lossyScale.x);
        // Example: radius 0.1 gives size 0.17; with a template size of 0.34 that is 0.5, and
        // halved again to 0.25 when the ball is scaled 2 relative to the root.
        fx.transform.localScale = Vector3.one * (size / Mathf.Max(0.001f, _templateSize) / Mathf.Max(0.0001f, containerScale));

        fx.SetActive(true);
        foreach (Transform t in fx.GetComponentsInChildren<Transform>(true))
        {
            // Every child takes the given layer and is switched on, since parts of the effect may
            // be inactive in the prefab.
            t.gameObject.layer = layer;
            t.gameObject.SetActive(true);
        }

        // the particles run the whole time and follow the ball's scale
        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // Hierarchy mode lets the particles scale with the ball and its parents, not only with
            // their own transforms.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            ps.Play();
        }

        // The model's own numbered arc bursts and its sparks are removed.
        foreach (Transform t in modelRoot.GetComponentsInChildren<Transform>(true))
        {
            // An object destroyed earlier in this loop compares equal to null, so children of a
            // removed burst are skipped.
            if (t == null || t.IsChildOf(fx.transform))
                continue;
            // Only numbered arcs such as "Arcs2" count; the "Arcs" check also guarantees a
            // non-empty name before its last character is read.
            bool ballBurst = t.name.Contains("Arcs")
                && char.IsDigit(t.name[t.name.Length - 1]);
            if (ballBurst || t.name == "Sparks")
                Object.DestroyImmediate(t.gameObject);
        }
        return true;
    }

    private static readonly string[] EffectNames = { "VFX_Taser_MuzzleStatics_00", "VFX_Taser_Statics_00", "VFX_TaserStatics_01" };

    private static GameObject Template()
    {
        if (_looked)
            return _template;
        // Set before searching, so the lookup and its warnings happen once even when nothing is
        // found.
        _looked = true;

        GameObject shock = Resources.Load<GameObject>("RandomWeapons/Taser")
            ?? Resources.LoadAll<GameObject>("RandomWeapons").FirstOrDefault(g => g.GetComponent<Taser>() != null);
        if (shock == null)
        {
            Plugin.Log.LogWarning("Game energy: the Taser prefab was not found; the Portal Guns keep their own lightning");
            return null;
        }

        // The first of the known effect names that has particles under it.
        Transform[] all = shock.GetComponentsInChildren<Transform>(true);
        // Earlier names are preferred.
        foreach (string name in EffectNames)
        {
            Transform found = all.FirstOrDefault(t => t.name == name);
            if (found == null || found.GetComponentInChildren<ParticleSystem>(true) == null)
                continue;

            _template = found.gameObject;
            _templateSize = MeasureSize(found);
            ParticleSystem[] systems = found.GetComponentsInChildren<ParticleSystem>(true);
            Plugin.Log.LogInfo($"Game energy: using the Taser's '{name}' ({systems.Length} particle system(s), " +
                $"size {_templateSize:F3}, active in prefab {found.gameObject.activeSelf}; " +
                "materials " + string.Join(", ", found.GetComponentsInChildren<ParticleSystemRenderer>(true)
                    .Select(r => r.sharedMaterial != null ? r.sharedMaterial.name : "-")) + ")");
            return _template;
        }

        Plugin.Log.LogWarning($"Game energy: none of {string.Join(", ", EffectNames)} found under '{shock.name}' (children: " +
            string.Join(", ", all.Select(t => t.name).Take(40)) + "); the Portal Guns keep their own lightning");
        return null;
    }

    /// How wide the effect's particles reach - the copy is scaled from this
    private static float MeasureSize(Transform effect)
    {
        float size = 0f;
        foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.ShapeModule shape = ps.shape;
            if (!shape.enabled)
                continue;
            Vector3 s = shape.scale;
            float reach = shape.shapeType == ParticleSystemShapeType.Box
                ? Mathf.Max(s.x, Mathf.Max(s.y, s.z)) * 0.5f
                : shape.radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            // The distance a particle travels at its fastest start speed over its longest life.
            float arc = ps.main.startSpeed.constantMax * ps.main.startLifetime.constantMax;
            float toEffect = ps.transform.lossyScale.x / Mathf.Max(0.0001f, effect.lossyScale.x);
            // Doubled to turn a reach into a width. Example: radius 0.05 plus 0.5 speed × 0.2 s
            // life gives 0.3.
            size = Mathf.Max(size, 2f * (reach + arc) * toEffect);
        }
        // With no enabled shapes, 0.2 is used, so Dress never divides by zero.
        return size > 0f ? size : 0.2f;
    }
}
