using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using HeathenEngineering.PhysKit;
using UnityEngine;

namespace PortalGun;

/// <summary>
/// The Lucky Rift. Where its grenade goes off it opens a crack of the Rift, and while the crack
/// is open it spits out three guns or grenades at random, then seals shut.
///
/// The crack is Rift glass with energy cracks on it, and the contents are ordinary game objects,
/// so the host's existing spawn and pickup code carries them.
/// </summary>
internal static class LuckyRift
{
    static bool IsServer
    {
        get
        {
            NetworkManager nm = InstanceFinder.NetworkManager;
            return nm != null && nm.IsServer;
        }
    }

    /// <summary>Open cracks, one per Lucky Rift gun that has fired since the round began.</summary>
    static readonly List<LuckyRiftHole> Open = new List<LuckyRiftHole>();

    /// <summary>
    /// Everything the Lucky Rift has spat out that nobody has picked up yet. The rule is that it
    /// all despawns when the round ends: a gun from one round lying where a match never looked is
    /// not a prize. These are the host's copies, so the host removes them.
    /// </summary>
    static readonly List<GameObject> Loot = new List<GameObject>();

    public const int Items = 3;
    public const float FirstItem = 0.4f;
    public const float ItemGap = 0.8f;
    public const float SealAfterLast = 0.4f;
    public const float GrenadeChance = 0.125f;
    /// <summary>
    /// How long a thrown grenade is alive before it pops. It goes off on its own rather than when
    /// it is shot, so the fuse, not how it is fired, is what makes this a grenade and not a prop.
    /// </summary>
    public const float GrenadeFuse = 1.5f;

    /// <summary>
    /// Debug: every chance roll comes out a grenade, so seeing one does not take many rolls.
    /// </summary>
    internal static bool ForceGrenades;

    /// <summary>
    /// How far either side of the hit a surface still counts. Generous: missing the wall by a
    /// hair is not a reason to float a crack in mid-air.
    /// </summary>
    public const float SurfaceReach = 1f;

    /// <summary>Size of the crack.</summary>
    public const float Radius = 0.4f;

    /// <summary>How hard an item is thrown out of the crack.</summary>
    const float Fling = 1.15f;

    public static void AfterInitialize(PhysicsGrenade grenade, GameObject gun)
    {
        if (!RiftItem.Is(gun, RiftKind.LuckyRift)) return;

        // A LuckyRiftCharge on the grenade is what tells the explosion handler to open a crack.
        if (grenade.GetComponent<LuckyRiftCharge>() != null) return;
        // The marker makes a second Initialize on the same grenade skip all of this.
        grenade.gameObject.AddComponent<LuckyRiftCharge>();

        if (RiftLooks.Dress(grenade.gameObject, RiftKind.LuckyRift) is { } restyle)
            Plugin.Log.LogInfo("Lucky Rift thrown, dressed late: " + restyle);

        // Switch the grenade's own blast off: no body hits, no frag, no stun, no blood, no
        // effects and no strength.
        Traverse t = new Traverse(grenade);
        // Fields are set by name. If one is missing this throws, and the postfix logs it. The
        // marker is already on by then, so the crack still opens, with whatever blast settings
        // were not yet switched off.
        t.Field("bodyLayer").SetValue((LayerMask)0);
        t.Field("fragGrenade").SetValue(false);
        t.Field("stunGrenade").SetValue(false);
        t.Field("makeBlood").SetValue(false);
        t.Field("explosionVfx").SetValue(RiftFamily.Nothing);
        t.Field("explosionDecal").SetValue(RiftFamily.Nothing);
        t.Field("minStrength").SetValue(0f);
        t.Field("maxStrength").SetValue(0f);

        // The grenade's explosion sound is the usual loud bang.
        AudioSource sound = grenade.GetComponent<AudioSource>();
        // A null clip silences the bang. The crack plays its own open sound.
        if (sound != null) sound.clip = null;
    }

    public static void AfterExplosion(PhysicsGrenade grenade, Vector3 position)
    {
        if (grenade.GetComponent<LuckyRiftCharge>() == null) return;

        // The thrower's root goes to the hole, which needs it to give a spat-out grenade its
        // owner.
        GameObject root = Traverse.Create(grenade).Field<GameObject>("_rootObject").Value;
        NetworkConnection owner = grenade.Owner;

        FindSurface(position, out Vector3 point, out Vector3 normal, out Transform surface);

        GameObject go = new GameObject("LuckyRift");
        LuckyRiftHole hole = go.AddComponent<LuckyRiftHole>();
        hole.Begin(point, normal, surface, root, owner);

        Open.Add(hole);
        Plugin.Log.LogInfo(
            $"Lucky Rift opened at {point:F1}, normal {normal:F2}, " +
            $"{(surface != null ? "on " + surface.name : "in mid-air")}" +
            (IsServer ? " (host decides what comes out)" : ""));
    }

    /// <summary>
    /// Where the thing actually went off. A grenade that goes off in open air near a surface
    /// puts its crack on the closest solid surface within reach; with none, the crack stays where
    /// the grenade was, facing up.
    /// </summary>
    static void FindSurface(Vector3 position, out Vector3 point, out Vector3 normal, out Transform surface)
    {
        point = position;
        normal = Vector3.up;
        surface = null;

        int solid = PortalPlacement.SolidMask(null);
        float best = float.PositiveInfinity;

        // Straight down first, then up and the four horizontals, then the four downward
        // diagonals. The closest hit wins.
        Vector3[] directions =
        {
            Vector3.down,
            Vector3.up, Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
            (Vector3.down + Vector3.forward).normalized, (Vector3.down + Vector3.back).normalized,
            (Vector3.down + Vector3.left).normalized, (Vector3.down + Vector3.right).normalized,
        };
        foreach (Vector3 direction in directions)
        {
            // Triggers are ignored and only the solid mask within SurfaceReach (1 m) counts.
            if (!Physics.Raycast(position, direction, out RaycastHit hit, SurfaceReach, solid,
                QueryTriggerInteraction.Ignore))
                continue;

            // The crack goes on the level, not on a player.
            if (hit.collider.GetComponentInParent<PlayerHealth>() != null) continue;

            // A body that moves takes the crack with it, which feels wrong on a wall.
            if (hit.rigidbody != null) continue;

            // Greater-or-equal keeps the earlier direction on a tie, so straight down wins an
            // equal distance.
            if (hit.distance >= best) continue;
            best = hit.distance;
            point = hit.point;
            normal = hit.normal;
            surface = hit.collider.transform;
        }
    }

    /// <summary>
    /// Debug: open a Rift crack where the local player is looking, without the gun.
    /// CONSOLE: lucky X
    /// The local player's own object is what the hole is anchored to.
    /// </summary>
    public static string DebugOpen()
    {
        FirstPersonController local = GameAccess.LocalPlayer();
        Camera cam = local != null ? local.playerCamera : null;
        if (cam == null) return "error: no local player";

        int mask = PortalPlacement.SolidMask(null);
        Vector3 eye = cam.transform.position;
        if (!Physics.Raycast(eye, cam.transform.forward, out RaycastHit hit, 12f, mask, QueryTriggerInteraction.Ignore))
            return "error: aim at a surface within 12 m";

        GameObject go = new GameObject("LuckyRift");
        LuckyRiftHole hole = go.AddComponent<LuckyRiftHole>();
        NetworkObject netObject = local.GetComponent<NetworkObject>();
        // Without a NetworkObject the owner is null, and every roll for this hole gives a weapon.
        hole.Begin(hit.point, hit.normal, hit.collider.transform, local.gameObject,
            netObject != null ? netObject.Owner : null);
        Open.Add(hole);
        return $"ok Lucky Rift at {hit.point:F1}, normal {hit.normal:F2}";
    }

    /// <summary>
    /// The host's side of what comes out. Remote clients see the weapons appear, because they
    /// appear on the network.
    /// </summary>
    internal static void HostEject(int index, Vector3 point, Vector3 normal, GameObject root,
        NetworkConnection owner)
    {
        NetworkManager nm = InstanceFinder.NetworkManager;
        if (nm == null || !nm.IsServer) return;
        // The round is resetting, which despawns everything this round owns. Spawning now is
        // what produces the half a weapon it then deletes.
        if (PauseManager.BetweenRounds) return;

        // Jitter lies in the surface plane, so it turns the throw sideways without pushing it into
        // the wall.
        Vector3 jitter = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, normal) * 0.35f;
        // On anything steeper than about 45° (|normal.y| < 0.7), a little lift is added so items
        // arc up off a wall instead of flying out flat.
        Vector3 outward = (normal + jitter + (Mathf.Abs(normal.y) < 0.7f ? Vector3.up * 0.35f : Vector3.zero)).normalized;
        Vector3 at = point + normal * 0.3f;

        // One roll per thing: a live grenade at GrenadeChance, a weapon otherwise, and a weapon
        // as well when the grenade cannot be spawned.
        if ((ForceGrenades || UnityEngine.Random.value < GrenadeChance) && root != null &&
            owner != null && owner.IsActive
            && TrySpawnGrenade(nm, at, outward * 7f, root, owner))
        {
            Plugin.Log.LogInfo($"Lucky Rift: thing {index + 1} is a live grenade ({GrenadeFuse:F1} s fuse)");
            return;
        }

        GameObject weapon = RandomWeapon();
        if (weapon == null)
        {
            Plugin.Log.LogWarning("Lucky Rift: no spawnable weapon to spit out");
            return;
        }

        GameObject go = UnityEngine.Object.Instantiate(weapon, at,
            Quaternion.LookRotation(Vector3.Cross(outward, UnityEngine.Random.onUnitSphere).normalized, outward));
        nm.ServerManager.Spawn(go);
        go.GetComponent<ItemBehaviour>()?.DispenserDrop(outward * Fling);
        // Only weapons are tracked for round-end despawn. A grenade is left to go off on its fuse.
        Loot.Add(go);
        Plugin.Log.LogInfo($"Lucky Rift: thing {index + 1} is a {weapon.name}");
    }

    /// <summary>A random gun from whatever this round has spawnable.</summary>
    static GameObject RandomWeapon()
    {
        var weapons = new List<GameObject>();
        var any = new List<GameObject>();
        foreach (var entry in SpawnerManager.NameToWeaponDict)
        {
            GameObject prefab = entry.Value;
            if (prefab == null) continue;
            if (prefab.GetComponent<ItemBehaviour>() == null) continue;
            if (prefab.GetComponent<NetworkObject>() == null) continue;
            if (PortalGunFamily.IsFamily(prefab.name, out _)) continue;
            if (RiftFamily.IsFamily(prefab)) continue;
            // Several keys can map to one prefab. Only the entry keyed by the prefab's own name
            // counts, so an aliased gun is not picked more often.
            if (entry.Key != prefab.name) continue; // only count each prefab once

            // If nothing in the round is spawnable at all, spawnability is not a reason to stop,
            // so remember the broader list and use it if the spawnable one comes up empty.
            if (!any.Contains(prefab)) any.Add(prefab);

            WeaponData data;
            // A weapon with no info entry, or no info table at all, counts as spawnable. Only an
            // explicit IsSpawnable of false leaves it out.
            if (SpawnerManager.weaponInfo != null &&
                SpawnerManager.weaponInfo.TryGetValue(entry.Key, out data) && !data.IsSpawnable)
                continue;
            if (!weapons.Contains(prefab)) weapons.Add(prefab);
        }
        List<GameObject> pool = weapons.Count > 0 ? weapons : any;
        // Range with ints excludes the top, so every index 0..Count-1 can come up. Null here makes
        // HostEject log a warning and spit nothing.
        return pool.Count < 1 ? null : pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// Spits out a real grenade rather than a weapon: the gun's own projectile, initialized with
    /// the fuse and sent along a one-step ballistic path in the given direction.
    /// </summary>
    static bool TrySpawnGrenade(NetworkManager nm, Vector3 at, Vector3 velocity,
        GameObject root, NetworkConnection owner)
    {
        try
        {
            GameObject prefab = GrenadeTemplate();
            if (prefab == null) return false;

            GameObject go = UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.LookRotation(velocity));
            // Spawned first with the shooter's connection as owner, and only then initialized and
            // shot, so those calls act on a spawned object.
            nm.ServerManager.Spawn(go, owner);

            go.GetComponent<PhysicsGrenade>().Initialize(root, null, 0f, GrenadeFuse);

            // One step along that line is the entire trajectory.
            trickShotData shot = new trickShotData();
            shot.forward = velocity.normalized;
            shot.speed = velocity.magnitude;
            shot.radius = 0.1f;
            shot.prediction = new BallisticPath[]
            {
                new BallisticPath { steps = new[] { new Step(at, velocity, 0f) } },
            };

            go.GetComponent<BallisticPathFollowSyncer>()
                .Shoot(shot, UnityEngine.Random.Range(0, int.MaxValue));
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Lucky Rift: could not spit out a live grenade, a weapon comes out instead: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Null until MakeProjectile has run, and until then every grenade roll falls back to a weapon.
    /// </summary>
    static GameObject _handGrenadeTemplate;

    static GameObject GrenadeTemplate() => _handGrenadeTemplate;

    /// <summary>
    /// Debug: logs every component of the grenade template and of the Lucky Rift's own prefab,
    /// with the state and material of each renderer.
    /// </summary>
    internal static string DumpTemplate()
    {
        GameObject grenade = GrenadeTemplate();
        if (grenade == null) return "error: no grenade template";

        int parts = 0;
        var components = new List<Component>(grenade.GetComponentsInChildren<Component>(true));
        GameObject luckyRiftPrefab = RiftFamily.Prefab(RiftKind.LuckyRift);
        if (luckyRiftPrefab != null) components.AddRange(luckyRiftPrefab.GetComponentsInChildren<Component>(true));
        foreach (Component c in components)
        {
            if (c is Transform) continue;
            string on = c is Renderer rc
                ? $" enabled {rc.enabled} active {rc.gameObject.activeSelf} mat {(rc.sharedMaterial != null ? rc.sharedMaterial.name : "-")} shader {(rc.sharedMaterial != null ? rc.sharedMaterial.shader.name : "-")} scale {rc.transform.lossyScale}"
                : "";
            Plugin.Log.LogInfo($"grenade part: {c.gameObject.name} {c.GetType().Name}{on}");
            parts++;
        }
        return $"ok {parts} components in the log";
    }

    /// <summary>
    /// The gun's own copy of its projectile, which its TrickShot fires in place of the original
    /// template.
    /// </summary>
    internal static GameObject Projectile { get; private set; }

    internal static string MakeProjectile(GameObject luckyRift, Transform holder)
    {
        DualLauncher dual = luckyRift.GetComponent<DualLauncher>();
        object shot = dual != null ? new Traverse(dual).Field("trickShot").GetValue() : null;
        if (shot == null) return "no TrickShot";

        Traverse tTemplate = new Traverse(shot).Field("template");
        Component template = tTemplate.GetValue() as Component;
        if (template is null) return "no projectile template";

        // The original template is what a grenade spat out of the crack is made from.
        _handGrenadeTemplate = template.gameObject;

        GameObject projectile = UnityEngine.Object.Instantiate(template.gameObject, holder);
        projectile.name = "LuckyRiftProjectile";

        // The blast radius the grenade draws while it flies is turned off.
        int hidden = 0;
        foreach (Renderer r in projectile.GetComponentsInChildren<Renderer>(true))
        {
            if (r.sharedMaterial == null) continue;
            if (r.sharedMaterial.name.IndexOf("Radius", StringComparison.OrdinalIgnoreCase) < 0) continue;
            r.enabled = false;
            hidden++;
        }

        string looked = RiftLooks.Dress(projectile, RiftKind.LuckyRift);

        // The TrickShot now fires the copy. The component is looked up by the template's own type,
        // so the field keeps the type it expects.
        tTemplate.SetValue(projectile.GetComponent(template.GetType()));
        Projectile = projectile;
        // A null from Dress is reported as the Hand Grenade look.
        return $"own projectile ({hidden} blast radius renderer(s) off, {looked ?? "Hand Grenade look"})";
    }

    internal static void Closed(LuckyRiftHole hole) => Open.Remove(hole);

    /// <summary>
    /// Everything goes when the round does: open cracks are destroyed, and on the host every
    /// weapon nobody picked up is despawned. Clients do not keep what the host despawned, so no
    /// clients-only Destroy is needed for that part.
    /// </summary>
    public static void ClearAll()
    {
        // Destroy takes effect at the end of the frame. Each hole's OnDestroy then removes itself
        // from the already cleared list, which finds nothing.
        foreach (LuckyRiftHole hole in Open.ToArray())
            if (hole != null) UnityEngine.Object.Destroy(hole.gameObject);
        Open.Clear();

        if (IsServer)
        {
            // FishNet despawn reaches the clients, and it is the right way: the client's copies
            // go with it rather than being left to be destroyed later.
            NetworkManager nm = InstanceFinder.NetworkManager;
            int gone = 0;
            foreach (GameObject go in Loot)
            {
                if (go == null) continue;
                // Not one somebody is holding.
                ItemBehaviour item = go.GetComponent<ItemBehaviour>();
                NetworkObject netObject = go.GetComponent<NetworkObject>();
                // A held weapon has a root and stays with its holder.
                if (item == null || item.rootObject != null) continue;
                // Anything already despawned is skipped, so nothing is despawned twice.
                if (netObject == null || !netObject.IsSpawned) continue;
                nm.ServerManager.Despawn(go);
                gone++;
            }
            if (gone > 0) Plugin.Log.LogInfo($"Lucky Rift: {gone} weapon(s) nobody picked up despawned");
        }
        // On clients Loot is always empty, because only the host adds to it.
        Loot.Clear();
    }
}

/// <summary>
/// The crack itself: Rift glass with energy cracks on it. It opens, spits out its three things,
/// and closes again.
///
/// The look plays on everyone's side, decided locally from where their own grenade went off;
/// what comes out of it is the host's business.
/// </summary>
internal sealed class LuckyRiftHole : MonoBehaviour
{
    const float OpenTime = 0.18f;
    const float SealTime = 0.2f;

    NetworkConnection _owner;
    GameObject _root;
    Vector3 _normal;
    Transform _surface;
    float _born;
    int _ejected;
    bool _sealing;
    float _sealStart;

    Transform _disc;
    readonly List<Crack> _rim = new List<Crack>();
    readonly List<List<Vector3>> _rimPoints = new List<List<Vector3>>();
    const int RimCracks = 7;
    float _rimNext;

    /// <summary>
    /// With three items 0.8 s apart starting at 0.4 s, the last one comes out at 2.0 s, sealing
    /// starts at 2.4 s and the hole is gone at 2.6 s.
    /// </summary>
    float LastItemAt => LuckyRift.FirstItem + (LuckyRift.Items - 1) * LuckyRift.ItemGap;

    /// <param name="point">Where the grenade hit.</param>
    /// <param name="normal">The surface's normal there. Up when it is open air.</param>
    /// <param name="surface">What it hit. Null in mid-air, which is still a crack.</param>
    public void Begin(Vector3 point, Vector3 normal, Transform surface, GameObject root, NetworkConnection owner)
    {
        // A near-zero normal would give LookRotation nothing to face, so it falls back to up.
        _normal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
        _surface = surface;
        _root = root;
        _owner = owner;
        _born = Time.time;

        // On a floor or ceiling (|y| of 0.9 or more), up projected onto the plane is almost zero,
        // so forward is used for the roll axis.
        Vector3 up = Mathf.Abs(_normal.y) < 0.9f ? Vector3.up : Vector3.forward;
        Vector3 tangent = Vector3.ProjectOnPlane(up, _normal).normalized;
        // Lifted 12 mm along the normal so the disc draws in front of the surface rather than
        // inside it.
        transform.SetPositionAndRotation(point + _normal * 0.012f, Quaternion.LookRotation(_normal, tangent));

        // The Rift's own hole at the crack's radius.
        _disc = RiftLook.Hole(transform, LuckyRift.Radius, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
        _disc.localScale = Vector3.one * 0.01f;

        for (int i = 0; i < RimCracks; i++)
        {
            _rim.Add(new Crack(transform, 0.03f, RiftFamily.Violet));
            _rimPoints.Add(new List<Vector3>());
        }

        CrackleBurst.Spawn(transform.position, _normal, RiftFamily.Violet,
            count: 8, minAngle: 20f, maxAngle: 80f, minLength: 0.3f, maxLength: 0.7f, width: 0.035f, life: 0.35f);
        RiftLook.Sound(transform.position, RiftLook.SoundKind.Open);
    }

    void Update()
    {
        float t = Time.time - _born;

        if (!_sealing)
        {
            // Glowing in, with a small flicker while it is open.
            float grow = Mathf.Clamp01(t / OpenTime);
            // Ease-out: halfway through OpenTime the disc is already at 0.75 of full size.
            grow = 1f - (1f - grow) * (1f - grow);
            // ±4% wobble at 17 rad/s, about 2.7 pulses a second.
            float flicker = 1f + 0.04f * Mathf.Sin(t * 17f);
            _disc.localScale = Vector3.one * Mathf.Max(0.01f, grow * flicker);
            // The energy cracks ride in over the same open, reformed every few frames.
            if (Time.time >= _rimNext) ReformRim(grow);

            // A while and not an if, so a long frame that passes two slots still ejects both, and
            // each index goes out exactly once. The slots are at 0.4, 1.2 and 2.0 s.
            while (_ejected < LuckyRift.Items && t >= LuckyRift.FirstItem + _ejected * LuckyRift.ItemGap)
            {
                Eject(_ejected);
                _ejected++;
            }

            if (t >= LastItemAt + LuckyRift.SealAfterLast)
            { _sealing = true; _sealStart = Time.time; }
            return;
        }

        float u = Mathf.Clamp01((Time.time - _sealStart) / SealTime);
        // Shrinks as 1 - u², slow at first. Scale never drops below 0.01.
        _disc.localScale = Vector3.one * Mathf.Max(0.01f, 1f - u * u);
        for (int i = 0; i < _rim.Count; i++)
            _rim[i].Show(_rimPoints[i], 1f, 1f - u);
        if (u >= 1f) Seal();
    }

    /// <summary>
    /// The rim cracks spaced evenly round the mouth, each with a little angular jitter so the rim
    /// is not marked off into equal parts. Their length and brightness wander each time, and they
    /// grow with the mouth.
    /// </summary>
    void ReformRim(float grow)
    {
        // Rim shapes are redrawn every 40 to 80 ms, not every frame.
        _rimNext = Time.time + UnityEngine.Random.Range(0.04f, 0.08f);
        for (int i = 0; i < _rim.Count; i++)
        {
            // Each crack stays in its own slot, jittered by up to 0.3 of a slot. With 7 cracks a
            // slot is about 51°, so that is about ±15°.
            float a = (i + UnityEngine.Random.Range(-0.3f, 0.3f)) / _rim.Count * Mathf.PI * 2f;
            Vector3 out_ = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            Vector3 at = out_ * LuckyRift.Radius * grow * 0.92f;
            // Local z is the surface normal, so each crack leans slightly off the surface.
            Vector3 toward = (out_ + new Vector3(0f, 0f, 0.15f)).normalized;

            EnergyCracks.Wavy(_rimPoints[i], at, toward,
                UnityEngine.Random.Range(0.12f, 0.3f) * grow, 0.035f);
            _rim[i].Show(_rimPoints[i], 1f, UnityEngine.Random.Range(0.6f, 1f));
        }
    }

    void Eject(int index)
    {
        // The burst is at the hole itself.
        CrackleBurst.Spawn(transform.position + _normal * 0.05f, _normal, RiftFamily.Violet,
            count: 6, minAngle: 5f, maxAngle: 45f, minLength: 0.3f, maxLength: 0.6f, width: 0.03f, life: 0.3f);
        RiftLook.Sound(transform.position, RiftLook.SoundKind.Eject);
        // Every peer runs this, since the hole lives on every peer. Only the host spawns anything,
        // and a slot is used up even when the host skips it or nothing spawns.
        LuckyRift.HostEject(index, transform.position, _normal, _root, _owner);
    }

    void Seal()
    {
        // On a surface the crack fizzles out like a portal; in mid-air it only crackles.
        if (_surface != null)
            PortalFizzle.Spawn(transform.position, _normal, RiftFamily.Violet, plain: false);
        else
            CrackleBurst.Spawn(transform.position, _normal, RiftFamily.Violet,
                count: 6, minAngle: 0f, maxAngle: 180f, minLength: 0.15f, maxLength: 0.35f, width: 0.025f, life: 0.3f);
        RiftLook.Sound(transform.position, RiftLook.SoundKind.Seal);
        UnityEngine.Object.Destroy(gameObject);
    }

    void OnDestroy() => LuckyRift.Closed(this);
}

/// <summary>
/// Marks a grenade thrown by a Lucky Rift gun and switches its blast off once it is initialized.
/// </summary>
[HarmonyPatch]
static class LuckyRiftInitializePatch
{
    /// <summary>
    /// Matched by name prefix. If no method matches, First throws and the patch is not applied.
    /// </summary>
    static MethodBase TargetMethod() =>
        AccessTools.GetDeclaredMethods(typeof(PhysicsGrenade))
                   .First(m => m.Name.StartsWith("RpcLogic___Initialize_"));

    /// <summary>
    /// Harmony binds gun by the target's parameter name, so the name must stay as it is.
    /// </summary>
    static void Postfix(PhysicsGrenade __instance, GameObject gun)
    {
        // Errors are logged and swallowed so the game's own initialize still completes.
        try { LuckyRift.AfterInitialize(__instance, gun); }
        catch (Exception ex) { Plugin.Log.LogError("Lucky Rift: could not switch a grenade's blast off: " + ex); }
    }
}

/// <summary>
/// Opens the Rift crack where a Lucky Rift grenade goes off.
/// </summary>
[HarmonyPatch]
static class LuckyRiftExplosionPatch
{
    static MethodBase TargetMethod() =>
        AccessTools.GetDeclaredMethods(typeof(PhysicsGrenade))
                   .First(m => m.Name.StartsWith("RpcLogic___HandleExplosion_"));

    /// <summary>
    /// Harmony binds position by the target's parameter name, so the name must stay as it is.
    /// </summary>
    static void Postfix(PhysicsGrenade __instance, Vector3 position)
    {
        try { LuckyRift.AfterExplosion(__instance, position); }
        catch (Exception ex) { Plugin.Log.LogError("Lucky Rift: could not open the Rift: " + ex); }
    }
}
