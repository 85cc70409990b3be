using System;
using System.Linq;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace PortalGun;

/// <summary>
/// The Rift weapons: the Lucky Rift and the Rift Blade. Each prefab is built once, the first time it
/// is needed, by copying a weapon the game already has (a grenade or a one-handed blade) and giving
/// it its own name, model and <see cref="RiftItem"/>.
///
/// The prefabs live in an inactive holder, so they are not spawned into the scene. They are
/// registered with FishNet under <see cref="CollectionId"/> and added to SpawnerManager's weapon lists.
/// </summary>
internal static class RiftFamily
{
    /// <summary>The spawnable collection the Rift weapons are registered under.</summary>
    public const ushort CollectionId = 614;

    /// <summary>The Rift weapons' prefab names (GameObject.name): their network identity.</summary>
    public const string LuckyRiftName = "LuckyRift";
    public const string RiftBladeName = "RiftBlade";

    /// <summary>The grenade the Lucky Rift copies.</summary>
    public const string GrenadeBase = "HandGrenade";

    /// <summary>The blades the Rift Blade may copy, best first.</summary>
    private static readonly string[] BladeBases =
        { "Katana", "Couperet", "CurvedKnife", "Curved Knife", "Machete", "Flamberge" };

    internal static readonly Color Violet = new Color(0.62f, 0.38f, 1f, 1f);
    private static readonly Color Outline = new Color(0.25f, 0.05f, 0.45f, 0f);

    private sealed class Member
    {
        public RiftKind Kind;
        public string PrefabName;
        public string DisplayName;
        /// <summary>Set once the prefab was built; null means not built.</summary>
        public GameObject Prefab;
        public bool BuildFailed;
    }

    /// <summary>
    /// Prefab(kind) indexes this array by (int)kind, so the order must match RiftKind: LuckyRift
    /// first, RiftBlade second. Tick also registers in this order, so the order sets the FishNet
    /// prefab ids.
    /// </summary>
    private static readonly Member[] Members =
    {
        new Member { Kind = RiftKind.LuckyRift, PrefabName = LuckyRiftName, DisplayName = "lucky rift" },
        new Member { Kind = RiftKind.RiftBlade, PrefabName = RiftBladeName, DisplayName = "rift blade" },
    };

    private static GameObject _nothing;

    /// <summary>The built prefab for <paramref name="kind"/>, or null if it was not built.</summary>
    public static GameObject Prefab(RiftKind kind) => Members[(int)kind].Prefab;

    /// <summary>True for a Rift weapon, by its prefab name or by the <see cref="RiftItem"/> it carries.</summary>
    public static bool IsFamily(string prefabName) => Members.Any(m => m.PrefabName == prefabName);
    public static bool IsFamily(GameObject prefab) => prefab != null && prefab.GetComponent<RiftItem>() != null;

    /// <summary>
    /// When a NetworkManager shows up, registers the Rift weapons' prefabs (and the Lucky Rift's
    /// projectile) with its spawnable collection, once per manager.
    /// </summary>
    public static void Tick()
    {
        NetworkManager network = NetworkManager.Instances.FirstOrDefault();
        // The field is set before registering, so a manager whose registration threw is not tried
        // again. Only a different manager starts a new round.
        if (network == null || network == _registeredWith) return;
        _registeredWith = network;

        EnsureBuilt();
        try
        {
            // The true argument creates the collection when the manager has none under this id.
            SinglePrefabObjects collection = network.GetPrefabObjects<SinglePrefabObjects>(CollectionId, true);
            foreach (var m in Members)
            {
                // Prefab ids follow the order of AddObject, so a skipped member moves the ids of
                // everything added after it.
                if (m.Prefab == null)
                {
                    Plugin.Log.LogError($"{m.PrefabName} was not built, so it is not registered with FishNet " +
                        "(the prefab ids after it shift)");
                    continue;
                }
                var nob = m.Prefab.GetComponent<NetworkObject>();
                collection.AddObject(nob, true);
                Plugin.Log.LogInfo($"{m.PrefabName} registered with FishNet: collection {nob.SpawnableCollectionId}, " +
                    $"prefab id {nob.PrefabId}, {nob.NetworkBehaviours.Length} NetworkBehaviours");
            }
            // This is added after both weapons, so the projectile takes the last id in this
            // collection.
            if (LuckyRift.Projectile != null)
            {
                var nob = LuckyRift.Projectile.GetComponent<NetworkObject>();
                collection.AddObject(nob, true);
                Plugin.Log.LogInfo("LuckyRiftProjectile registered with FishNet: collection " +
                    $"{nob.SpawnableCollectionId}, prefab id {nob.PrefabId}");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Failed to register the Rift weapons with FishNet: " + e);
        }
    }

    /// <summary>
    /// Run from the PopulateAllWeapons postfix: each built Rift weapon is appended to SpawnerManager's
    /// AllWeapons array and name dictionaries, so it gets a new index and nothing existing moves.
    /// </summary>
    public static void AddToWeaponLists()
    {
        if (SpawnerManager.AllWeapons == null) return;
        EnsureBuilt();

        foreach (var m in Members)
        {
            if (m.Prefab == null) continue;
            // PopulateAllWeapons may run more than once, and a prefab already in the array is not
            // appended again.
            if (Array.IndexOf(SpawnerManager.AllWeapons, m.Prefab) >= 0) continue;

            // With 40 weapons, the Rift weapon lands at index 40 and the array grows to 41.
            // Indices 0 to 39 keep their weapons.
            int n = SpawnerManager.AllWeapons.Length;
            var all = new GameObject[n + 1];
            Array.Copy(SpawnerManager.AllWeapons, all, n);
            all[n] = m.Prefab;
            SpawnerManager.AllWeapons = all;
            // The indexer overwrites an entry of the same name instead of throwing.
            SpawnerManager.NameToWeaponDict[m.PrefabName] = m.Prefab;
            SpawnerManager.NameToIndexDict[m.PrefabName] = n;
            Plugin.Log.LogInfo($"{m.PrefabName} added to the weapon list at index {n} ({all.Length} weapons)");
        }
    }

    /// <summary>
    /// Builds every Rift weapon's prefab still missing; a build that failed is not tried again.
    /// Returns false if one is missing.
    /// </summary>
    public static bool EnsureBuilt()
    {
        bool all = true;
        foreach (var m in Members)
        {
            // A failed build stays failed, so Tick and the postfix do not retry it and log it
            // again on every call.
            if (m.Prefab == null && !m.BuildFailed)
            {
                try { Build(m); }
                catch (Exception e) { Plugin.Log.LogError($"Failed to build the {m.PrefabName} prefab: " + e); }
                // This covers both a throw and a quiet return without a prefab, such as when no
                // base weapon was found.
                if (m.Prefab == null) m.BuildFailed = true;
            }
            all &= m.Prefab != null;
        }
        return all;
    }

    /// <summary>
    /// Builds one prefab: a copy of the grenade (for the Lucky Rift) or of a blade (for the Rift
    /// Blade) under the holder, renamed, marked with <see cref="RiftItem"/> and dressed with its model.
    /// </summary>
    private static void Build(Member m)
    {
        GameObject baseline = m.Kind == RiftKind.LuckyRift ? FindGrenade() : FindBlade();
        if (baseline == null)
        {
            Plugin.Log.LogError($"No suitable base weapon found in Resources/RandomWeapons; the " +
                $"{m.PrefabName} is unavailable.");
            return;
        }
        // The copy sits under the inactive holder, so it is inactive in the hierarchy and its
        // components' Awake does not run here.
        GameObject prefab = UnityEngine.Object.Instantiate(baseline, Holder());
        prefab.name = m.PrefabName;
        // This component is what IsFamily(GameObject) looks for.
        prefab.AddComponent<RiftItem>().kind = (int)m.Kind;

        var item = prefab.GetComponent<ItemBehaviour>();
        // This is the base weapon's own name, kept only for the build log.
        string baseWeaponName = item.weaponName;
        item.weaponName = m.DisplayName;

        // The model; without one, the violet recolour is the fallback.
        string look = RiftLooks.Dress(prefab, m.Kind);
        if (look == null) PortalGunFamily.Recolour(prefab, Violet, Outline, "_PortalGun");

        if (m.Kind == RiftKind.LuckyRift)
        {
            look = (look ?? "violet placeholder") + "; " + LuckyRift.MakeProjectile(prefab, Holder());
        }
        if (m.Kind == RiftKind.RiftBlade)
        {
            look = (look ?? "violet placeholder") + "; " + RiftCuts.SplitDamage(prefab.GetComponent<MeleeWeapon>());
        }

        // The prefab is set only after dressing, so a throw above leaves it null and EnsureBuilt
        // marks the member failed.
        m.Prefab = prefab;

        Weapon weapon = prefab.GetComponent<Weapon>();
        Plugin.Log.LogInfo($"{m.PrefabName} prefab built from '{baseline.name}' (a {weapon.GetType().Name}, " +
            $"weaponName '{baseWeaponName}'), " + (weapon.requireBothHands ? "two-handed" : "one-handed") + ", " +
            "look: " + (look ?? "violet placeholder"));
    }

    /// <summary>
    /// The grenade the Lucky Rift copies, loaded from Resources: used only if it has a NetworkObject
    /// and an ItemBehaviour and is a DualLauncher in grenade mode.
    /// </summary>
    private static GameObject FindGrenade()
    {
        GameObject prefab = Resources.Load<GameObject>("RandomWeapons/" + GrenadeBase);
        if (prefab == null || prefab.GetComponent<NetworkObject>() == null || prefab.GetComponent<ItemBehaviour>() == null)
        {
            return null;
        }
        var dl = prefab.GetComponent<DualLauncher>();
        // Reads the private grenade field, and a DualLauncher not in grenade mode is rejected.
        if (dl == null || !Traverse.Create(dl).Field<bool>("grenade").Value) return null;
        return prefab;
    }

    /// <summary>
    /// The blade the Rift Blade copies, among the melee weapons in Resources: the first one-handed
    /// one named in <see cref="BladeBases"/>, else any one-handed one, else any.
    /// </summary>
    private static GameObject FindBlade()
    {
        GameObject[] all = Resources.LoadAll<GameObject>("RandomWeapons")
            .Where(g => g != null && g.GetComponent<Weapon>() is MeleeWeapon &&
                        g.GetComponent<ItemBehaviour>() != null && g.GetComponent<NetworkObject>() != null).ToArray();
        Plugin.Log.LogInfo("Rift Blade: the game's blades: " + string.Join(", ",
            all.Select(b => b.name + (b.GetComponent<Weapon>().requireBothHands ? " (two-handed)" : ""))));
        // The order of BladeBases is the preference, and a listed name that is two-handed is
        // passed over.
        foreach (string name in BladeBases)
        {
            GameObject found = all.FirstOrDefault(b => b.name == name && !b.GetComponent<Weapon>().requireBothHands);
            if (found != null) return found;
        }
        // With no melee weapon at all this is null, and Build logs that and gives up.
        return all.FirstOrDefault(b => !b.GetComponent<Weapon>().requireBothHands) ?? all.FirstOrDefault();
    }

    private static Transform Holder()
    {
        if (_holder == null)
        {
            // DontDestroyOnLoad keeps the prefabs across scene loads. The hide flags keep the
            // holder out of the hierarchy and out of saved scenes.
            _holder = new GameObject("RiftPrefabHolder") { hideFlags = HideFlags.HideAndDontSave };
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        return _holder.transform;
    }

    private static GameObject _holder;
    private static NetworkManager _registeredWith;

    // ---------- Nothing ----------

    /// <summary>
    /// An object under the inactive holder, created on first use, that destroys itself once it
    /// becomes active.
    /// </summary>
    internal static GameObject Nothing
    {
        get
        {
            // Unity's null check is also true after the object was destroyed, so the object is
            // made again in that case.
            if (_nothing == null)
            {
                _nothing = new GameObject("RiftNothing");
                _nothing.transform.SetParent(Holder(), false);
                _nothing.AddComponent<SelfRemove>();
            }
            return _nothing;
        }
    }

    private sealed class SelfRemove : MonoBehaviour
    {
        /// <summary>
        /// Awake runs the first time the object is active in the hierarchy. Under the inactive
        /// holder it stays, and an active copy made elsewhere removes itself at once.
        /// </summary>
        private void Awake() => UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>
/// Adds the Rift weapons to SpawnerManager's weapon lists after it has built them.
/// </summary>
[HarmonyPatch(typeof(SpawnerManager), nameof(SpawnerManager.PopulateAllWeapons))]
internal static class RiftPopulateAllWeaponsPatch
{
    /// <summary>
    /// Low priority runs this after postfixes of normal priority, so the Rift weapons are appended
    /// after anything those add.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Postfix() => RiftFamily.AddToWeaponLists();
}
