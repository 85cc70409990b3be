using ComputerysModdingUtilities;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;

namespace PortalGun
{
    internal static class DimensionLook
    {
        /// <summary>The colour a Spirit is drawn in: .8 .72 .95 1.</summary>
        public static Color SpiritColour = new Color(0.8f, 0.72f, 0.95f, 1f);

        /// <summary>The Spirit's bright tint.</summary>
        public static Color SpiritGlow = new Color(1f, 0.15f, 0.75f, 1f);

        /// <summary>The fill and the line of the Spirit's Fresnel, closest view.</summary>
        public static float SpiritFill = 0.12f;
        public static float SpiritRim = 2.5f;

        /// <summary>Distances from the local camera, in world units.</summary>
        public static float FadeNear = 15f;
        public static float FadeFar = 40f;
        public static float FarAlpha = 0.12f;

        /// <summary>How opaque a Ghost Portal is drawn.</summary>
        public static float GhostPortalAlpha = 0.35f;

        private static readonly int ColourId = Shader.PropertyToID("_Color");
        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int RimId = Shader.PropertyToID("_Rim");
        private static readonly int FadeNearId = Shader.PropertyToID("_FadeNear");
        private static readonly int FadeFarId = Shader.PropertyToID("_FadeFar");
        private static readonly int FarAlphaId = Shader.PropertyToID("_FarAlpha");
        private static readonly int SaturationId = Shader.PropertyToID("_Saturation");

        /// <summary>
        /// Things and ThingOf hold the same things. OwnerOf maps each captured part to the one
        /// thing that owns it.
        /// </summary>
        private static readonly List<Thing> Things = new List<Thing>();
        /// <summary>
        /// Keys are matched by reference, not by Unity's equality. A destroyed root or part still
        /// finds its own entry, so the entry can be found and removed.
        /// </summary>
        private static readonly Dictionary<GameObject, Thing> ThingOf = new Dictionary<GameObject, Thing>(new ByReference<GameObject>());
        private static readonly Dictionary<Component, Thing> OwnerOf = new Dictionary<Component, Thing>(new ByReference<Component>());
        private static readonly List<Renderer> FoundRenderers = new List<Renderer>();
        private static readonly List<Light> FoundLights = new List<Light>();
        private static readonly List<AudioSource> FoundSounds = new List<AudioSource>();

        /// <summary>The layer a local player's own body and gear sit on.</summary>
        private const int FirstPersonLayer = 8;

        private static float _nextThingTick;
        /// <summary>
        /// Counts Undone re-applies. ThingsReadout reports the count and sets it back to 0.
        /// </summary>
        private static int _reasserts;
        private static bool _thingsWarned;

        public static Color Accent { get { return SpiritColour; } }

        public static void Tick()
        {
            // Drawing for the viewed dimension comes first; the throttled check for destroyed or
            // redrawn things follows.
            Show(Dimensions.OfLocal);
            TickThings();
        }

        /// <summary>Re-reads the configured colours, and puts them on the Spirit and the Ghost Portal.</summary>
        public static void ValuesChanged()
        {
            // Only materials already made are retuned. Ones made later take the current values
            // when they are created.
            if (_spirit != null)
                SetValues(_spirit);
            if (_ghostPortal != null)
                _ghostPortal.color = GhostPortalColour;
        }

        /// <summary>Draws the portals and the registered things for the viewed dimension.</summary>
        public static void Show(Dimension viewed)
        {
            PortalManager.ShowFor(viewed);
            ShowThings(viewed);
        }

        /// <summary>Puts the Door view shader on a Door's view material, desaturated and
        /// tinted where the view shows the Pale.</summary>
        public static void DressDoorView(Material view, Dimension shows)
        {
            if (view == null)
                return;

            LoadDoorView();
            if (_doorView == null)
                return;

            if (view.shader != _doorView)
                view.shader = _doorView;
            // Views that do not show the Pale get saturation 1 and a white tint. This undoes a
            // Pale look left on the same material earlier.
            bool pale = shows == Dimension.Pale;
            view.SetFloat(SaturationId, pale ? PaleLook.Saturation : 1f);
            view.SetColor(ColourId, pale ? PaleLook.Tint : Color.white);
        }

        /// <summary>The material a Ghost Portal is drawn with, made on first use.</summary>
        public static Material GhostPortalMaterial()
        {
            if (_ghostPortal == null)
                _ghostPortal = PortalVisuals.NewMaterial(GhostPortalColour);
            return _ghostPortal;
        }

        private static Material _spirit;
        private static Shader _doorView;
        private static bool _spiritLoaded;
        private static bool _doorLoaded;
        private static Material _ghostPortal;
        /// <summary>
        /// This is built on every read, so it follows the current SpiritColour and
        /// GhostPortalAlpha. The defaults give (.8, .72, .95, .35).
        /// </summary>
        private static UnityEngine.Color GhostPortalColour { get { return new UnityEngine.Color(SpiritColour.r, SpiritColour.g, SpiritColour.b, GhostPortalAlpha); } }

        private static void LoadDoorView()
        {
            // The flag is set before loading, so a failed load is never retried and later calls
            // return the same null.
            if (_doorLoaded)
                return;
            _doorLoaded = true;

            var material = PortalGunModel.LoadBundleAsset<Material>("Assets/PortalGun/Door_View.mat");
            // Only a shader this device supports; otherwise a Door's view stays as it is.
            _doorView = material != null && material.shader != null && material.shader.isSupported
                ? material.shader
                : null;
            if (material != null && _doorView != null)
                material.SetPass(0);
            Plugin.Log.LogInfo(_doorView != null
                ? "Dimension look: Door view shader ready (" + _doorView.name + ")"
                : "Dimension look: the Door view material is not in this bundle; a Door's view is drawn like a Portal's");
        }

        /// <summary>
        /// Loads what the Spirit needs now instead of on the first trigger press.
        /// </summary>
        public static void Warm()
        {
            LoadDoorView();

            var spirit = SpiritMaterial();
            if (spirit != null)
                spirit.SetPass(0);
        }

        /// <summary>The Spirit material, or null when the bundle has no working Spirit (a
        /// bundle built without its shader and material).</summary>
        public static Material SpiritMaterialOrNull()
        {
            return SpiritMaterial();
        }

        private static Material SpiritMaterial()
        {
            if (_spiritLoaded)
                return _spirit;
            // As with the Door view, a missing or unsupported Spirit is looked up only once.
            _spiritLoaded = true;

            var material = PortalGunModel.LoadBundleAsset<Material>("Assets/PortalGun/Spirit.mat");
            if (material == null || material.shader == null || !material.shader.isSupported)
            {
                Plugin.Log.LogInfo("Dimension look: the Spirit material is not in this bundle; Spirits are drawn as ordinary players");
                return null;
            }

            // Values are set on a copy, so the bundle's own material keeps its values. NewCoat
            // copies for the same reason.
            _spirit = new Material(material);
            _spirit.name = "Spirit";
            SetValues(_spirit);

            Plugin.Log.LogInfo("Dimension look: Spirit material ready (shader " + _spirit.shader.name + ")");
            return _spirit;
        }

        /// <summary>
        /// A copy of the Spirit for one coat, with its own Fresnel fill and line and no
        /// fading with distance.
        /// </summary>
        /// <param name="fill">The coat's fill.</param>
        /// <param name="rim">The coat's line.</param>
        public static Material NewCoat(float fill, float rim)
        {
            var material = PortalGunModel.LoadBundleAsset<Material>("Assets/PortalGun/Spirit.mat");
            if (material == null || material.shader == null || !material.shader.isSupported)
                return null;

            var coat = new Material(material);
            coat.name = "SpiritCoat";
            SetCoatValues(coat, fill, rim);
            return coat;
        }

        /// <summary>Retunes a coat already copied off the Spirit, by the same values
        /// NewCoat sets, so a live coat follows a change to them.</summary>
        public static void SetCoatValues(Material coat, float fill, float rim)
        {
            // The shared values go on first and the coat's own follow. In the other order,
            // SetValues would overwrite the coat's fill, rim and fade distances.
            SetValues(coat);
            coat.SetFloat(FillId, fill);
            coat.SetFloat(RimId, rim);
            // Fade distances of 1000 and 2000 units move the fade past normal view distances.
            coat.SetFloat(FadeNearId, 1000f);
            coat.SetFloat(FadeFarId, 2000f);
        }

        private static void SetValues(Material material)
        {
            material.SetColor(ColourId, SpiritColour);
            material.SetColor(GlowId, SpiritGlow);
            material.SetFloat(FillId, SpiritFill);
            material.SetFloat(RimId, SpiritRim);
            material.SetFloat(FadeNearId, FadeNear);
            material.SetFloat(FadeFarId, FadeFar);
            material.SetFloat(FarAlphaId, FarAlpha);
        }

        /// <summary>
        /// Registers a root this mod instantiated itself, for the dimension it lives in
        /// and the look its kind gets.
        /// </summary>
        /// <remarks>
        /// Registering again updates dimension and ownership in place, so calling this on
        /// an already registered root just keeps its dimension in sync.
        /// </remarks>
        public static void Register(GameObject root, LookKind kind, Dimension dimension, OtherLook other, bool yours, bool away = false)
        {
            if (root == null)
                return;

            try
            {
                Thing thing;
                bool created = !ThingOf.TryGetValue(root, out thing);
                // An unchanged repeat registration returns here without drawing again. Kind is
                // taken only when the root is first registered, and later calls never change it.
                if (!created && thing.Dimension == dimension && thing.Other == other && thing.Yours == yours && thing.Away == away)
                    return;

                if (created)
                {
                    thing = new Thing { Root = root, Kind = kind };
                    ThingOf[root] = thing;
                    Things.Add(thing);
                }
                thing.Dimension = dimension;
                thing.Other = other;
                thing.Yours = yours;
                thing.Away = away;
                // Capture runs after the fields are set because it reads Kind and Yours to skip
                // first-person renderers.
                if (created)
                    Capture(thing);

                Dimension viewed = Dimensions.OfLocal;
                Apply(thing, LookRule.For(dimension, other, yours, viewed, away));
                Hear(thing, viewed);
            }
            catch (Exception exception)
            {
                WarnThings(exception);
            }
        }

        /// <summary>Picks up what was added under an already registered root and gives back
        /// what has gone or left it; if anything changed, the root is drawn again.</summary>
        public static void Rescan(GameObject root)
        {
            Thing thing;
            if (root == null || !ThingOf.TryGetValue(root, out thing))
                return;
            try
            {
                var ours = root.transform;
                bool changed = false;
                // This walks backwards because GiveBack removes from the list. A destroyed
                // renderer is still given back: its reference matches the slot even though it
                // compares equal to null.
                for (int i = thing.Renderers.Count - 1; i >= 0; i--)
                {
                    var slot = thing.Renderers[i];
                    var renderer = slot.Renderer;
                    if (renderer != null && renderer.transform.IsChildOf(ours))
                        continue;
                    GiveBack(thing, renderer);
                    changed = true;
                }
                for (int i = thing.Lights.Count - 1; i >= 0; i--)
                {
                    var light = thing.Lights[i].Light;
                    if (light != null && light.transform.IsChildOf(ours))
                        continue;
                    GiveBack(thing, light);
                    changed = true;
                }
                for (int i = thing.Sounds.Count - 1; i >= 0; i--)
                {
                    var source = thing.Sounds[i].Source;
                    if (source != null && source.transform.IsChildOf(ours))
                        continue;
                    GiveBack(thing, source);
                    changed = true;
                }
                // New parts are captured after the departed ones are given back. A part that left
                // and came back under the root is then taken fresh.
                if (Capture(thing) > 0)
                    changed = true;
                if (!changed)
                    return;

                Dimension viewed = Dimensions.OfLocal;
                // This forces Apply to write the whole look, including onto the newly captured
                // parts.
                thing.State = Drawn.Unset;
                Apply(thing, LookRule.For(thing.Dimension, thing.Other, thing.Yours, viewed, thing.Away));
                Hear(thing, viewed);
            }
            catch (Exception exception)
            {
                WarnThings(exception);
            }
        }

        /// <summary>Takes a registered root back out. Its renderers, lights and sounds get
        /// back what they had, and the root is left alone.</summary>
        public static void Forget(GameObject root)
        {
            Thing thing;
            if (root == null || !ThingOf.TryGetValue(root, out thing))
                return;

            // The root leaves both collections even if restoring it throws.
            try { Release(thing); }
            catch (Exception exception) { WarnThings(exception); }

            Things.Remove(thing);
            ThingOf.Remove(root);
        }

        /// <summary>Whether this mod registered the root.</summary>
        public static bool Registered(GameObject root)
        {
            return root != null && ThingOf.ContainsKey(root);
        }

        /// <summary>What a registered root is drawn as right now, and how many renderers
        /// the verdict covers.</summary>
        public static Drawn DrawnOf(GameObject root, out int renderers)
        {
            renderers = 0;

            Thing thing;
            if (root == null || !ThingOf.TryGetValue(root, out thing))
                return Drawn.Unset;

            renderers = thing.Renderers.Count;
            return thing.State;
        }

        /// <summary>The dimension of the nearest registered root of the kind at or above a
        /// part, and whether there is one.</summary>
        public static bool TryDimensionOf(Transform part, LookKind kind, out Dimension dimension)
        {
            // The walk starts at the part itself, so the part's own root counts and the nearest
            // root of the kind wins. With none, the answer is Real and false.
            for (Transform chain = part; chain != null; chain = chain.parent)
            {
                Thing thing;
                if (!ThingOf.TryGetValue(chain.gameObject, out thing) || thing.Kind != kind)
                    continue;
                dimension = thing.Dimension;
                return true;
            }
            dimension = Dimension.Real;
            return false;
        }

        /// <summary>How many renderers of the kind's things are drawn in the Spirit's
        /// material right now.</summary>
        public static int SpiritRenderers(LookKind kind)
        {
            int count = 0;
            for (int i = 0; i < Things.Count; i++)
            {
                Thing thing = Things[i];
                // Only renderers that swap to a ghost material are counted. Items and unswapped
                // renderers never are.
                if (thing.Kind != kind || thing.Root == null || thing.State != Drawn.Spirit)
                    continue;
                for (int r = 0; r < thing.Renderers.Count; r++)
                    if (thing.Renderers[r].Ghost != null)
                        count++;
            }
            return count;
        }

        /// <summary>How many things the register holds, of the kind.</summary>
        public static int Count(LookKind kind)
        {
            int count = 0;
            for (int i = 0; i < Things.Count; i++)
                if (Things[i].Kind == kind && Things[i].Root != null)
                    count++;
            return count;
        }

        /// <summary>Re-rules the registered things for the viewed dimension.</summary>
        private static void ShowThings(Dimension viewed)
        {
            if (Things.Count == 0)
                return;

            try
            {
                for (int i = 0; i < Things.Count; i++)
                {
                    Thing thing = Things[i];
                    if (thing.Root == null)
                        continue;
                    Apply(thing, LookRule.For(thing.Dimension, thing.Other, thing.Yours, viewed, thing.Away));
                }
            }
            catch (Exception exception)
            {
                WarnThings(exception);
            }
        }

        /// <summary>
        /// Four times a second, drops things whose root is gone and draws again those the
        /// game has drawn over.
        /// </summary>
        private static void TickThings()
        {
            // Unscaled time keeps the 0.25 s throttle running while the game's time scale is zero.
            if (Things.Count == 0 || Time.unscaledTime < _nextThingTick)
                return;
            _nextThingTick = Time.unscaledTime + 0.25f;

            try
            {
                Dimension viewed = Dimensions.OfLocal;
                // This walks backwards because RemoveAt shifts later entries.
                for (int i = Things.Count - 1; i >= 0; i--)
                {
                    Thing thing = Things[i];
                    if (thing.Root == null)
                    {
                        // The root is gone, so nothing is written back. Only the ownership entries
                        // are cleared.
                        Drop(thing);
                        Things.RemoveAt(i);
                        continue;
                    }

                    Hear(thing, viewed);

                    if (Undone(thing))
                    {
                        _reasserts++;
                        thing.State = Drawn.Unset;
                        Apply(thing, LookRule.For(thing.Dimension, thing.Other, thing.Yours, viewed, thing.Away));
                    }
                }

                // Entries still pointing at dropped things are swept.
                if (ThingOf.Count > Things.Count)
                {
                    // The index is rebuilt from the surviving things, so ThingOf and Things hold
                    // the same set again.
                    ThingOf.Clear();
                    for (int i = 0; i < Things.Count; i++)
                        ThingOf[Things[i].Root] = Things[i];
                }
            }
            catch (Exception exception)
            {
                WarnThings(exception);
            }
        }

        private static void Apply(Thing thing, Drawn state)
        {
            // Apply does nothing when the state has not changed. Callers that need the look
            // written again set State to Drawn.Unset first.
            if (thing.State == state)
                return;

            // LightsOut is read before it is overwritten. Lit is refreshed from light.enabled only
            // when this class had not already switched the light off. Otherwise the forced-off
            // value would be remembered as the light's own.
            bool wereLightsOut = thing.LightsOut;
            thing.State = state;
            bool hidden = state == Drawn.Hidden;
            thing.LightsOut = hidden;
            bool spirit = state == Drawn.Spirit;
            float widthFactor = SpiritBullets.WidthFactor;

            for (int r = 0; r < thing.Renderers.Count; r++)
            {
                var slot = thing.Renderers[r];
                var renderer = slot.Renderer;
                if (renderer == null)
                    continue;
                // Renderers that were forced off before capture stay off in every state.
                renderer.forceRenderingOff = hidden || slot.OwnForced;
                // A slot with no Ghost is only hidden or shown. Its materials, shadows and width
                // are never touched.
                if (slot.Ghost == null)
                    continue;
                renderer.sharedMaterials = spirit ? slot.Ghost : slot.Own;
                renderer.shadowCastingMode = spirit ? ShadowCastingMode.Off : slot.Shadows;
                // A Width of -1 marks a renderer that is neither a line nor a trail.
                if (slot.Width < 0f)
                    continue;
                // The width is scaled from the captured value, never from the current one, so
                // repeated Applies do not compound. With a captured 0.2 and a factor of 3, a
                // Spirit draws 0.6 and any other state 0.2.
                float asked = spirit ? slot.Width * widthFactor : slot.Width;
                var line = renderer as LineRenderer;
                if (line != null)
                    line.widthMultiplier = asked;
                else
                {
                    var trail = renderer as TrailRenderer;
                    if (trail != null)
                        trail.widthMultiplier = asked;
                }
            }

            // Lights go out while the thing is hidden and come back as they were.
            for (int l = 0; l < thing.Lights.Count; l++)
            {
                var slot = thing.Lights[l];
                var light = slot.Light;
                if (light == null)
                    continue;
                if (!wereLightsOut)
                    slot.Lit = light.enabled;
                light.enabled = !hidden && slot.Lit;
            }
        }

        /// <summary>Mutes or unmutes the registered thing's own sounds for the viewed
        /// dimension.</summary>
        private static void Hear(Thing thing, Dimension local)
        {
            bool mute = LookRule.Muted(thing.Dimension, thing.Other, thing.Yours, local, thing.Away);
            for (int i = 0; i < thing.Sounds.Count; i++)
            {
                var slot = thing.Sounds[i];
                var source = slot.Source;
                if (source == null)
                    continue;
                // The own mute is refreshed only while this class is not muting the source.
                // Otherwise the forced mute would be remembered as the source's own and kept after
                // unmuting.
                if (!thing.Silent)
                    slot.OwnMute = source.mute;
                source.mute = mute || slot.OwnMute;
            }
            // This records whether the current pass muted, so the next pass knows whether
            // source.mute is still the source's own.
            thing.Silent = mute;
        }

        /// <summary>Whether the game has re-shown something this mod decided to hide or
        /// ghost, and it must be drawn again.</summary>
        private static bool Undone(Thing thing)
        {
            var state = thing.State;
            bool hidden = state == Drawn.Hidden;
            bool spirit = state == Drawn.Spirit;
            if (!hidden && !spirit)
                return false;

            bool undone = false;
            for (int r = 0; r < thing.Renderers.Count; r++)
            {
                var slot = thing.Renderers[r];
                var renderer = slot.Renderer;
                if (renderer == null)
                    continue;
                bool swapped = slot.Ghost != null && slot.Ghost.Length > 0;
                // Only the first material is checked; every entry of Ghost is the same material.
                bool ghosted = swapped && renderer.sharedMaterial == slot.Ghost[0];
                // Under a Spirit verdict, a renderer that was already forced off before
                // this mod took it does not count as forced.
                bool forced = renderer.forceRenderingOff && (state != Drawn.Spirit || !slot.OwnForced);
                if (LookRule.RendererUndone(state, forced, swapped, ghosted))
                    undone = true;
            }

            for (int l = 0; l < thing.Lights.Count; l++)
            {
                var slot = thing.Lights[l];
                var light = slot.Light;
                if (light == null || !LookRule.LightUndone(state, light.enabled))
                    continue;
                // Switched back on by the game: remembered as lit.
                slot.Lit = true;
                undone = true;
            }
            return undone;
        }

        /// <summary>Takes every renderer, light and sound under a root that the thing does
        /// not own yet; returns how many pieces were newly registered. Meshes get the
        /// Spirit's material, and an effect's lines and trails the bullets' one; an item
        /// keeps its own materials.</summary>
        private static int Capture(Thing thing)
        {
            int added = 0;
            var spiritMaterial = SpiritMaterialOrNull();
            var bulletMaterial = thing.Kind == LookKind.Effect ? SpiritBullets.MaterialOrNull() : null;

            FoundRenderers.Clear();
            // Inactive children are included, so parts that are switched on later are already
            // owned.
            thing.Root.GetComponentsInChildren<Renderer>(true, FoundRenderers);
            for (int i = 0; i < FoundRenderers.Count; i++)
            {
                var renderer = FoundRenderers[i];
                if (Owns(thing, renderer))
                    continue;

                // The local player's first-person renderers are left alone, so their own view is
                // never ghosted or hidden.
                if (thing.Kind == LookKind.Body && thing.Yours
                    && renderer.gameObject.layer == FirstPersonLayer)
                    continue;

                if (!Claim(thing, renderer))
                    continue;
                added++;

                var slot = new RendererSlot
                {
                    Renderer = renderer,
                    Own = renderer.sharedMaterials,
                    Shadows = renderer.shadowCastingMode,
                    OwnForced = renderer.forceRenderingOff,
                    Width = renderer is LineRenderer ? ((LineRenderer)renderer).widthMultiplier
                        : renderer is TrailRenderer ? ((TrailRenderer)renderer).widthMultiplier
                        : -1f
                };

                var ghost = renderer is MeshRenderer || renderer is SkinnedMeshRenderer ? spiritMaterial
                    : renderer is LineRenderer || renderer is TrailRenderer ? bulletMaterial : null;
                // Items never get a ghost material. They are only hidden or shown.
                if (thing.Kind == LookKind.Item)
                    ghost = null;
                if (ghost != null)
                {
                    // Every material slot gets the same ghost, and at least one slot is made. For
                    // example, 3 own materials give 3 copies of the ghost, and 0 give 1.
                    slot.Ghost = new Material[Mathf.Max(1, slot.Own.Length)];
                    for (int m = 0; m < slot.Ghost.Length; m++)
                        slot.Ghost[m] = ghost;
                    var line = renderer as LineRenderer;
                    if (line != null)
                        SpiritBullets.SetLength(line);
                }
                thing.Renderers.Add(slot);
            }

            FoundLights.Clear();
            thing.Root.GetComponentsInChildren<Light>(true, FoundLights);
            for (int i = 0; i < FoundLights.Count; i++)
            {
                if (Owns(thing, FoundLights[i]) || !Claim(thing, FoundLights[i]))
                    continue;
                thing.Lights.Add(new LightSlot { Light = FoundLights[i], Lit = FoundLights[i].enabled });
                added++;
            }

            // Every sound source, enabled or not.
            FoundSounds.Clear();
            thing.Root.GetComponentsInChildren<AudioSource>(true, FoundSounds);
            for (int i = 0; i < FoundSounds.Count; i++)
            {
                if (Owns(thing, FoundSounds[i]) || !Claim(thing, FoundSounds[i]))
                    continue;
                thing.Sounds.Add(new SoundSlot { Source = FoundSounds[i], OwnMute = FoundSounds[i].mute });
                added++;
            }

            return added;
        }

        private static bool Owns(Thing thing, Component part)
        {
            Thing owner;
            return OwnerOf.TryGetValue(part, out owner) && owner == thing;
        }

        /// <summary>Takes the part for the thing, unless another registered root sits
        /// between the part and the thing's root. A part another thing owned is given back
        /// by it first.</summary>
        private static bool Claim(Thing thing, Component part)
        {
            // The walk stops at the thing's own root, so the root itself never blocks a claim. A
            // registered root nested deeper keeps its own parts.
            for (var parent = part.transform; parent != null && parent.gameObject != thing.Root; parent = parent.parent)
                if (ThingOf.ContainsKey(parent.gameObject))
                    return false;

            Thing owner;
            // A part moving from another thing is restored by its old owner here, before Capture
            // reads its materials, shadows and width. Otherwise the new slot would record the
            // Spirit look as the part's own.
            if (OwnerOf.TryGetValue(part, out owner) && owner != thing)
                GiveBack(owner, part);

            OwnerOf[part] = thing;
            return true;
        }

        private static void GiveBack(Thing thing, Component part)
        {
            for (int i = thing.Renderers.Count - 1; i >= 0; i--)
                if (ReferenceEquals(thing.Renderers[i].Renderer, part))
                {
                    Restore(thing.Renderers[i]);
                    thing.Renderers.RemoveAt(i);
                }
            for (int i = thing.Lights.Count - 1; i >= 0; i--)
                if (ReferenceEquals(thing.Lights[i].Light, part))
                {
                    // A light is switched back only if this class had turned the lights out.
                    // Otherwise its current state is its own.
                    if (thing.LightsOut && thing.Lights[i].Light != null)
                        thing.Lights[i].Light.enabled = thing.Lights[i].Lit;
                    thing.Lights.RemoveAt(i);
                }
            for (int i = thing.Sounds.Count - 1; i >= 0; i--)
                if (ReferenceEquals(thing.Sounds[i].Source, part))
                {
                    if (thing.Sounds[i].Source != null)
                        thing.Sounds[i].Source.mute = thing.Sounds[i].OwnMute;
                    thing.Sounds.RemoveAt(i);
                }
            // The owner entry goes even when the part was in none of the lists.
            OwnerOf.Remove(part);
        }

        private static void Restore(RendererSlot slot)
        {
            var renderer = slot.Renderer;
            if (renderer == null)
                return;
            renderer.forceRenderingOff = slot.OwnForced;
            if (slot.Ghost == null)
                return;
            renderer.sharedMaterials = slot.Own;
            renderer.shadowCastingMode = slot.Shadows;
            if (slot.Width < 0f)
                return;
            var line = renderer as LineRenderer;
            if (line != null)
            {
                line.widthMultiplier = slot.Width;
                return;
            }
            var trail = renderer as TrailRenderer;
            if (trail != null)
                trail.widthMultiplier = slot.Width;
        }

        private static void Release(Thing thing)
        {
            for (int i = 0; i < thing.Renderers.Count; i++)
                Restore(thing.Renderers[i]);
            // Lights are only put back when this class had switched them off.
            if (thing.LightsOut)
                for (int i = 0; i < thing.Lights.Count; i++)
                    if (thing.Lights[i].Light != null)
                        thing.Lights[i].Light.enabled = thing.Lights[i].Lit;
            for (int i = 0; i < thing.Sounds.Count; i++)
                if (thing.Sounds[i].Source != null)
                    thing.Sounds[i].Source.mute = thing.Sounds[i].OwnMute;
            Drop(thing);
        }

        private static void Drop(Thing thing)
        {
            for (int i = 0; i < thing.Renderers.Count; i++)
                Disown(thing, thing.Renderers[i].Renderer);
            for (int i = 0; i < thing.Lights.Count; i++)
                Disown(thing, thing.Lights[i].Light);
            for (int i = 0; i < thing.Sounds.Count; i++)
                Disown(thing, thing.Sounds[i].Source);
            thing.Renderers.Clear();
            thing.Lights.Clear();
            thing.Sounds.Clear();
        }

        private static void Disown(Thing thing, Component part)
        {
            Thing owner;
            // ReferenceEquals is used here, not ==. Unity's == treats a destroyed part as null,
            // and its owner entry would stay behind.
            if (!ReferenceEquals(part, null) && OwnerOf.TryGetValue(part, out owner) && owner == thing)
                OwnerOf.Remove(part);
        }

        /// <summary>Per kind, how many registered things are drawn normal, as a Spirit and
        /// hidden, plus how many were put back since the last read.</summary>
        public static string ThingsReadout()
        {
            var readout = new System.Text.StringBuilder("things:");
            var kinds = new[] { LookKind.Body, LookKind.Item, LookKind.Effect };
            for (int k = 0; k < kinds.Length; k++)
            {
                int normal = 0, spirit = 0, hidden = 0;
                for (int i = 0; i < Things.Count; i++)
                {
                    Thing thing = Things[i];
                    if (thing.Kind != kinds[k] || thing.Root == null)
                        continue;
                    if (thing.State == Drawn.Spirit)
                        spirit++;
                    else if (thing.State == Drawn.Hidden)
                        hidden++;
                    else
                        normal++;
                }
                readout.Append(" " + kinds[k].ToString().ToLowerInvariant()
                    + " " + normal + " normal/" + spirit + " spirit/" + hidden + " hidden;");
            }
            readout.Append(" " + _reasserts + " put back since the last read");
            // Reading the readout resets the count.
            _reasserts = 0;
            return readout.ToString();
        }

        /// <summary>Shows back one thing this mod is hiding: its renderers, and the lights
        /// that were lit. Nothing is forgotten, so the next tick hides it again.</summary>
        public static string UndoOne()
        {
            // State is left as Hidden, so the next tick's Undone sees the renderers on, hides them
            // again and counts one put-back.
            for (int i = 0; i < Things.Count; i++)
            {
                Thing thing = Things[i];
                if (thing.Root == null || thing.State != Drawn.Hidden || thing.Renderers.Count == 0)
                    continue;
                for (int r = 0; r < thing.Renderers.Count; r++)
                    if (thing.Renderers[r].Renderer != null)
                        thing.Renderers[r].Renderer.forceRenderingOff = false;
                for (int l = 0; l < thing.Lights.Count; l++)
                    if (thing.Lights[l].Light != null && thing.Lights[l].Lit)
                        thing.Lights[l].Light.enabled = true;
                return "ok undid hidden " + thing.Kind.ToString().ToLowerInvariant()
                    + " '" + thing.Root.name + "' (" + thing.Renderers.Count + " renderer(s), "
                    + thing.Lights.Count + " light(s)); 'dimension' after 0.3 s should count it put back";
            }
            return "error: nothing hidden is registered right now (put another player or a shot in the other dimension first)";
        }

        /// <summary>Logs the first time a registered thing could not be drawn.</summary>
        private static void WarnThings(Exception exception)
        {
            // Only the first failure is logged; later ones pass silently.
            if (_thingsWarned)
                return;
            _thingsWarned = true;
            Plugin.Log.LogWarning("Dimension look: a thing could not be drawn for its dimension (it may show in both): " + exception);
        }

        /// <summary>
        /// Own, Shadows, OwnForced and Width are the values the renderer had when captured, and
        /// Restore writes them back. Ghost stays null for a renderer whose materials are never
        /// swapped.
        /// </summary>
        private sealed class RendererSlot
        {
            public Renderer Renderer;
            public Material[] Own;
            public Material[] Ghost;
            public ShadowCastingMode Shadows;
            public float Width;
            public bool OwnForced;
        }

        private sealed class LightSlot
        {
            public Light Light;
            public bool Lit;
        }

        private sealed class SoundSlot
        {
            public AudioSource Source;
            public bool OwnMute;
        }

        /// <summary>
        /// Dimension, Other, Yours and Away are the inputs to LookRule. State, LightsOut and Silent
        /// record what this class last wrote.
        /// </summary>
        private sealed class Thing
        {
            public GameObject Root;
            public LookKind Kind;
            public Dimension Dimension;
            public OtherLook Other;
            public bool Yours;
            public bool Away;
            public Drawn State;
            public bool LightsOut;
            public bool Silent;
            public readonly List<RendererSlot> Renderers = new List<RendererSlot>();
            public readonly List<LightSlot> Lights = new List<LightSlot>();
            public readonly List<SoundSlot> Sounds = new List<SoundSlot>();
        }

        private sealed class ByReference<T> : IEqualityComparer<T> where T : class
        {
            public bool Equals(T a, T b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(T o)
            {
                // This is an identity hash that ignores any override, so it agrees with the
                // ReferenceEquals above.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            }
        }
    }
}
