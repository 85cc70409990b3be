/*
 * Builds a Spirit copy of each base weapon on first need, caches it by its index in Bases, and
 * remembers a failed build so it is not tried again. Each build copies the game's prefab, records
 * every mesh renderer's shipped and recoloured materials in a SpiritGunPart, adds emission and a
 * point light, and then applies the current look. SetLook later swaps those stored arrays, with or
 * without a coat material, on the cached prefabs and on marked guns in the scene. Register and
 * AddToWeaponLists hand the same cached prefabs to FishNet and to the game's weapon array and name
 * lookups.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;

namespace PortalGun
{
    // Spirit weapons: a Spirit variant of a handful of the game's own weapons, a
    // NetworkObject each under a "_Spirit" suffix, built at run time from the
    // game's prefabs and registered with the network and the weapon lists.
    internal static class SpiritGuns
    {
        public const string Suffix = "_Spirit";
        /// <summary>
        /// Stays null until Init runs, so Share reads 0 before then.
        /// </summary>
        private static ConfigEntry<float> _share;

        // The bases that get one, each a prefab under Resources/RandomWeapons.
        public static readonly string[] Bases = { "SMG", "Shotgun", "M2000", "Revolver", "Couperet" };

        // How bright the Spirit materials glow (the emissive factor over the glow
        // colour) and the point light each gun carries.
        public static float GlowStrength = 0.9f;
        public static float LightIntensity = 1.6f;
        public static float LightRange = 2.2f;
        public const int Looks = 4;

        /// <summary>
        /// Filled in parallel with Bases, so slot i is the Spirit version of Bases[i]; a slot stays
        /// null until it is built, and for good if its build failed.
        /// </summary>
        private static readonly GameObject[] Prefabs = new GameObject[Bases.Length];
        /// <summary>
        /// Set once a build has returned null or thrown, so EnsureBuilt skips that base from then
        /// on.
        /// </summary>
        private static readonly bool[] Failed = new bool[Bases.Length];

        // How the Spirit guns are filled (spirit-gun-look): 1 tint and outline,
        // 2 the same plus the light, 3 the Spirit coat over the game's own
        // materials, 4 tint and the Spirit coat.
        public static int Look = 3;
        /// <summary>
        /// Read when the coat is first made, and pushed into an existing coat by SetLook.
        /// </summary>
        public static float CoatFill = 0.35f;
        public static float CoatRim = 2.5f;
        /// <summary>
        /// Made lazily by Coat; _coatLoaded is set even if the result is null, so a coat that could
        /// not be made is not asked for again.
        /// </summary>
        private static Material _coat;
        private static bool _coatLoaded;

        public static void Init(ConfigFile config)
        {
            _share = config.Bind("Dimensions", "SpiritGunShare", 0.25f,
                "In matches you host, the share of the Pale's loot that is a Spirit gun (0 = none, 1 = all); the rest is strong weapons.");
        }

        /// <summary>
        /// The config value is clamped, so 1.5 reads as 1 and -0.2 reads as 0.
        /// </summary>
        public static float Share => _share == null ? 0f : Mathf.Clamp01(_share.Value);

        // "SMG_Spirit" and so on.
        public static bool IsName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            for (int i = 0; i < Bases.Length; i++)
            {
                // The prefix test also matches instance names, so "SMG_Spirit(Clone)" counts; the
                // ordinal test is case-sensitive, so "smg_Spirit" does not.
                if (name.StartsWith(Bases[i] + Suffix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // Whether a gun is one of these.
        public static bool Is(Weapon weapon)
            => weapon != null && weapon.GetComponent<SpiritGunMark>() != null;

        // The Spirit prefab for a base weapon's name, built on first ask.
        public static GameObject Prefab(string baseName)
        {
            EnsureBuilt();
            for (int i = 0; i < Bases.Length; i++)
            {
                // Unlike IsName, this match ignores case, so "smg" finds the SMG slot.
                if (string.Equals(Bases[i], baseName, StringComparison.OrdinalIgnoreCase))
                {
                    return Prefabs[i];
                }
            }
            return null;
        }

        public static List<GameObject> All()
        {
            EnsureBuilt();
            List<GameObject> result = new List<GameObject>();
            for (int i = 0; i < Prefabs.Length; i++)
            {
                if (Prefabs[i] != null)
                {
                    result.Add(Prefabs[i]);
                }
            }
            return result;
        }

        public static void EnsureBuilt()
        {
            for (int i = 0; i < Bases.Length; i++)
            {
                if (Prefabs[i] != null || Failed[i])
                {
                    continue;
                }
                try
                {
                    Prefabs[i] = Build(Bases[i]);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Spirit guns: failed to build {Bases[i]}{Suffix}: {e}");
                }
                // Covers both a null return from Build and a thrown exception, since an exception
                // leaves the slot null.
                if (Prefabs[i] == null)
                {
                    // Do not retry a failure every time.
                    Failed[i] = true;
                }
            }
        }

        // A copy of the game's prefab under the family holder, renamed, marked,
        // recoloured in the Spirits' colour and given its glow and look.
        private static GameObject Build(string baseName)
        {
            GameObject source = Resources.Load<GameObject>("RandomWeapons/" + baseName);
            // All three components are needed later: ItemBehaviour for the renamed weapon, Weapon
            // for the log, and NetworkObject for Register.
            if (source == null
                || source.GetComponent<Weapon>() == null
                || source.GetComponent<ItemBehaviour>() == null
                || source.GetComponent<NetworkObject>() == null)
            {
                Plugin.Log.LogError($"Spirit guns: the game has no usable weapon '{baseName}', so there is no {baseName}{Suffix} (the prefab ids after it shift)");
                return null;
            }

            GameObject go = UnityEngine.Object.Instantiate(source, PortalGunFamily.Holder());
            // Replaces Unity's "(Clone)" suffix, so the prefab is named exactly as IsName and the
            // name lookups expect, for example "SMG_Spirit".
            go.name = baseName + Suffix;
            go.AddComponent<SpiritGunMark>();

            ItemBehaviour item = go.GetComponent<ItemBehaviour>();
            string authoredName = item.weaponName;
            // The shown name gets a prefix, so a weapon named "X" appears as "spirit X".
            item.weaponName = "spirit " + authoredName;

            // The materials as the game shipped them, before the recolouring, so a
            // look can put them back.
            Dictionary<Renderer, Material[]> plain = new Dictionary<Renderer, Material[]>();
            // Includes inactive children, so parts that are hidden at build time still get a
            // SpiritGunPart.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    plain[renderer] = renderer.sharedMaterials;
                }
            }

            // Must run after the snapshot above and before Tinted is read below, because Tinted is
            // simply the renderer's materials as Recolour leaves them.
            int recoloured = PortalGunFamily.Recolour(go, DimensionLook.SpiritColour, DimensionLook.SpiritGlow, Suffix);
            foreach (KeyValuePair<Renderer, Material[]> kv in plain)
            {
                // ApplyLook later finds the renderers through these components, so a renderer
                // added after this point is not switched by any look.
                SpiritGunPart part = kv.Key.gameObject.AddComponent<SpiritGunPart>();
                part.Plain = kv.Value;
                part.Tinted = kv.Key.sharedMaterials;
            }
            // Runs before ApplyLook because ApplyLook turns on or off the SpiritGlow light that
            // Glow creates.
            string glow = Glow(go);
            ApplyLook(go, Look);

            Weapon weapon = go.GetComponent<Weapon>();
            // The logged health is damage times 25, so a damage of 0.4 logs as 10 HP.
            Plugin.Log.LogInfo($"Spirit guns: {go.name} built from '{source.name}' (a {weapon.GetType().Name}, '{authoredName}', damage {weapon.damage * 25f:0.#} HP), {recoloured} material(s) in the Spirits' colour; {glow}");
            return go;
        }

        // Makes the recoloured materials emissive and hangs a point light on the
        // largest mesh renderer that is not an effect (or on the gun itself).
        private static string Glow(GameObject go)
        {
            int emissive = 0;
            List<string> lit = new List<string>();
            Renderer body = null;
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                // The body is the non-VFX renderer with the largest bounds diagonal; VFX renderers
                // cannot hold the light but their materials can still be made emissive below.
                if (!IsEffect(renderer) && (body == null || renderer.bounds.size.sqrMagnitude > body.bounds.size.sqrMagnitude))
                {
                    body = renderer;
                }

                foreach (Material material in renderer.sharedMaterials)
                {
                    // Only materials whose name ends in "_Spirit" are changed, which leaves the
                    // game's own materials as they are.
                    if (material == null || !material.name.EndsWith(Suffix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (material.shader != null && !lit.Contains(Describe(material.shader)))
                    {
                        lit.Add(Describe(material.shader));
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        // Keeps the glow out of global illumination, so it only shows on the
                        // material itself.
                        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                        // With GlowStrength 0.9 the emission is the Spirit glow colour at 90
                        // percent.
                        material.SetColor("_EmissionColor", DimensionLook.SpiritGlow * GlowStrength);
                        emissive++;
                    }
                }
            }

            GameObject lightObject = new GameObject("SpiritGlow");
            // Passing false keeps the zero local position, so the light sits at the body's pivot,
            // or at the gun's own pivot when no body was found.
            lightObject.transform.SetParent(body != null ? body.transform : go.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = DimensionLook.SpiritGlow;
            light.intensity = LightIntensity;
            light.range = LightRange;
            light.shadows = LightShadows.None;

            return
                $"{emissive} glowing, a light on '{lightObject.transform.parent.name}', shader(s): {string.Join("; ", lit)}";
        }

        private static string Describe(Shader shader)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                names.Add(shader.GetPropertyName(i));
            }
            return $"{shader.name} [{string.Join(" ", names)}]";
        }

        private static bool IsEffect(Renderer renderer)
            => renderer.name.StartsWith("VFX", StringComparison.OrdinalIgnoreCase);

        public static string LookName(int look)
        {
            switch (look)
            {
                case 3: return "Spirit coat over the game's own gun";
                case 2: return "tint, outline and a light";
                case 1: return "tint and outline";
                // Covers look 4, and also any other number.
                default: return "tint and Spirit coat";
            }
        }

        // spirit-gun-look N: how the Spirit guns are filled, applied to the built
        // prefabs and to the Spirit guns the scene holds.
        public static string SetLook(int look)
        {
            // Rejects anything outside 1 to Looks and leaves the current look unchanged.
            if (look < 1 || look > SpiritGuns.Looks)
            {
                return $"error: spirit-gun-look <1..{Looks}> [coat fill] [coat rim]; now {Look} ({LookName(Look)})";
            }
            Look = look;

            // A coat already made takes the current fill and rim.
            if (_coat != null)
            {
                DimensionLook.SetCoatValues(_coat, CoatFill, CoatRim);
            }
            EnsureBuilt();
            int changed = 0;
            foreach (GameObject prefab in Prefabs)
            {
                if (prefab != null)
                {
                    ApplyLook(prefab, look);
                }
            }
            // Only the marked guns found here add to the count in the reply; the prefab loop above
            // does not.
            foreach (SpiritGunMark mark in UnityEngine.Object.FindObjectsOfType<SpiritGunMark>())
            {
                ApplyLook(mark.gameObject, look);
                changed++;
            }
            return $"ok Spirit gun look {look}: {LookName(look)} (coat fill {CoatFill:0.##}, rim {CoatRim:0.##}); {changed} gun(s) in the scene changed";
        }

        private static void ApplyLook(GameObject gun, int look)
        {
            // Looks 3 and 4 use the coat; looks 1 and 2 get null and fall through to the plain
            // assignment below.
            Material coat = look >= 3 ? Coat() : null;
            foreach (SpiritGunPart part in gun.GetComponentsInChildren<SpiritGunPart>(true))
            {
                Renderer renderer = part.GetComponent<Renderer>();
                if (renderer == null)
                {
                    continue;
                }
                // Look 3 puts back the shipped materials; looks 1, 2 and 4 use the recoloured
                // ones.
                Material[] chosen = look == 3 ? part.Plain : part.Tinted;

                // Effect renderers get no coat.
                if (coat == null || IsEffect(renderer))
                {
                    renderer.sharedMaterials = chosen;
                    continue;
                }
                // The coat goes in one extra slot after the chosen materials: two materials become
                // three, with the coat third.
                Material[] coated = new Material[chosen.Length + 1];
                Array.Copy(chosen, coated, chosen.Length);
                coated[chosen.Length] = coat;
                renderer.sharedMaterials = coated;
            }

            foreach (Light light in gun.GetComponentsInChildren<Light>(true))
            {
                // Found by the name Glow gives it; the light is on only for look 2.
                if (light.name == "SpiritGlow")
                {
                    light.enabled = look == 2;
                }
            }
        }

        private static Material Coat()
        {
            if (_coatLoaded)
            {
                return _coat;
            }
            _coatLoaded = true;
            _coat = DimensionLook.NewCoat(CoatFill, CoatRim);
            return _coat;
        }

        public static void Register(PrefabObjects collection)
        {
            EnsureBuilt();
            for (int i = 0; i < Bases.Length; i++)
            {
                // A failed build is skipped, so every Spirit gun after it is added one place
                // earlier than it would otherwise be.
                if (Prefabs[i] == null)
                {
                    continue;
                }
                NetworkObject networkObject = Prefabs[i].GetComponent<NetworkObject>();
                collection.AddObject(networkObject, true);
                Plugin.Log.LogInfo($"{Prefabs[i].name} registered with FishNet: collection {networkObject.SpawnableCollectionId}, prefab id {networkObject.PrefabId}");
            }
        }

        // Adds the Spirit guns to the game's weapon array, extended past its end,
        // and to its name lookups.
        public static void AddToWeaponLists()
        {
            // Returns before building anything if the game has not filled its weapon array yet.
            if (SpawnerManager.AllWeapons == null)
            {
                return;
            }
            EnsureBuilt();
            for (int i = 0; i < Bases.Length; i++)
            {
                GameObject prefab = Prefabs[i];
                // Skipping prefabs that are already in the array makes a repeated call add
                // nothing.
                if (prefab == null || Array.IndexOf(SpawnerManager.AllWeapons, prefab) >= 0)
                {
                    continue;
                }
                // The array grows by one for each gun: with 40 weapons, the first Spirit gun gets
                // index 40 and the array grows to 41.
                int index = SpawnerManager.AllWeapons.Length;
                GameObject[] grown = new GameObject[index + 1];
                Array.Copy(SpawnerManager.AllWeapons, grown, index);
                grown[index] = prefab;
                SpawnerManager.AllWeapons = grown;
                SpawnerManager.NameToWeaponDict[prefab.name] = prefab;
                SpawnerManager.NameToIndexDict[prefab.name] = index;
                Plugin.Log.LogInfo($"{prefab.name} added to the weapon list at index {index} ({grown.Length} weapons)");
            }
        }
    }
}
