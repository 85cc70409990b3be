using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Steamworks;
using HarmonyLib;
using FishNet;
using FishNet.CodeGenerating;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalGun
{
    /// <summary>
    /// Dresses the held gun with a rigged model from an asset-bundle file shipped next to the plugin.
    /// The base prefab's markers stay authoritative: ShootPoint/MuzzleFlashPoint are moved onto the
    /// model's Muzzle empty, and the grips (ItemBehaviour's gripRight/gripLeft or the Grip markers)
    /// onto the model's grip empties.
    /// </summary>
    internal static class PortalGunModel
    {
        /// <summary>
        /// A shipped model, described as data: the bundle it lives in, the prefab path inside it,
        /// whether a missing bundle is worth a warning, and the scale applied on the attached copy.
        /// </summary>
        internal sealed class Spec
        {
            public readonly string Label;
            public readonly string Bundle;
            public readonly string PrefabPath;
            public readonly bool Shipped;
            public readonly float Scale;
            public Spec(string label, string bundle, string prefabPath, bool shipped, float scale = 1f)
            {
                Label = label;
                Bundle = bundle;
                PrefabPath = prefabPath;
                Shipped = shipped;
                Scale = scale;
            }
        }
        public const string ChildName = "PortalGunModel";

        public static readonly Spec OrbitCore = new("Orbit Core", "portalgun", "Assets/PortalGun/PortalGun.prefab", true);
        public static readonly Spec ReactorLauncher = new("Reactor Launcher", "portalgun", "Assets/PortalGun/PortalLauncher.prefab", true);
        public static readonly Spec RailModel = new("Portal Rail", "portalgun", "Assets/PortalGun/PortalRail.prefab", true);
        public static readonly Spec StormRail = new("Storm Rail", "portalgun", "Assets/PortalGun/PortalRailStorm.prefab", true);
        public static readonly Spec LaserRail = new("Laser Rail", "portalgun", "Assets/PortalGun/PortalRailLaser.prefab", true, 1.2f);
        public static readonly Spec DoorGunModel = new("Door Gun", "portalgun", "Assets/PortalGun/DoorGun.prefab", true);
        public static readonly Spec PistolModel = new("Portal Pistol", "portalgun", "Assets/PortalGun/PortalPistol.prefab", true);
        public static readonly Spec ShellModel = new("Portal Shell", "portalgun", "Assets/PortalGun/PortalShell.prefab", true);

        /// <summary>
        /// Holds one entry per spec once it has been tried, null included, so a missing bundle or
        /// prefab is reported once and never looked up again this session.
        /// </summary>
        private static readonly Dictionary<Spec, GameObject> Loaded = new();
        /// <summary>
        /// Keyed by file path and shared with BundleOf, so each bundle file is opened at most once.
        /// A null result is stored too and is not retried.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Bundles = new();
        private const string GlowMaterialMark = "_Glow";
        private const float WeaponRootScale = 2f;
        private const float GlowStrength = 1f;

        public static bool TryAttach(GameObject gun, Weapon weapon, ItemBehaviour item, Spec spec)
        {
            var prefab = LoadModelPrefab(spec);
            if (prefab == null) return false;

            var root = gun.transform;
            var gripR = GripTransform(gun, item, 0);
            var gripL = GripTransform(gun, item, 1);
            // Marker returns a plain null when the gun carries no such component, so the weapon's
            // own field is the fallback.
            var shoot = Marker<ShootPointObject>(gun) ?? weapon.shootPoint;
            var flash = Marker<FlashPointObject>(gun) ?? weapon.muzzleFlashPoint;
            // A model without its LeftGrip rests on the right grip alone.
            bool twoHanded = prefab.transform.Find("LeftGrip") != null;
            // Every check that can refuse runs before any placeholder mesh is hidden, so a false
            // return leaves the gun as it was. A missing flash point is allowed, since MoveTo
            // skips it.
            if (gripR == null || (twoHanded && gripL == null) || shoot == null)
            {
                Plugin.Log.LogWarning($"{spec.Label} model: the base gun is missing anchors " +
                    $"(right grip {gripR != null}, left grip {gripL != null}, shoot point {shoot != null}); " +
                    $"keeping the placeholder look");
                return false;
            }

            // Hide every placeholder mesh under the gun. Keep the shallowest one around to
            // borrow its layer and shadow setting from, and its parent to hang the model off.
            Renderer template = null;
            var meshDepth = int.MaxValue;
            // Runs before the model is instantiated, so the new model's renderers are not disabled
            // along with the placeholder's. Inactive children are included.
            foreach (var renderer in gun.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, line and other renderers stay visible.
                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                var depth = Depth(renderer.transform, gun.transform);
                // Strict less-than keeps the first renderer found at the shallowest depth.
                if (depth < meshDepth) { template = renderer; meshDepth = depth; }
                renderer.enabled = false;
            }
            // With no mesh under the gun, the model hangs off the gun root itself.
            var modelParent = template != null && template.transform.parent != null
                ? template.transform.parent
                : root;

            // Instantiated in local space, so the prefab's own local transform is read against the
            // modelParent.
            var model = UnityEngine.Object.Instantiate(prefab, modelParent, false);
            model.name = ChildName;
            // First sibling. TryAttachAlternate puts the alternative at index 1, right after it.
            model.transform.SetSiblingIndex(0);

            // Scale the model against the parent chain, then put its Muzzle empty on the line from
            // the right grip towards the shoot point, the model facing the gun's forward with the
            // gun's up.
            var localGripR = modelParent.InverseTransformPoint(gripR.position);
            var forward = modelParent.InverseTransformPoint(shoot.position) - localGripR;
            var up = modelParent.InverseTransformDirection(root.up);
            // Only x is read, so the chain is taken as uniformly scaled.
            var parentScale = modelParent.lossyScale.x / root.lossyScale.x;
            // A modelParent at 0.5 of the root's scale gives parentScale 0.5, so a Scale 1 model
            // gets local scale 1 and the Laser Rail (1.2) gets 1.2. With no extra scale between
            // them, a Scale 1 model gets 0.5.
            var scale = spec.Scale / (2f * parentScale);
            model.transform.localScale = Vector3.one * scale;
            // Transform.Find with a plain name looks only at direct children, so Muzzle, LeftGrip,
            // RightGrip and the rig parts DressModel checks must sit right under the model root.
            var muzzle = model.transform.Find("Muzzle");
            // The Muzzle offset in modelParent units at half the model scale: a Muzzle at (0, 0,
            // 2) with scale 0.5 gives a muzzleOffset of (0, 0, 0.5). Without a Muzzle empty the muzzleOffset is
            // zero and the model origin goes on the right grip.
            var muzzleOffset = (muzzle != null ? muzzle.localPosition : Vector3.zero) * (0.5f * scale);
            var alongShot = Quaternion.LookRotation(forward.normalized, up);
            var facing = Quaternion.LookRotation(modelParent.InverseTransformDirection(root.forward).normalized, up);
            // alongShot turns the muzzleOffset along the grip-to-shoot line, so muzzleAt lies on that line.
            // facing follows the gun's forward, which can point elsewhere.
            var muzzleAt = localGripR + alongShot * muzzleOffset;
            model.transform.localRotation = facing;
            // The origin is set back from muzzleAt by the muzzleOffset turned with the model's own facing.
            model.transform.localPosition = muzzleAt - facing * muzzleOffset;

            // Same layer and shadow setting as the gun it replaces, children too.
            int layer = template != null ? template.gameObject.layer : 0;
            // With no placeholder mesh, the layer defaults to 0 and shadows to on.
            var shadows = template != null ? template.shadowCastingMode : UnityEngine.Rendering.ShadowCastingMode.On;
            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = layer;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                renderer.shadowCastingMode = shadows;

            // Weld the hands and the muzzle markers to the model's empties.
            if (twoHanded) MoveTo(gripL, model.transform.Find("LeftGrip"));
            MoveTo(gripR, model.transform.Find("RightGrip") ?? model.transform);
            // With no Muzzle empty, both markers stay where they were.
            MoveTo(shoot, muzzle);
            MoveTo(flash, muzzle);

            var energyNote = DressModel(model, layer, out var glowParts);
            Plugin.Log.LogInfo($"{spec.Label} model attached to {gun.name} under '{modelParent.name}' on layer {layer} " +
                $"({LayerMask.LayerToName(layer)}), {glowParts} glow part(s){energyNote}");
            return true;
        }

        /// <summary>
        /// Marks the model's glow parts, dresses its energy ball and adds the effect behaviours
        /// for whichever rig parts the model carries. Returns a note for the log.
        /// </summary>
        private static string DressModel(GameObject model, int layer, out int glowParts)
        {
            glowParts = 0;
            // Renderers on a glow material get tinted with the player's colour.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterial;
                // Only the first shared material is checked, and its name must contain "_Glow".
                if (shared == null || !shared.name.Contains(GlowMaterialMark)) continue;
                renderer.gameObject.AddComponent<PortalGlowPart>();
                glowParts++;
            }

            string note = "";
            // A model with an energy ball gets its electrode dressed on it.
            var ball = PortalGameEnergy.FindBall(model.transform);
            // DressBall runs before PortalGunModelFx is added, so the fx never collects the baked
            // Arcs copies that the live lightning destroys.
            if (ball != null) note = DressBall(model, ball, layer, bolts: 4, crawls: 3);
            model.AddComponent<PortalGunModelFx>();
            if (model.transform.Find("ArcA0") != null)
            {
                model.AddComponent<RailStormFx>();
                note += ", storm readout (live arcs per charge cell)";
            }
            if (model.transform.Find("BeamA0") != null)
            {
                model.AddComponent<LaserRailFx>();
                note += ", laser readout (live beams per Portal, chamber lights)";
            }
            if (model.transform.Find("Lid") != null)
            {
                model.AddComponent<DoorGunFx>();
                note += ", hatch lid (open while ready)";
            }
            if (model.transform.Find("Rotor") != null)
            {
                model.AddComponent<LauncherReactorFx>();
                note += ", reactor readout, rotor and recoil";
            }
            return note;
        }

        /// <summary>
        /// Attach an alternative gun body as a sibling of the current model, with the same placement,
        /// layer and shadow setting and its own effects. It starts hidden; <see cref="GunModelSwitch"/>
        /// switches between the two.
        /// </summary>
        public static bool TryAttachAlternate(GameObject gun, Weapon weapon, ItemBehaviour item, Spec spec,
            Spec primary, GunModelSwitch.Choice choice)
        {
            // Needs TryAttach to have run on this gun. The first transform named ChildName
            // anywhere under it is taken.
            var primaryRoot = gun.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == ChildName);
            var prefab = LoadModelPrefab(spec);
            if (primaryRoot == null || prefab == null) return false;

            var model = UnityEngine.Object.Instantiate(prefab, primaryRoot.parent, false);
            model.name = "PortalGunModelAlt";
            model.transform.localPosition = primaryRoot.localPosition;
            model.transform.localRotation = primaryRoot.localRotation;
            // Keeps the primary's placement and rescales by the spec ratio: the Laser Rail (1.2)
            // as the alternative to a Scale 1 model comes out 1.2 times the primary's local scale.
            model.transform.localScale = primaryRoot.localScale * (spec.Scale / primary.Scale);
            // Right after the primary.
            model.transform.SetSiblingIndex(1);

            int layer = primaryRoot.gameObject.layer;
            var shadows = UnityEngine.Rendering.ShadowCastingMode.On;
            // Takes the first MeshRenderer under the primary, inactive ones included. Skinned
            // meshes are not looked at.
            var firstMesh = primaryRoot.GetComponentInChildren<MeshRenderer>(true);
            if (firstMesh != null) shadows = firstMesh.shadowCastingMode;

            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = layer;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                renderer.shadowCastingMode = shadows;

            var energyNote = DressModel(model, layer, out var glowParts);
            // Hidden only after dressing, because AddComponent on an active object runs Awake at
            // once, while on an inactive one Awake waits for the first activation.
            model.SetActive(false);

            var shoot = Marker<ShootPointObject>(gun) ?? weapon.shootPoint;
            var flash = Marker<FlashPointObject>(gun) ?? weapon.muzzleFlashPoint;
            GunModelSwitch.Add(gun, primaryRoot.gameObject, model, primary.Label, spec.Label, choice,
                GripTransform(gun, item, 0), GripTransform(gun, item, 1), shoot, flash);
            Plugin.Log.LogInfo($"{spec.Label} model attached to {gun.name} as the alternative to " +
                $"{primary.Label}, {glowParts} glow part(s){energyNote}");
            return true;
        }

        /// <summary>
        /// Marks the placeholder gun's goo and liquid meshes as glow parts and logs which tint
        /// properties their materials offer.
        /// </summary>
        public static int MarkPlaceholderGlow(GameObject gun)
        {
            int marked = 0;
            foreach (var renderer in gun.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                var material = renderer.sharedMaterial;
                // Matches renderers named "Goo…" or materials named "…Liquid…". Only the material
                // check needs a material.
                bool glows = renderer.name.StartsWith("Goo") || (material != null && material.name.Contains("Liquid"));
                if (!glows) continue;
                renderer.gameObject.AddComponent<PortalGlowPart>();
                marked++;
                // Logged so the tint properties Tint looks for can be read off per material.
                if (material != null)
                    Plugin.Log.LogInfo($"{gun.name} glow part '{renderer.name}': material '{material.name}', shader '{material.shader.name}' " +
                        $"(_Color {material.HasProperty("_Color")}, _Tint {material.HasProperty("_Tint")}, _EmissionColor {material.HasProperty("_EmissionColor")})");
            }
            return marked;
        }

        /// <summary>Tints the gun's glow parts, the model's sparks and lights, and its lightning.</summary>
        public static void Tint(GameObject gun, Color colour)
        {
            if (gun == null) return;
            foreach (var part in gun.GetComponentsInChildren<PortalGlowPart>(true))
            {
                var renderer = part.GetComponent<Renderer>();
                if (renderer == null) continue;
                // Reading materials gives this renderer its own instances, so the bundle's shared
                // material stays untouched and other guns keep their colour.
                foreach (var material in renderer.materials)
                {
                    if (material == null) continue;
                    if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
                    if (material.HasProperty("_Tint"))
                    {
                        // _UseTint is set first so the tint takes effect where the shader offers
                        // that switch.
                        if (material.HasProperty("_UseTint")) material.SetFloat("_UseTint", 1f);
                        material.SetColor("_Tint", colour);
                    }
                    // GlowStrength is 1, so emission takes the plain colour.
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", colour * GlowStrength);
                }
            }
            foreach (var fx in gun.GetComponentsInChildren<PortalGunModelFx>(true))
                fx.TintSparks(colour);
            foreach (var lightning in gun.GetComponentsInChildren<PortalLightning>(true))
                lightning.Tint(colour);
        }

        /// <summary>
        /// Builds a shell model under the parent, in the given colour, with its own copy of the
        /// glow material. Returns null when the model is not available.
        /// </summary>
        public static GameObject InstantiateShell(Transform parent, Color colour)
        {
            var prefab = LoadModelPrefab(ShellModel);
            if (prefab == null) return null;

            var shell = UnityEngine.Object.Instantiate(prefab, parent, false);
            var ball = PortalGameEnergy.FindBall(shell.transform);
            // The shell keeps its prefab's own layer, since nothing reassigns it here.
            if (ball != null) DressBall(shell, ball, shell.layer, bolts: 0, crawls: 4);
            var fx = shell.AddComponent<PortalGunModelFx>();

            // One copy per shell, shared by all its glow renderers and destroyed with its fx
            // through OwnMaterial. With no glow renderer it stays null and nothing is owned.
            Material glow = null;
            foreach (var renderer in shell.GetComponentsInChildren<Renderer>(true))
            {
                // Every shell renderer casts no shadow, glow or not.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var shared = renderer.sharedMaterial;
                if (shared == null || !shared.name.Contains(GlowMaterialMark)) continue;
                if (glow == null)
                {
                    glow = new Material(shared);
                    // Material.color sets _Color.
                    glow.color = colour;
                    glow.SetColor("_EmissionColor", colour * GlowStrength);
                }
                renderer.sharedMaterial = glow;
            }
            fx.OwnMaterial(glow);
            fx.TintSparks(colour);
            foreach (var lightning in shell.GetComponentsInChildren<PortalLightning>(true))
                lightning.Tint(colour);
            return shell;
        }

        /// <summary>
        /// Build a model's electrode on its energy ball: the taser energy when that style is
        /// selected, otherwise live mesh lightning striking the model's ArcTarget empties.
        /// </summary>
        private static string DressBall(GameObject model, Transform ball, int layer, int bolts, int crawls)
        {
            float radius = PortalGameEnergy.Radius(ball, model.transform);
            if (PortalEffects.BallEnergy == PortalEffects.BallEnergyStyle.Taser)
            {
                // When Dress fails, the baked arcs are left in place as the model's own lightning.
                return PortalGameEnergy.Dress(model.transform, ball, radius, layer)
                    ? ", Taser energy on its ball"
                    : ", own mesh lightning on its ball";
            }

            var targets = model.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("ArcTarget")).ToArray();
            // Returns before the baked arcs are destroyed, so they stay as the fallback look.
            // Below, DestroyImmediate removes them before PortalGunModelFx scans the model, and
            // the null check skips entries already destroyed with their parent.
            if (PortalLightning.Add(model, ball, radius, targets, bolts, crawls) == null)
                return ", own mesh lightning on its ball (lightning material missing)";

            // The live lightning replaces the model's baked arc copies.
            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
                if (transform != null && transform.name.Contains("Arcs") &&
                    char.IsDigit(transform.name[transform.name.Length - 1]))
                    UnityEngine.Object.DestroyImmediate(transform.gameObject);

            return $", live lightning on its ball ({targets.Length} strike points)";
        }

        private static int Depth(Transform transform, Transform root)
        {
            int depth = 0;
            // Counts parent steps up to root, so a renderer on the root itself is 0. A transform
            // outside root counts up to the scene top.
            for (var t = transform; t != null && t != root; t = t.parent)
                depth++;
            return depth;
        }

        private static Transform Marker<T>(GameObject gun) where T : Component
        {
            // Includes inactive children; the first match in hierarchy order wins.
            var marker = gun.GetComponentInChildren<T>(true);
            return marker != null ? marker.transform : null;
        }

        private static void MoveTo(Transform anchor, Transform target)
        {
            if (anchor != null && target != null)
                anchor.position = target.position;
        }

        private static Transform GripTransform(GameObject gun, ItemBehaviour item, int index)
        {
            // Index 0 is the right grip, 1 the left. Explicit fields win; otherwise Grip
            // components in hierarchy order, and null when there are too few.
            var explicitGrip = index == 0 ? item.gripRight : item.gripLeft;
            if (explicitGrip != null) return explicitGrip;
            var grips = gun.GetComponentsInChildren<Grip>(true);
            return grips.Length > index ? grips[index].transform : null;
        }

        internal static T LoadBundleAsset<T>(string path) where T : UnityEngine.Object
        {
            // Every spec shares the OrbitCore bundle file. Quiet, since callers handle a null
            // asset.
            var bundle = BundleOf(OrbitCore, quiet: true);
            return bundle != null ? bundle.LoadAsset<T>(path) : null;
        }

        private static AssetBundle BundleOf(Spec spec, bool quiet)
        {
            var dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
            // The .mac file is used only in the macOS player and .win everywhere else, with the
            // bare bundle name as the fallback.
            var platformLeaf = spec.Bundle + (Application.platform == RuntimePlatform.OSXPlayer ? ".mac" : ".win");
            var path = Path.Combine(dir, platformLeaf);
            if (!File.Exists(path)) path = Path.Combine(dir, spec.Bundle);
            if (!File.Exists(path)) return null;
            if (!Bundles.TryGetValue(path, out var bundle))
            {
                bundle = AssetBundle.LoadFromFile(path);
                // A failed load is cached as null, so it is neither retried nor warned about
                // again.
                Bundles[path] = bundle;
                if (bundle == null && !quiet)
                    Plugin.Log.LogWarning($"{spec.Label} model bundle {path} could not be loaded (wrong platform?)");
            }
            return bundle;
        }

        internal static GameObject LoadModelPrefab(Spec spec)
        {
            if (Loaded.TryGetValue(spec, out var cached)) return cached;
            // Marked before loading, so every early return leaves null cached and each spec is
            // attempted once.
            Loaded[spec] = null;

            var dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
            var platformLeaf = spec.Bundle + (Application.platform == RuntimePlatform.OSXPlayer ? ".mac" : ".win");
            var path = Path.Combine(dir, platformLeaf);
            if (!File.Exists(path)) path = Path.Combine(dir, spec.Bundle);
            if (!File.Exists(path))
            {
                if (spec.Shipped) Plugin.Log.LogWarning($"{spec.Label} model bundle not found next to the plugin ({dir}/{spec.Bundle}); using the placeholder look");
                else Plugin.Log.LogInfo($"{spec.Label} model: no '{spec.Bundle}' bundle next to the plugin yet; using the placeholder look");
                return null;
            }

            // Shares the cache with BundleOf, because Unity refuses to load a bundle file that is
            // already loaded.
            if (!Bundles.TryGetValue(path, out var bundle))
            {
                bundle = AssetBundle.LoadFromFile(path);
                Bundles[path] = bundle;
            }
            if (bundle == null)
            {
                Plugin.Log.LogWarning($"{spec.Label} model bundle {path} could not be loaded (wrong platform?); using the placeholder look");
                return null;
            }

            var prefab = bundle.LoadAsset<GameObject>(spec.PrefabPath);
            if (prefab == null)
                Plugin.Log.LogWarning($"{spec.Label} model bundle {path} has no {spec.PrefabPath}; using the placeholder look");
            Loaded[spec] = prefab;
            return prefab;
        }
    }
}
