using System;
using System.Linq;
using System.Reflection;
using FishNet.Managing;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortalGun {
    // Everything that makes this family of guns one thing: the FishNet spawnable collection they all
    // live in, the prefab each one is built as, the behaviour that gives it its shot, and the
    // weapon tables used by the admin spawner and the randomiser.
    internal static class PortalGunFamily {
        public const ushort CollectionId = 613;
        public const string RailName = "PortalRail";
        public const string LauncherName = "PortalLauncher";
        public const string MineName = "PortalMine";
        public const string DoorName = "DoorGun";
        public const string PistolName = "PortalPistol";
        public const string MineBase = "APMine";
        // The name an older build used for its one gun; it now points at the Portal Launcher.
        public const string LegacyName = "PortalGun";

        private static GameObject _holder;
        private static NetworkManager _registeredWith;

        /// <summary>
        /// Members must list the kinds in the same order as PortalGunKind's values, because the
        /// enum value is used directly as the array index.
        /// </summary>
        public static GameObject Prefab(PortalGunKind kind) => Members[(int)kind].Prefab;
        public static string PrefabName(PortalGunKind kind) => Members[(int)kind].PrefabName;

        public static bool IsFamily(string prefabName, out PortalGunKind kind) {
            for (int i = 0; i < Members.Length; i++)
                if (Members[i].PrefabName == prefabName) { kind = Members[i].Kind; return true; }
            // Kind is only meaningful when this returns true.
            kind = PortalGunKind.Rail;
            return false;
        }

        // Called every frame. Registration waits for a NetworkManager it has not seen yet. Prefab ids
        // are assigned per collection in the order objects were added, so every peer must add the
        // same ones in the same order.
        public static void Tick() {
            NetworkManager nm = NetworkManager.Instances.FirstOrDefault();
            // The cast to object compares references. The same manager never registers twice, and
            // a new NetworkManager instance registers the family again.
            if (nm == null || (object)nm == _registeredWith) return;
            // This is recorded before the try, so a registration that throws is not retried every
            // frame against the same manager.
            _registeredWith = nm;
            EnsureBuilt();
            try {
                // The true argument creates collection 613 when it does not exist yet.
                var collection = nm.GetPrefabObjects<FishNet.Managing.Object.SinglePrefabObjects>(CollectionId, true);
                foreach (var m in Members) {
                    // Skipping a member means peers that did build it number the later prefabs
                    // differently.
                    if (m.Prefab == null) { Plugin.Log.LogError($"{m.PrefabName} was not built, so it is not registered with FishNet (the prefab ids after it shift)"); continue; }
                    var nob = m.Prefab.GetComponent<FishNet.Object.NetworkObject>();
                    collection.AddObject(nob, true);
                    Plugin.Log.LogInfo($"{m.PrefabName} registered with FishNet: collection {nob.SpawnableCollectionId}, prefab id {nob.PrefabId}, {nob.NetworkBehaviours.Length} NetworkBehaviours");
                }
                // The SpiritGuns are added after the family, so their prefab ids follow these four
                // in the same collection.
                SpiritGuns.Register(collection);
            }
            catch (Exception e) { Plugin.Log.LogError("Failed to register the Portal Gun family with FishNet: " + e); }
        }

        // The admin spawner picks a weapon from SpawnerManager.AllWeapons by name, and WeaponRandomizer
        // picks a restock from the same tables.
        public static void AddToWeaponLists() {
            // The weapon tables do not exist yet, so nothing is built or added, and the caller
            // must call again later.
            if (SpawnerManager.AllWeapons == null) return;
            EnsureBuilt();
            foreach (var m in Members) {
                // The IndexOf check makes repeated calls add nothing twice.
                if (m.Prefab == null || Array.IndexOf(SpawnerManager.AllWeapons, m.Prefab) >= 0) continue;
                // The new gun takes the old length as its index. With 40 weapons it goes in at
                // index 40, and the array grows to 41.
                int i = SpawnerManager.AllWeapons.Length;
                var grown = new GameObject[i + 1];
                Array.Copy(SpawnerManager.AllWeapons, grown, i);
                grown[i] = m.Prefab;
                SpawnerManager.AllWeapons = grown;
                SpawnerManager.NameToWeaponDict[m.PrefabName] = m.Prefab;
                SpawnerManager.NameToIndexDict[m.PrefabName] = i;
                Plugin.Log.LogInfo($"{m.PrefabName} added to the weapon list at index {i} ({grown.Length} weapons)");
                // Older names are kept as aliases so guns saved under them still resolve.
                if (m.Kind == PortalGunKind.Launcher) { SpawnerManager.NameToWeaponDict[LegacyName] = m.Prefab; SpawnerManager.NameToIndexDict[LegacyName] = i; }
                if (m.Kind == PortalGunKind.Mine) { SpawnerManager.NameToWeaponDict[PistolName] = m.Prefab; SpawnerManager.NameToIndexDict[PistolName] = i; }
            }
            SpiritGuns.AddToWeaponLists();
        }

        // Build every prefab, and report whether they all have one.
        public static bool EnsureBuilt() {
            bool all = true;
            foreach (var m in Members) {
                if (m.Prefab == null && !m.BuildFailed) {
                    try { Build(m); }
                    catch (Exception e) { Plugin.Log.LogError($"Failed to build the {m.PrefabName} prefab: {e}"); }
                    // A gun that could not be built is not retried every frame.
                    if (m.Prefab == null) m.BuildFailed = true;
                }
                // A single missing prefab makes the whole result false, while the others are still
                // built.
                all &= m.Prefab != null;
            }
            return all;
        }

        // Clones a stock weapon, swaps its Weapon script for this family's behaviour (copying the
        // base Weapon's fields across), then sets the gun's handling and look.
        private static void Build(Member m) {
            GameObject base_ = FindBasePrefab(m.Kind);
            if (base_ == null) {
                Plugin.Log.LogError($"No suitable base gun found in Resources/RandomWeapons; the {m.PrefabName} is unavailable.");
                return;
            }
            string baseName = base_.GetComponent<ItemBehaviour>().weaponName;
            string baseClass = base_.GetComponent<Weapon>().GetType().Name;

            // The clone is parented under the inactive holder, so its Awake and OnEnable do not
            // run while it is being rebuilt.
            var go = Object.Instantiate(base_, Holder());
            go.name = m.PrefabName;

            var weapon = go.GetComponent<Weapon>();
            // This must run before the stock Weapon is destroyed below.
            if (m.Kind == PortalGunKind.Mine) PortalMineWeapon.NotePreview(go, weapon as WeaponHandSpawner);
            PortalGunWeapon behaviour = m.Kind switch {
                PortalGunKind.Rail => go.AddComponent<PortalRailWeapon>(),
                PortalGunKind.Launcher => go.AddComponent<PortalLauncherWeapon>(),
                PortalGunKind.Door => go.AddComponent<DoorGunWeapon>(),
                _ => go.AddComponent<PortalMineWeapon>()
            };

            CopyWeaponFields(weapon, behaviour);
            // Immediate destruction is needed because a deferred Destroy would leave two Weapon
            // components for the rest of the frame, and GetComponent<Weapon> could still return
            // the old one.
            UnityEngine.Object.DestroyImmediate(weapon);

            // These values are set after the copy so they override whatever the base gun had.
            behaviour.damage = 0f;
            if (m.Kind == PortalGunKind.Mine) {
                behaviour.needsAmmo = true;
                behaviour.currentAmmo = 6;
            } else {
                behaviour.needsAmmo = false;
                behaviour.currentAmmo = 32;
            }
            behaviour.onePressShoot = true;
            behaviour.reloadWeapon = false;
            behaviour.burstGun = false;
            behaviour.aimBurstGun = false;
            behaviour.ScopeAimWeapon = false;
            behaviour.fireSlowDown = false;
            behaviour.EjectVFX = false;
            behaviour.changePitchOnShoot = false;

            var item = go.GetComponent<ItemBehaviour>();
            item.weaponName = m.DisplayName;
            PortalEffects.TuneKick(behaviour, m.Kind);

            string look;
            switch (m.Kind) {
                case PortalGunKind.Rail:
                    behaviour.requireBothHands = true;
                    behaviour.timeBetweenFire = 0.3f;
                    NoAimDownSights(item);
                    // When the Storm model loads, the Laser model becomes the carried look and the
                    // Storm one rides along switched off.
                    look = Dress(go, behaviour, item, PortalGunModel.StormRail, PortalGunModel.RailModel);
                    // This depends on the exact text Dress returns for a loaded model. Changing
                    // that format silently stops the Laser model from being attached.
                    if (look == PortalGunModel.StormRail.Label + " model"
                        && PortalGunModel.TryAttachAlternate(go, behaviour, item, PortalGunModel.LaserRail, PortalGunModel.StormRail, GunModelSwitch.Choice.RailModel))
                        look = PortalGunModel.LaserRail.Label + " model (the Storm model is carried too, switched off)";
                    break;
                case PortalGunKind.Door:
                    behaviour.requireBothHands = true;
                    behaviour.timeBetweenFire = 0.3f;
                    NoAimDownSights(item);
                    look = Dress(go, behaviour, item, PortalGunModel.DoorGunModel, PortalGunModel.StormRail);
                    break;
                case PortalGunKind.Launcher:
                    behaviour.requireBothHands = true;
                    behaviour.timeBetweenFire = PortalShellTuning.FireInterval;
                    NoAimDownSights(item);
                    look = Dress(go, behaviour, item, PortalGunModel.ReactorLauncher, PortalGunModel.OrbitCore);
                    break;
                default:
                    behaviour.requireBothHands = false;
                    behaviour.timeBetweenFire = 0.4f;
                    NoAimDownSights(item);
                    look = PortalMineWeapon.DressPlaceholder(go);
                    break;
            }

            // The prefab is assigned only once every step has succeeded. If anything throws
            // earlier, Prefab stays null and EnsureBuilt marks the build as failed.
            m.Prefab = go;
            Plugin.Log.LogInfo($"{m.PrefabName} prefab built from '{base_.name}' (a {baseClass}, weaponName '{baseName}'), " +
                $"{(behaviour.requireBothHands ? "two-handed" : "one-handed")}, fire interval {behaviour.timeBetweenFire:F2} s, look: {look}");
        }

        // Try each model in turn and keep the first whose assets are all present; the tinted
        // placeholder is the fallback if none load.
        private static string Dress(GameObject go, Weapon weapon, ItemBehaviour item, params PortalGunModel.Spec[] models) {
            foreach (var model in models)
                if (PortalGunModel.TryAttach(go, weapon, item, model)) return model.Label + " model";
            Recolour(go, Tint, Outline, "_PortalGun");
            int glow = PortalGunModel.MarkPlaceholderGlow(go);
            return $"tinted placeholder ({glow} glow part(s))";
        }

        // Turns off aiming down sights and clears the aim crosshair, if the field exists.
        private static void NoAimDownSights(ItemBehaviour item) {
            item.aimWeapon = false;
            // The ?. skips the assignment when ItemBehaviour has no aimCrosshair field.
            AccessTools.Field(typeof(ItemBehaviour), "aimCrosshair")?.SetValue(item, null);
        }

        // An inactive holder kept across scene loads, so the prefabs survive and never run.
        internal static Transform Holder() {
            if (_holder == null) {
                // The holder is switched off before any prefab is put under it.
                _holder = new GameObject("PortalGunPrefabHolder") { hideFlags = HideFlags.HideAndDontSave };
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            return _holder.transform;
        }

        // The mine is built from the stock mine; the others from the first usable two-handed gun,
        // trying the preferred bases before any other two-handed Gun.
        private static GameObject FindBasePrefab(PortalGunKind kind) {
            if (kind == PortalGunKind.Mine) {
                GameObject mineBase = Resources.Load<GameObject>("RandomWeapons/" + MineBase);
                // A mine base lacking any of these three components yields null, so the mine is
                // not built.
                return mineBase != null && mineBase.GetComponent<WeaponHandSpawner>() != null && mineBase.GetComponent<ItemBehaviour>() != null
                    && mineBase.GetComponent<FishNet.Object.NetworkObject>() != null ? mineBase : null;
            }
            foreach (var name in TwoHandedBases) {
                var go = Resources.Load<GameObject>("RandomWeapons/" + name);
                if (IsUsableBase(go, requireBothHands: true)) return go;
            }
            // This fallback also requires a Gun, so a DualLauncher is only used when it is one of
            // the named bases.
            foreach (var go in Resources.LoadAll<GameObject>("RandomWeapons"))
                if (IsUsableBase(go, requireBothHands: true) && go.GetComponent<Weapon>() is Gun) return go;
            return null;
        }

        private static bool IsUsableBase(GameObject go, bool requireBothHands)
            => go != null && go.GetComponent<Weapon>() is Gun or DualLauncher
               && go.GetComponent<Weapon>().requireBothHands == requireBothHands
               && go.GetComponent<ItemBehaviour>() != null && go.GetComponent<FishNet.Object.NetworkObject>() != null;

        // Copies the fields Weapon itself declares from one instance to another.
        private static void CopyWeaponFields(Weapon from, Weapon to) {
            // DeclaredOnly leaves fields of Weapon's base classes, including FishNet's
            // NetworkBehaviour state, as the new component's own.
            foreach (var f in typeof(Weapon).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                if (f.IsInitOnly || f.IsLiteral || f.Name.StartsWith("syncVar___")) continue; // read-only, constant or generated sync fields
                if (f.Name.StartsWith("NetworkInitialize")) continue;                         // FishNet's generated initialisation flags
                f.SetValue(to, f.GetValue(from));
            }
        }

        // Gives every mesh material a tinted copy, named with the suffix, and sets its outline colour.
        internal static int Recolour(GameObject go, Color tint, Color outline, string suffix = "_PortalGun") {
            int recoloured = 0;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
                // Only mesh renderers are recoloured. Particle, line and trail renderers keep
                // their materials.
                if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) {
                    if (mats[i] == null) continue;
                    // A new copy is made so the stock gun's shared materials, and anything else
                    // using them, keep their colour.
                    var m = new Material(mats[i]) { name = mats[i].name + suffix };
                    // Shaders with _Tint also need _UseTint switched on. _Color is only set when
                    // there is no _Tint.
                    if (m.HasProperty("_Tint")) { if (m.HasProperty("_UseTint")) m.SetFloat("_UseTint", 1f); m.SetColor("_Tint", tint); }
                    else if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
                    if (m.HasProperty("_Color_Outline")) m.SetColor("_Color_Outline", outline);
                    mats[i] = m;
                    recoloured++;
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back.
                r.sharedMaterials = mats;
            }
            return recoloured;
        }

        /// <summary>
        /// This order is also the FishNet registration order, so reordering it changes every prefab
        /// id.
        /// </summary>
        private static readonly Member[] Members = {
            new Member { Kind = PortalGunKind.Rail, PrefabName = RailName, DisplayName = "portal rail" },
            new Member { Kind = PortalGunKind.Launcher, PrefabName = LauncherName, DisplayName = "portal launcher" },
            new Member { Kind = PortalGunKind.Mine, PrefabName = MineName, DisplayName = "portal mine" },
            new Member { Kind = PortalGunKind.Door, PrefabName = DoorName, DisplayName = "door gun" },
        };
        /// <summary>
        /// These are names under Resources/RandomWeapons, tried in this order.
        /// </summary>
        private static readonly string[] TwoHandedBases = { "HK_G11", "AK-K", "AR15", "Dispenser" };
        /// <summary>
        /// The outline colour's alpha is 0.
        /// </summary>
        private static readonly Color Tint = new Color(0.45f, 0.95f, 1f, 1f), Outline = new Color(1f, 0.62f, 0.05f, 0f);

        private sealed class Member {
            public PortalGunKind Kind;
            public string PrefabName, DisplayName;
            public GameObject Prefab;
            public bool BuildFailed;
        }
    }
}
