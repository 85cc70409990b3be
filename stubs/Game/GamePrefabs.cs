// Stand-in for the game's authored prefabs, map scene and lobby menu: built in code, weapons registered for Resources (plain).
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using HeathenEngineering.PhysKit;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class GamePrefabs
{
    public static GameObject Player { get; private set; }
    public static readonly Dictionary<string, GameObject> Weapons = new Dictionary<string, GameObject>();
    private static Mesh cube;
    private static GameObject bulletHole, muzzleFlash, bloodDecal, hitMarker, explosion;

    // Builds every prefab once and registers the weapons as "RandomWeapons/<name>", the rest as "GamePrefabs/<name>".
    public static void RegisterAll()
    {
        if (Player != null) return;
        // Unity has no run-time call that names a layer, because its layer names come from the
        // project's tag and layer settings. This stub's LayerMask takes the names here so that the
        // numbers in GameLayers get them.
        foreach ((int layer, string name) in new[] { (GameLayers.Weapon, "Weapon"), (GameLayers.Player, "Player"), (GameLayers.OtherPlayersWeapon, "OtherPlayersWeapon"),
            (GameLayers.FirstPerson, "FirstPerson"), (GameLayers.PlayerHitbox, "PlayerHitbox"), (GameLayers.Ground, "Ground"), (GameLayers.LocalBody, "LocalBody") })
            LayerMask.SetLayerName(layer, name);
        cube = BoxMesh();
        bulletHole = Asset(Effect("BulletHole", true), "GamePrefabs/BulletHole");
        muzzleFlash = Asset(Effect("MuzzleFlash", false), "GamePrefabs/MuzzleFlash");
        bloodDecal = Asset(Effect("BloodDecal", false), "GamePrefabs/BloodDecal");
        explosion = Asset(Effect("Explosion", false), "GamePrefabs/Explosion");
        hitMarker = new GameObject("HitMarker", typeof(RectTransform));
        hitMarker.SetActive(false);
        hitMarker.AddComponent<Image>();
        Asset(hitMarker, "GamePrefabs/HitMarker");
        Player = Asset(BuildPlayer(), "GamePrefabs/Player");

        Prefab<Gun>("AR15", true, 1f, 0.1f); Prefab<Gun>("AK-K", true, 1.1f, 0.11f); Prefab<Gun>("HK_G11", true, 0.9f, 0.08f);
        Prefab<Gun>("SMG", false, 0.6f, 0.07f); Prefab<Gun>("Gun", false, 1f, 0.25f, true); Prefab<Gun>("Glock", false, 0.9f, 0.2f, true);
        Prefab<Gun>("Silenzzio", false, 1f, 0.3f, true); Prefab<Gun>("Revolver", false, 2f, 0.6f, true);
        Prefab<Shotgun>("Shotgun", true, 0.5f, 0.8f, true); Prefab<Minigun>("Minigun", true, 0.4f, 0.04f);
        Prefab<LargeRaycastGun>("M2000", true, 3f, 1.2f, true).ScopeAimWeapon = true;
        Prefab<BeamGun>("BeamGun", true, 2f, 0.05f); Prefab<ChargeGun>("ChargeRifle", true, 3f, 0.5f);
        Prefab<Taser>("Taser", false, 0.5f, 1f, true); Prefab<RepulsiveGun>("Repulsor", true, 0f, 0.8f, true);

        BumpGun bump = Prefab<BumpGun>("BumpGun", true, 0.3f, 0.6f, true);
        bump.bullet = Asset(Projectile<BumpBullet>("BumpBullet", 30f), "GamePrefabs/BumpBullet").GetComponent<BumpBullet>();
        foreach ((string name, bool twoHanded, float speed) in new[] { ("DF_Blister", true, 40f), ("Dispenser", true, 25f) })
        {
            DualLauncher launcher = Prefab<DualLauncher>(name, twoHanded, 1f, 0.25f, true);
            PredictedProjectile shell = Asset(Projectile<PredictedProjectile>(name + "Shell", speed), "GamePrefabs/" + name + "Shell").GetComponent<PredictedProjectile>();
            shell.explosionDecal = bloodDecal;
            launcher.Setup(shell, null, false);
        }
        DualLauncher grenades = Prefab<DualLauncher>("HandGrenade", false, 4f, 1f, true);
        grenades.Setup(null, Asset(Grenade(), "GamePrefabs/HandGrenadeProjectile").GetComponent<PhysicsGrenade>(), true);

        foreach ((string name, bool twoHanded, float damage) in new[] { ("Katana", false, 2.5f), ("Couperet", false, 2f), ("CurvedKnife", false, 1.5f), ("Stylus", false, 1f), ("BaseballBat", true, 2f) })
            Prefab<MeleeWeapon>(name, twoHanded, damage, 0.5f, true);

        WeaponHandSpawner mines = Prefab<WeaponHandSpawner>("APMine", false, 0f, 0.5f, true);
        mines.Setup(Asset(Trap<ProximityMine>("ProximityMine"), "GamePrefabs/ProximityMine"), Preview(mines.transform));
        mines.needsAmmo = true; mines.currentAmmo = 3;
        WeaponHandSpawner claymores = Prefab<WeaponHandSpawner>("Claymore", false, 0f, 0.5f, true);
        claymores.Setup(Asset(Trap<Claymore>("ClaymoreTrap"), "GamePrefabs/ClaymoreTrap"), Preview(claymores.transform));
        claymores.needsAmmo = true; claymores.currentAmmo = 2;

        PlaylistPreset playlist = new PlaylistPreset { name = "Classic", Name = "Classic", Maps = new[] { "Arena" } };
        Resources.Register("PlaylistPresets/Classic", playlist);
    }

    /// <summary>
    /// Each clip is mono at 44100 Hz with at least one sample. For example, 0.3 seconds gives 13230
    /// samples, and 0 seconds still gives 1. No sample data is ever set on it.
    /// </summary>
    public static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, Mathf.Max(1, (int)(seconds * 44100)), 1, 44100, false);

    private static GameObject Asset(GameObject go, string path)
    {
        // Unity's Resources has no call that adds an asset at run time; it only loads what lies in
        // a Resources folder of the built project. Here each object built in code is registered
        // under its path instead.
        Resources.Register(path, go);
        go.SetActive(true);
        return go;
    }

    private static Mesh BoxMesh()
    {
        Mesh mesh = new Mesh { name = "Box" };
        Vector3[] v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return mesh;
    }

    // A box; skinned to the body's bones when a root bone is given (a player's body parts).
    public static GameObject Part(string name, Transform parent, Vector3 localPosition, Vector3 size, Color colour, Transform rootBone = null)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.transform.localScale = size;
        Mesh box = cube ?? (cube = BoxMesh());
        Renderer renderer;
        if (rootBone == null)
        {
            go.AddComponent<MeshFilter>().sharedMesh = box;
            renderer = go.AddComponent<MeshRenderer>();
        }
        else
        {
            SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = box;
            skin.rootBone = rootBone;
            skin.localBounds = new Bounds(rootBone.InverseTransformPoint(go.transform.position), size);
            renderer = skin;
        }
        renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = name + "_Mat", color = colour };
        return go;
    }

    private static GameObject Inactive(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static GameObject Effect(string name, bool bulletHoleParts)
    {
        GameObject go = Inactive(name);
        ParticleSystem particles = go.AddComponent<ParticleSystem>();
        go.AddComponent<CFX_AutoDestructShuriken>();
        if (bulletHoleParts) Part("Decal", go.transform, Vector3.zero, new Vector3(0.05f, 0.05f, 0.005f), Color.black).AddComponent<WFX_BulletHoleDecal>();
        return go;
    }

    private static GameObject BuildPlayer()
    {
        GameObject go = Inactive("Player");
        go.tag = "Player";
        go.layer = GameLayers.Player;
        go.AddComponent<NetworkObject>();
        CharacterController cc = go.AddComponent<CharacterController>();
        cc.height = 2f; cc.radius = 0.5f; cc.center = new Vector3(0f, 1f, 0f);
        go.AddComponent<AudioSource>();
        go.AddComponent<CustomAddForce>();
        go.AddComponent<NetworkTransform>();
        Transform holder = new GameObject("CameraHolder").transform;
        holder.SetParent(go.transform, false);
        holder.localPosition = new Vector3(0f, 1.6f, 0.22f);
        GameObject eye = new GameObject("PlayerCamera");
        eye.transform.SetParent(holder, false);
        Camera main = eye.AddComponent<Camera>();
        main.fieldOfView = 90f;
        main.cullingMask = ~((1 << GameLayers.FirstPerson) | (1 << GameLayers.LocalBody));
        eye.AddComponent<AudioListener>();
        GameObject weaponView = new GameObject("WeaponCam");
        weaponView.transform.SetParent(eye.transform, false);
        Camera weaponCam = weaponView.AddComponent<Camera>();
        weaponCam.fieldOfView = 60f;
        weaponCam.cullingMask = 1 << GameLayers.FirstPerson;
        Transform right = new GameObject("RightHandMount").transform;
        right.SetParent(eye.transform, false);
        right.localPosition = new Vector3(0.25f, -0.25f, 0.5f);
        Transform left = new GameObject("LeftHandMount").transform;
        left.SetParent(eye.transform, false);
        left.localPosition = new Vector3(-0.25f, -0.25f, 0.5f);
        GameObject body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        List<HumanBone> bones = new List<HumanBone>();
        Transform Bone(string name, Transform parent, float x, float y)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, 0f);
            bones.Add(new HumanBone { boneName = name, humanName = name });
            return t;
        }
        Transform hips = Bone("Hips", body.transform, 0f, 0.9f), spine = Bone("Spine", hips, 0f, 0.1f), chest = Bone("Chest", spine, 0f, 0.2f);
        Transform neck = Bone("Neck", chest, 0f, 0.3f), head = Bone("Head", neck, 0f, 0.12f);
        foreach ((string side, float x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Transform arm = Bone(side + "UpperArm", Bone(side + "Shoulder", chest, 0.12f * x, 0.25f), 0.1f * x, 0f);
            Bone(side + "Hand", Bone(side + "LowerArm", arm, 0f, -0.28f), 0f, -0.25f);
            Bone(side + "Foot", Bone(side + "LowerLeg", Bone(side + "UpperLeg", hips, 0.15f * x, -0.05f), 0f, -0.4f), 0f, -0.4f);
        }
        body.AddComponent<Animator>().avatar = AvatarBuilder.BuildHumanAvatar(body, new HumanDescription { human = bones.ToArray() });
        GameObject torso = Part("Torso", chest, new Vector3(0f, -0.05f, 0f), new Vector3(0.6f, 0.8f, 0.35f), new Color(0.3f, 0.4f, 0.8f), hips);
        GameObject legLeft = Part("LegLeft", hips.Find("LeftUpperLeg"), new Vector3(0f, -0.4f, 0f), new Vector3(0.22f, 0.8f, 0.25f), new Color(0.2f, 0.2f, 0.3f), hips);
        GameObject legRight = Part("LegRight", hips.Find("RightUpperLeg"), new Vector3(0f, -0.4f, 0f), new Vector3(0.22f, 0.8f, 0.25f), new Color(0.2f, 0.2f, 0.3f), hips);
        GameObject headModel = Part("HeadModel", head, new Vector3(0f, 0.1f, 0f), new Vector3(0.32f, 0.32f, 0.32f), new Color(0.9f, 0.75f, 0.6f), hips);
        Transform hat = new GameObject("HatPosition").transform;
        hat.SetParent(headModel.transform, false);
        hat.localPosition = new Vector3(0f, 0.6f, 0f);
        Hitbox<SphereCollider>("Head_Col", go.transform, new Vector3(0f, 1.72f, 0f)).radius = 0.18f;
        Hitbox<SphereCollider>("Neck_1_Col", go.transform, new Vector3(0f, 1.5f, 0f)).radius = 0.1f;
        BoxCollider torsoBox = Hitbox<BoxCollider>("Spine_Col", go.transform, new Vector3(0f, 1.1f, 0f));
        torsoBox.size = new Vector3(0.6f, 0.75f, 0.35f);
        BoxCollider legsBox = Hitbox<BoxCollider>("Legs_Col", go.transform, new Vector3(0f, 0.4f, 0f));
        legsBox.size = new Vector3(0.5f, 0.8f, 0.3f);
        FirstPersonController fpc = go.AddComponent<FirstPersonController>();
        fpc.SetTaunts(new[] { Clip("Taunt0", 1f), Clip("Taunt1", 1f), Clip("Taunt2", 1.2f), Clip("Taunt3", 0.8f), Clip("Aboubi", 1.5f), Clip("Taunt5", 1f) });
        fpc.characterController = cc;
        fpc.playerCamera = main;
        fpc.playerCameraHolder = holder.gameObject;
        go.AddComponent<PlayerHealth>();
        go.AddComponent<PlayerValues>();
        PlayerPickup pickup = go.AddComponent<PlayerPickup>();
        pickup.pickupPositionBothHand = new[] { right };
        pickup.pickupPositionLeftHand = new[] { left };
        fpc.playerPickupScript = pickup;
        PlayerSetup setup = go.AddComponent<PlayerSetup>();
        setup.hatToWearPosition = hat;
        setup.SetParts(new[] { main, weaponCam }, new[] { torso, legLeft, legRight, headModel });
        return go;
    }

    private static T Hitbox<T>(string name, Transform parent, Vector3 at) where T : Collider
    {
        GameObject go = new GameObject(name);
        go.layer = GameLayers.PlayerHitbox;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go.AddComponent<T>();
    }

    private static T Prefab<T>(string name, bool twoHanded, float damage, float interval, bool onePress = false) where T : Weapon
    {
        GameObject go = Inactive(name);
        go.AddComponent<NetworkObject>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.drag = 2f;
        body.isKinematic = true;
        go.AddComponent<BoxCollider>().size = new Vector3(0.15f, 0.2f, twoHanded ? 0.9f : 0.4f);
        AudioSource audio = go.AddComponent<AudioSource>();
        Part("Model", go.transform, Vector3.zero, new Vector3(0.1f, 0.15f, twoHanded ? 0.8f : 0.35f), new Color(0.25f, 0.25f, 0.25f));
        Transform shoot = new GameObject("ShootPoint").transform;
        shoot.SetParent(go.transform, false);
        shoot.localPosition = new Vector3(0f, 0.03f, twoHanded ? 0.45f : 0.2f);
        shoot.gameObject.AddComponent<ShootPointObject>();
        Transform flash = new GameObject("FlashPoint").transform;
        flash.SetParent(shoot, false);
        flash.gameObject.AddComponent<FlashPointObject>();
        Transform gripRight = new GameObject("RightGrip").transform;
        gripRight.SetParent(go.transform, false);
        gripRight.gameObject.AddComponent<Grip>();
        Transform gripLeft = new GameObject("LeftGrip").transform;
        gripLeft.SetParent(go.transform, false);
        gripLeft.localPosition = new Vector3(0f, 0f, twoHanded ? 0.25f : 0f);
        gripLeft.gameObject.AddComponent<Grip>();
        ItemBehaviour item = go.AddComponent<ItemBehaviour>();
        item.weaponName = name.ToLowerInvariant().Replace('_', ' ');
        item.gripRight = gripRight;
        item.gripLeft = twoHanded ? gripLeft : null;
        T weapon = go.AddComponent<T>();
        weapon.damage = damage;
        weapon.timeBetweenFire = interval;
        weapon.requireBothHands = twoHanded;
        weapon.onePressShoot = onePress;
        weapon.shootPoint = shoot;
        weapon.muzzleFlashPoint = flash;
        weapon.audio = audio;
        weapon.fireClip = Clip(name + "_Fire", 0.3f);
        weapon.nobulletClip = Clip("NoBullet", 0.1f);
        weapon.headHitClip = Clip("HeadHit", 0.2f);
        weapon.bodyHitClip = Clip("BodyHit", 0.2f);
        weapon.bulletHole = bulletHole;
        weapon.muzzleFlash = muzzleFlash;
        weapon.bloodDecal = bloodDecal;
        weapon.hitMarker = hitMarker;
        weapon.defaultLayer = ~((1 << GameLayers.FirstPerson) | (1 << GameLayers.OtherPlayersWeapon) | (1 << GameLayers.Player));
        Weapons[name] = Asset(go, "RandomWeapons/" + name);
        return weapon;
    }

    private static GameObject Projectile<T>(string name, float speed) where T : FlyingProjectile
    {
        GameObject go = Inactive(name);
        Part("Model", go.transform, Vector3.zero, new Vector3(0.12f, 0.12f, 0.3f), new Color(1f, 0.5f, 0.1f));
        T shot = go.AddComponent<T>();
        shot.MOVE_RATE = shot._force = speed;
        shot.hitMask = ~((1 << GameLayers.FirstPerson) | (1 << GameLayers.OtherPlayersWeapon) | (1 << GameLayers.Player));
        return go;
    }

    private static GameObject Grenade()
    {
        GameObject go = Inactive("HandGrenadeProjectile");
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>().drag = 1.5f;
        go.AddComponent<SphereCollider>().radius = 0.08f;
        go.AddComponent<AudioSource>();
        go.AddComponent<BallisticPathFollow>();
        go.AddComponent<BallisticPathFollowSyncer>();
        Part("Model", go.transform, Vector3.zero, new Vector3(0.12f, 0.15f, 0.12f), new Color(0.2f, 0.35f, 0.2f));
        Part("BlastRadius", go.transform, Vector3.zero, Vector3.one * 8f, new Color(1f, 0f, 0f, 0.2f)).GetComponent<MeshRenderer>().sharedMaterial.name = "RadiusPreview";
        PhysicsGrenade grenade = go.AddComponent<PhysicsGrenade>();
        grenade.explosionVfx = explosion;
        grenade.explosionDecal = bloodDecal;
        return go;
    }

    private static GameObject Trap<T>(string name) where T : Explosive
    {
        GameObject go = Inactive(name);
        go.AddComponent<NetworkObject>();
        go.AddComponent<AudioSource>();
        Part("Model", go.transform, new Vector3(0f, 0.05f, 0f), new Vector3(0.3f, 0.1f, 0.3f), new Color(0.3f, 0.3f, 0.2f));
        SphereCollider zone = go.AddComponent<SphereCollider>();
        zone.isTrigger = true;
        zone.radius = 1f;
        T trap = go.AddComponent<T>();
        trap.explosionVfx = explosion;
        return go;
    }

    private static Transform Preview(Transform weapon)
    {
        GameObject preview = Part("PlacementPreview", weapon, Vector3.zero, new Vector3(0.3f, 0.05f, 0.3f), new Color(0f, 1f, 0f, 0.4f));
        preview.layer = GameLayers.FirstPerson;
        preview.transform.SetParent(null, true);
        preview.transform.SetParent(weapon, false);
        preview.SetActive(false);
        return preview.transform;
    }
}

// The plain map scene and the game's managers, lobby menu and HUD; players and rounds on top of them.
public static class GameScene
{
    public static GameObject Managers { get; private set; }

    // Builds the map and the managers in the active scene. Call after GamePrefabs.RegisterAll and with the network started.
    public static void Build(string mapName = "Arena")
    {
        GamePrefabs.RegisterAll();
        GameObject map = new GameObject(mapName);
        Block("Floor", map.transform, new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f), GameLayers.Ground);
        Block("WallNorth", map.transform, new Vector3(0f, 4f, 30f), new Vector3(60f, 8f, 1f), GameLayers.Ground);
        Block("WallSouth", map.transform, new Vector3(0f, 4f, -30f), new Vector3(60f, 8f, 1f), GameLayers.Ground);
        Block("WallEast", map.transform, new Vector3(30f, 4f, 0f), new Vector3(1f, 8f, 60f), GameLayers.Ground);
        Block("WallWest", map.transform, new Vector3(-30f, 4f, 0f), new Vector3(1f, 8f, 60f), GameLayers.Ground);
        Block("Pillar", map.transform, new Vector3(8f, 2f, -4f), new Vector3(2f, 4f, 2f), GameLayers.Ground);
        Block("Crate", map.transform, new Vector3(-8f, 1f, 6f), new Vector3(2f, 2f, 2f), GameLayers.Default).AddComponent<PhysicsProp>();
        Block("Glass", map.transform, new Vector3(0f, 1.5f, 12f), new Vector3(4f, 3f, 0.1f), GameLayers.Default).AddComponent<ShatterableGlass>();
        Block("Door", map.transform, new Vector3(-12f, 1.5f, -10f), new Vector3(2f, 3f, 0.2f), GameLayers.Default).AddComponent<Door>();
        Trigger("Killz", map.transform, new Vector3(0f, -40f, 0f), new Vector3(500f, 2f, 500f), "Killz");
        Trigger("Puddle", map.transform, new Vector3(-15f, 0.25f, 15f), new Vector3(3f, 0.5f, 3f), "Untagged").AddComponent<DamageZone>();
        Trigger("JumpPad", map.transform, new Vector3(15f, 0.25f, -15f), new Vector3(2f, 0.5f, 2f), "Untagged").AddComponent<JumpPad>();
        Teleporter a = Gate("TeleporterA", map.transform, new Vector3(20f, 1.5f, 25f), 180f);
        Teleporter b = Gate("TeleporterB", map.transform, new Vector3(-20f, 1.5f, -25f), 0f);
        a.teleportPoint = ExitOf(b, map.transform);
        b.teleportPoint = ExitOf(a, map.transform);
        Vector3[] spawns = { new Vector3(-10f, 0.1f, -10f), new Vector3(10f, 0.1f, 10f), new Vector3(-10f, 0.1f, 10f), new Vector3(10f, 0.1f, -10f) };
        for (int i = 0; i < spawns.Length; i++)
        {
            GameObject spawn = new GameObject("SpawnPoint" + i);
            spawn.transform.SetParent(map.transform, false);
            spawn.transform.SetPositionAndRotation(spawns[i], Quaternion.LookRotation(new Vector3(0f, 0f, -Mathf.Sign(spawns[i].z))));
            spawn.AddComponent<SpawnPoint>().teamId = i;
        }
        string[] items = { "AR15", "Shotgun", "Revolver", "APMine", "HandGrenade", "Katana" };
        for (int i = 0; i < items.Length; i++)
        {
            float angle = i * Mathf.PI * 2f / items.Length;
            GameObject spot = new GameObject("ItemSpawner" + i);
            spot.transform.SetParent(map.transform, false);
            spot.transform.position = new Vector3(Mathf.Cos(angle) * 6f, 0.1f, Mathf.Sin(angle) * 6f);
            spot.AddComponent<NetworkObject>();
            spot.AddComponent<ItemSpawner>().itemToSpawn = GamePrefabs.Weapons[items[i]];
        }
        GameObject dropper = new GameObject("WeaponDropper");
        dropper.transform.SetParent(map.transform, false);
        dropper.transform.position = new Vector3(0f, 0.1f, -18f);
        dropper.AddComponent<NetworkObject>();
        dropper.AddComponent<WeaponDropper>().itemsToSpawn = new[] { GamePrefabs.Weapons["SMG"], GamePrefabs.Weapons["M2000"], GamePrefabs.Weapons["Taser"] };

        Session(mapName);
        SteamLobby lobby = SteamLobby.Instance;
        lobby.MarkInMap(mapName);
        Managers = new GameObject("GameManagers");
        Managers.AddComponent<NetworkObject>();
        Managers.AddComponent<PauseManager>();
        Managers.AddComponent<ScoreManager>();
        Managers.AddComponent<GameManager>();
        Managers.AddComponent<SpawnerManager>();
        BuildHud();
        if (InstanceFinder.ServerManager != null && InstanceFinder.IsServer) InstanceFinder.ServerManager.Spawn(Managers);
        foreach (NetworkObject nob in map.GetComponentsInChildren<NetworkObject>())
            if (InstanceFinder.ServerManager != null && InstanceFinder.IsServer) InstanceFinder.ServerManager.Spawn(nob.gameObject);
        // Without a main menu before it, the lobby menu (Swapper window, Weapons & Gear) stands in this scene.
        if (Object.FindObjectOfType<WeaponRemapper>(true) == null) BuildLobbyMenu(lobby);
        SaveLoadSystem.Instance.Load();
    }

    // What the game keeps across scenes: settings, the lobby, saves, maps, progress and sounds.
    public static void Session(string mapName = "Arena")
    {
        if (SessionObject != null) return;
        GamePrefabs.RegisterAll();
        SessionObject = new GameObject("GameSession");
        Object.DontDestroyOnLoad(SessionObject);
        SessionObject.AddComponent<AudioSource>();
        SessionObject.AddComponent<SceneMotor>();
        SessionObject.AddComponent<Settings>();
        SessionObject.AddComponent<SoundManager>();
        SessionObject.AddComponent<MapsManager>().SetMaps(mapName);
        SessionObject.AddComponent<ProgressManager>().instances = new[] { new ProgressInstance { index = 0, xpToUnlock = 0, maps = new[] { mapName } } };
        SessionObject.AddComponent<SteamLobby>();
        SessionObject.AddComponent<SaveLoadSystem>();
    }

    public static GameObject SessionObject { get; private set; }

    // The main menu scene: the lobby's host settings with the Swapper window and Weapons & Gear; the save is loaded.
    public static void BuildMainMenu(string mapName = "Arena")
    {
        Session(mapName);
        PauseManager pause = new GameObject("PauseManager").AddComponent<PauseManager>();
        pause.inMainMenu = true;
        pause.genericMenuClip = GamePrefabs.Clip("MenuGeneric", 0.2f);
        pause.pressMenuClip = GamePrefabs.Clip("MenuPress", 0.1f);
        BuildLobbyMenu(SteamLobby.Instance);
        SaveLoadSystem.Instance.Load();
    }

    private static GameObject Block(string name, Transform parent, Vector3 at, Vector3 size, int layer)
    {
        GameObject go = GamePrefabs.Part(name, parent, at, size, new Color(0.6f, 0.6f, 0.6f));
        go.layer = layer;
        go.AddComponent<BoxCollider>();
        return go;
    }

    private static GameObject Trigger(string name, Transform parent, Vector3 at, Vector3 size, string tag)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.tag = tag;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        return go;
    }

    // A teleporter: its trigger with a flat window in it, facing along the yaw.
    private static Teleporter Gate(string name, Transform parent, Vector3 at, float yaw)
    {
        GameObject trigger = Trigger(name, parent, at, new Vector3(2f, 3f, 0.5f), "Teleport");
        trigger.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        GamePrefabs.Part(name + "_Window", trigger.transform, Vector3.zero, new Vector3(2f, 3f, 0.05f), new Color(0.2f, 0.8f, 1f, 0.6f));
        return trigger.AddComponent<Teleporter>();
    }

    private static Transform ExitOf(Teleporter gate, Transform parent)
    {
        Transform point = new GameObject(gate.name + "_Exit").transform;
        point.SetParent(parent, false);
        point.SetPositionAndRotation(gate.transform.position + gate.transform.forward * 2f + Vector3.down * 1.4f, gate.transform.rotation);
        return point;
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static TMP_Text Label(Transform parent, string text, float size = 24f)
    {
        TextMeshProUGUI label = Rect("Text", parent, Vector2.zero, new Vector2(200f, 40f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        return label;
    }

    private static Button NewButton(string name, Transform parent, Vector2 at, string text)
    {
        RectTransform rect = Rect(name, parent, at, new Vector2(220f, 50f));
        rect.gameObject.AddComponent<Image>();
        Button button = rect.gameObject.AddComponent<Button>();
        Label(rect, text);
        rect.gameObject.AddComponent<ButtonSizeTween>().customText = text;
        return button;
    }

    private static TMP_Dropdown Dropdown(string name, Transform parent, Vector2 at)
    {
        RectTransform rect = Rect(name, parent, at, new Vector2(300f, 40f));
        rect.gameObject.AddComponent<Image>();
        TMP_Dropdown dropdown = rect.gameObject.AddComponent<TMP_Dropdown>();
        dropdown.captionText = Label(rect, "");
        Rect("Arrow", rect, new Vector2(140f, 0f), new Vector2(20f, 20f)).gameObject.AddComponent<Image>();
        return dropdown;
    }

    private static Canvas NewCanvas(string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        Canvas canvas = go.AddComponent<Canvas>();
        go.AddComponent<CanvasScaler>();
        return canvas;
    }

    private static void BuildHud()
    {
        Canvas hud = NewCanvas("HUD");
        Rect("Crosshair", hud.transform, Vector2.zero, new Vector2(8f, 8f)).gameObject.AddComponent<Crosshair>();
        RectTransform health = Rect("Health", hud.transform, new Vector2(-800f, -450f), new Vector2(200f, 60f));
        TMP_Text text = Label(health, "100", 40f);
        health.gameObject.AddComponent<HealthTween>().SetText(text);
        PauseManager pause = PauseManager.Instance;
        pause.minimalistHealthText = text;
        pause.genericMenuClip = GamePrefabs.Clip("MenuGeneric", 0.2f);
        pause.pressMenuClip = GamePrefabs.Clip("MenuPress", 0.1f);
        pause.startMatchClip = GamePrefabs.Clip("StartMatch", 1f);
    }

    private static void BuildLobbyMenu(SteamLobby lobby)
    {
        Canvas menu = NewCanvas("LobbyMenu");
        RectTransform row = Rect("HostRow", menu.transform, new Vector2(0f, -300f), new Vector2(1600f, 300f));
        RectTransform area = Rect("HostSettings", row, Vector2.zero, new Vector2(1600f, 200f));
        RectTransform bar = Rect("ButtonBar", area, new Vector2(0f, -60f), new Vector2(1200f, 60f));
        Rect("RoundsBox", row, new Vector2(600f, 80f), new Vector2(200f, 40f)).gameObject.AddComponent<FirstToWinsText>();
        Toggle[] toggles = new Toggle[4];
        string[] names = { "MidMatchJoining", "EnemyOutline", "FriendlyFire", "RandomWeapons" };
        for (int i = 0; i < 4; i++)
        {
            RectTransform t = Rect(names[i] + "Toggle", area, new Vector2(-500f + i * 250f, 40f), new Vector2(220f, 40f));
            toggles[i] = t.gameObject.AddComponent<Toggle>();
            Label(t, names[i]);
        }
        lobby.midMatchJoiningToggle = toggles[0];
        lobby.enemyOutlineToggle = toggles[1];
        lobby.friendlyFireToggle = toggles[2];
        // The host's random weapons switch: the map's spawners then draw from the weapon pool.
        toggles[3].onValueChanged.AddListener(on => { if (SpawnerManager.Instance != null) SpawnerManager.Instance.sync___set_value_randomiseWeapons(on, true); });

        RectTransform window = Rect("SwapperWindow", menu.transform, Vector2.zero, new Vector2(1200f, 800f));
        window.gameObject.AddComponent<Image>();
        RectTransform presets = Rect("Presets", window, new Vector2(-450f, 0f), new Vector2(250f, 700f));
        RectTransform selectors = Rect("Selectors", window, new Vector2(0f, 0f), new Vector2(600f, 700f));
        RectTransform mapsColumn = Rect("Maps", window, new Vector2(450f, 0f), new Vector2(250f, 700f));
        RectTransform presetUi = Rect("PresetTemplate", presets, Vector2.zero, new Vector2(240f, 40f));
        WeaponRemapperPresetUI presetTemplate = presetUi.gameObject.AddComponent<WeaponRemapperPresetUI>();
        presetTemplate.inputField = presetUi.gameObject.AddComponent<TMP_InputField>();
        presetUi.gameObject.SetActive(false);
        RectTransform selectorRow = Rect("SelectorTemplate", selectors, Vector2.zero, new Vector2(600f, 44f));
        WeaponRemapperSelector selector = selectorRow.gameObject.AddComponent<WeaponRemapperSelector>();
        selector.oldWeaponDropDown = Dropdown("OldWeapon", selectorRow, new Vector2(-150f, 0f));
        selector.newWeaponDropDown = Dropdown("NewWeapon", selectorRow, new Vector2(150f, 0f));
        selector.deleteButton = NewButton("Delete", selectorRow, new Vector2(280f, 0f), "x");
        selectorRow.gameObject.AddComponent<ButtonSizeTween>();
        selectorRow.gameObject.SetActive(false);
        WeaponRemapper remapper = window.gameObject.AddComponent<WeaponRemapper>();
        window.gameObject.AddComponent<SaveableEntity>().id = "weapon-remapper";
        remapper.SetParts(presets, selectors, mapsColumn, selector, presetTemplate, Label(presets, "no preset"), Label(mapsColumn, "*"));
        remapper.helpScreen = Rect("Help", window, Vector2.zero, new Vector2(800f, 600f)).gameObject;
        remapper.helpScreen.SetActive(false);
        // Unity's UnityEvent has no run-time AddPersistentListener that takes a target and a
        // method name. Persistent listeners come from the Inspector or from the editor-only
        // UnityEventTools, which take delegates.
        NewButton("Close", presets, new Vector2(1000f, 370f), "Close").onClick.AddPersistentListener(window.gameObject, "SetActive", false);
        NewButton("NewPreset", presets, new Vector2(0f, 320f), "New preset").onClick.AddPersistentListener(remapper, "AddNewPreset");
        remapper.AddPreset(new WeaponRemapPreset { Name = "default" });
        window.gameObject.SetActive(false);

        Button swapper = NewButton("SwapperSettingsButton", bar, new Vector2(-400f, 0f), "Swapper Settings");
        CustomizeButton customize = swapper.gameObject.AddComponent<CustomizeButton>();
        customize.SetWindow(remapper);
        swapper.onClick.AddPersistentListener(customize, "Toggle");

        RectTransform weapons = Rect("WeaponsAndGear", menu.transform, new Vector2(0f, 300f), new Vector2(600f, 600f));
        if (SpawnerManager.AllWeapons == null) SpawnerManager.PopulateAllWeapons();
        foreach (GameObject prefab in SpawnerManager.AllWeapons)
        {
            WeaponRow weaponRow = Rect("Row " + prefab.name, weapons, Vector2.zero, new Vector2(580f, 30f)).gameObject.AddComponent<WeaponRow>();
            weaponRow.WeaponName = prefab.name;
            weaponRow.probabilityText = Label(weaponRow.transform, "");
            WeaponRandomizationMenu.AddRow(weaponRow);
        }
        weapons.gameObject.AddComponent<WeaponRandomizationMenu>();
    }

    // A connected player: its ClientInstance object (with PlayerManager), spawned for its connection.
    // Kept across scenes: adding a player id that is already connected hands back its ClientInstance.
    public static ClientInstance AddPlayer(NetworkConnection connection, int playerId, string playerName, int team = -1)
    {
        if (ClientInstance.playerInstances.TryGetValue(playerId, out ClientInstance known) && known != null) return known;
        GameObject go = new GameObject("ClientInstance " + playerId);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<NetworkObject>();
        ClientInstance client = go.AddComponent<ClientInstance>();
        go.AddComponent<PlayerManager>().playerPrefab = GamePrefabs.Player;
        if (InstanceFinder.ServerManager != null) InstanceFinder.ServerManager.Spawn(go, connection);
        client.AddNewPlayer(playerId, playerName);
        if (ScoreManager.Instance != null) ScoreManager.Instance.SetTeam(playerId, team >= 0 ? team : playerId);
        if (SteamLobby.Instance != null) SteamLobby.Instance.players.Add(new CSteamID(76561190000000000UL + (ulong)playerId));
        if (client.IsOwner) ClientInstance.Instance = client;
        return client;
    }

    // The host's lobby (host and guest listed) and a new Take with every connected player spawned.
    public static void OpenLobby(ulong lobbyId = 109775240000000001UL)
    {
        if (SteamLobby.Instance != null) SteamLobby.Instance.EnterLobby(lobbyId, SteamLobby.Instance.players.ToArray());
    }

    public static void StartRound()
    {
        WeaponRandomizationMenu.UpdateAllSpawnProbabilities();
        GameManager.Instance.StartRound();
    }
}
