// Stand-in for the game's weapons: the shared Weapon, hitscan guns, melee, launchers and the placeable spawner (plain).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

public class Weapon : NetworkBehaviour
{
    public float damage = 1f;
    public float headMultiplier = 2f;
    public float range = 300f;
    public float timeBetweenFire = 0.15f;
    public FirstPersonController playerController;
    public GameObject rootObject;
    public Camera cam;
    public bool inLeftHand, inRightHand, requireBothHands;
    public Transform shootPoint, muzzleFlashPoint;
    public GameObject bulletHole, hitMarker, bloodDecal, muzzleFlash;
    public AudioSource audio;
    public AudioClip fireClip, nobulletClip, bodyHitClip, headHitClip;
    public LayerMask defaultLayer = ~0;
    public bool akAnim, ScopeAimWeapon, needsAmmo, onePressShoot, reloadWeapon = true, burstGun, aimBurstGun, fireSlowDown, EjectVFX, changePitchOnShoot, makeBlood = true;
    public int currentAmmo = 30;
    public float duration = 0.15f;
    public int vibrato = 5;
    public InputAction fire1, fire2;
    [SerializeField] private Vector3 recoil = new Vector3(1f, 0f, 0f), animationPunch, foreArmAnimationPunch;
    protected float fireTimer;
    protected bool Fire1Held, Fire2Held, Fire1Pressed, Fire2Pressed;
    private bool fire1Was, fire2Was;
    private int readFrame = -1;
    private float shake, recoverPitch;

    protected static bool Down(InputAction action) => PlayerControls.Held(action);

    private void ReadButtons()
    {
        if (readFrame == Time.frameCount) return;
        readFrame = Time.frameCount;
        bool a = Down(fire1), b = Down(fire2);
        Fire1Pressed = a && !fire1Was;
        Fire2Pressed = b && !fire2Was;
        Fire1Held = fire1Was = a;
        Fire2Held = fire2Was = b;
    }

    public void OnPickedUp()
    {
        fire1 = playerController != null ? playerController.fire1 : null;
        fire2 = playerController != null ? playerController.fire2 : null;
        if (cam == null && playerController != null) cam = playerController.playerCamera;
    }

    public void WeaponUpdate()
    {
        if (fireTimer > 0f) fireTimer -= Time.deltaTime;
        if (shake > 0f) shake -= Time.deltaTime;
        if (playerController == null || !playerController.IsOwner) return;
        if (recoverPitch > 0f)
        {
            float back = Mathf.Min(recoverPitch, 10f * Time.deltaTime);
            playerController.rotationX += back;
            recoverPitch -= back;
        }
        ReadButtons();
        bool aiming = Fire2Held;
        playerController.isAiming = aiming;
        playerController.isScopeAiming = aiming && ScopeAimWeapon;
    }

    protected void UpdateAndFire()
    {
        WeaponUpdate();
        if (playerController == null || !playerController.IsOwner || fire1 == null) return;
        if (PauseManager.Instance != null && (PauseManager.Instance.pause || PauseManager.Instance.chatting)) return;
        bool wants = onePressShoot ? Fire1Pressed : Fire1Held;
        if (!wants || fireTimer > 0f || !playerController.sync___get_value_canMove() || (needsAmmo && currentAmmo <= 0)) return;
        fireTimer = timeBetweenFire;
        if (needsAmmo) currentAmmo--;
        Fire();
        WeaponAnimation();
    }

    protected virtual void Fire() { }

    public void WeaponAnimation()
    {
        if (playerController == null) return;
        playerController.rotationX -= recoil.x;
        recoverPitch += recoil.x;
        shake = duration;
        if (audio != null && fireClip != null) audio.PlayOneShot(fireClip);
    }

    public void CameraRevolverAnimation()
    {
        if (playerController == null) return;
        playerController.rotationX -= recoil.x * 2f;
        recoverPitch += recoil.x * 2f;
        shake = Mathf.Max(shake, duration);
    }

    protected Transform Eye() => cam != null ? cam.transform : playerController != null && playerController.playerCamera != null ? playerController.playerCamera.transform : transform;
    protected Vector3 Muzzle() => shootPoint != null ? shootPoint.position : transform.position;

    protected static PlayerHealth VictimOf(Collider col)
    {
        if (col == null) return null;
        Transform root = col.transform.root;
        return root.CompareTag("Player") && root.TryGetComponent(out PlayerHealth own) ? own : col.GetComponentInParent<PlayerHealth>();
    }

    // The nearest hit past the given distance that is not glass.
    protected static bool Past(RaycastHit[] along, float distance, out RaycastHit hit)
    {
        hit = default;
        foreach (RaycastHit h in along)
            if (h.distance > distance && h.collider.GetComponentInParent<ShatterableGlass>() == null && (hit.collider == null || h.distance < hit.distance)) hit = h;
        return hit.collider != null;
    }

    protected static bool IsHead(Collider col) => col != null && (col.name == "Head_Col" || col.name == "Neck_1_Col");

    [MethodImpl(MethodImplOptions.NoInlining)]
    // True when the hit is refused: a killed victim, oneself, or a teammate while friendly fire is off.
    public bool FriendlyFireCheck(PlayerHealth enemyHealth)
    {
        if (enemyHealth == null || enemyHealth.sync___get_value_isKilled()) return true;
        if (rootObject != null && enemyHealth.transform.root == rootObject.transform.root) return true;
        SteamLobby lobby = SteamLobby.Instance;
        if (lobby != null && lobby.friendlyFireToggle != null && lobby.friendlyFireToggle.isOn) return false;
        ScoreManager scores = ScoreManager.Instance;
        int me = ModeIdOf(rootObject), them = ModeIdOf(enemyHealth.gameObject);
        return scores != null && me >= 0 && them >= 0 && scores.GetTeamId(me) == scores.GetTeamId(them);
    }

    private static int ModeIdOf(GameObject body)
    {
        PlayerValues values = body != null ? body.GetComponent<PlayerValues>() : null;
        ClientInstance client = values != null ? values.sync___get_value_playerClient() : null;
        return client != null ? client.PlayerId : -1;
    }

    protected void Hurt(PlayerHealth victim, float amount, bool head, Vector3 direction)
    {
        if (victim == null) return;
        if (rootObject != null) victim.SetKiller(rootObject.transform);
        victim.RemoveHealth(amount);
        if (audio != null && (head ? headHitClip : bodyHitClip) != null) audio.PlayOneShot(head ? headHitClip : bodyHitClip);
    }

    protected void Impact(RaycastHit hit)
    {
        if (hit.collider == null) return;
        TriggerEnvironment(hit.collider.gameObject, hit.point, hit.normal);
        RpcLogic___SpawnVFX_3014520733(hit.point, hit.normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerEnvironment(GameObject obj, Vector3 point, Vector3 normal)
    {
        if (obj == null) return;
        ShatterableGlass glass = obj.GetComponentInParent<ShatterableGlass>();
        if (glass != null) glass.Shatter();
        Rigidbody body = obj.GetComponentInParent<Rigidbody>();
        if (body != null && !body.isKinematic && obj.GetComponentInParent<PhysicsProp>() != null) body.velocity -= normal * damage;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider col)
    {
        if (col == null || !col.CompareTag("Teleport") || transform.parent != null) return;
        Teleporter teleporter = col.GetComponent<Teleporter>();
        if (teleporter == null || teleporter.teleportPoint == null) return;
        Rigidbody body = GetComponent<Rigidbody>();
        transform.position = teleporter.teleportPoint.position;
        if (body != null) body.position = transform.position;
    }

    protected LineRenderer NewTrail()
    {
        GameObject go = new GameObject("BulletTrail");
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.startWidth = line.endWidth = 0.02f;
        Destroy(go, 0.1f);
        return line;
    }

    protected void PlaceBulletHole(Vector3 point, Vector3 normal)
    {
        if (bulletHole == null) return;
        GameObject hole = Instantiate(bulletHole, point + normal * 0.01f, Quaternion.LookRotation(normal));
        hole.SetActive(true);
        WFX_BulletHoleDecal decal = hole.GetComponentInChildren<WFX_BulletHoleDecal>(true);
        Destroy(hole, decal != null ? decal.lifetime : 10f);
    }

    protected void FlashMuzzle()
    {
        if (muzzleFlash == null) return;
        Transform at = muzzleFlashPoint != null ? muzzleFlashPoint : shootPoint != null ? shootPoint : transform;
        GameObject flash = Instantiate(muzzleFlash, at.position, at.rotation);
        flash.SetActive(true);
        Destroy(flash, 0.05f);
    }

    protected void SpawnBlood(RaycastHit wall)
    {
        if (bloodDecal == null || wall.collider == null) return;
        GameObject blood = Instantiate(bloodDecal, wall.point + wall.normal * 0.01f, Quaternion.LookRotation(wall.normal));
        blood.SetActive(true);
        Destroy(blood, 20f);
    }

    protected int EnvironmentMask => defaultLayer.value & ~(1 << GameLayers.PlayerHitbox);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void RpcLogic___SpawnBulletTrail_2936180311(Vector3 start, Vector3 end) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void RpcLogic___SpawnVFX_3014520733(Vector3 hitPoint, Vector3 normal) => PlaceBulletHole(hitPoint, normal);
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void RpcLogic___ShootObserversEffect_1012498340() => FlashMuzzle();
}

public class Gun : Weapon
{
    private PlayerHealth enemyHealth;

    private void Update() => UpdateAndFire();

    protected override void Fire()
    {
        Transform eye = Eye();
        ShootServer(eye.position, eye.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServer(Vector3 eye, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        Vector3 muzzle = Muzzle();
        Vector3 dir = direction, toMuzzle = muzzle - eye;
        // A barrel poking through a wall is stopped by it; otherwise the shot goes where the eye looks.
        if (!Physics.Raycast(eye, toMuzzle.normalized, out RaycastHit hit, toMuzzle.magnitude, defaultLayer.value)
            && !Physics.Raycast(eye, dir, out hit, range, defaultLayer.value)) { RpcLogic___SpawnBulletTrail_2936180311(muzzle, eye + dir * range); return; }
        // Glass breaks and lets the shot on: the hit is then the nearest thing past it among all that the shot meets.
        RaycastHit[] along = Physics.RaycastAll(eye, dir, range, defaultLayer.value);
        if (hit.collider.GetComponentInParent<ShatterableGlass>() != null && Past(along, hit.distance, out RaycastHit behind)) hit = behind;
        RpcLogic___SpawnBulletTrail_2936180311(muzzle, hit.point);
        enemyHealth = VictimOf(hit.collider);
        if (enemyHealth == null || FriendlyFireCheck(enemyHealth)) { Impact(hit); return; }
        bool head = IsHead(hit.collider);
        float force = damage;
        if (head) { force = damage * headMultiplier; if (Settings.Instance != null) Settings.Instance.IncreaseHeadshotsAmount(); }
        else if (Settings.Instance != null) Settings.Instance.IncreaseBodyshotsAmount();
        Hurt(enemyHealth, force, head, dir);
        if (makeBlood && Physics.Raycast(hit.point, dir, out RaycastHit wall, 3f, EnvironmentMask)) SpawnBlood(wall);
    }

    protected override void RpcLogic___SpawnBulletTrail_2936180311(Vector3 start, Vector3 end) { LineRenderer line = NewTrail(); line.SetPosition(0, start); line.SetPosition(1, end); }
    protected override void RpcLogic___SpawnVFX_3014520733(Vector3 hitPoint, Vector3 normal) => PlaceBulletHole(hitPoint, normal);
    protected override void RpcLogic___ShootObserversEffect_1012498340() => FlashMuzzle();
}

public class Shotgun : Weapon
{
    public int pellets = 8;
    public float spread = 0.06f;
    private PlayerHealth enemyHealth;

    private void Update() => UpdateAndFire();

    protected override void Fire()
    {
        Transform eye = Eye();
        ShootServer(eye.position, eye.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServer(Vector3 eye, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        Vector3 muzzle = Muzzle();
        for (int i = 0; i < pellets; i++)
        {
            Vector3 pellet = (direction + Random.insideUnitSphere * spread).normalized;
            Vector3 dir = pellet, toMuzzle = muzzle - eye;
            // A barrel poking through a wall is stopped by it; otherwise the shot goes where the eye looks.
            if (!Physics.Raycast(eye, toMuzzle.normalized, out RaycastHit hit, toMuzzle.magnitude, defaultLayer.value)
                && !Physics.Raycast(eye, dir, out hit, range, defaultLayer.value)) { RpcLogic___SpawnBulletTrail_2936180311(muzzle, eye + dir * range); continue; }
            // Glass breaks and lets the shot on: the hit is then the nearest thing past it among all that the shot meets.
            RaycastHit[] along = Physics.RaycastAll(eye, dir, range, defaultLayer.value);
            if (hit.collider.GetComponentInParent<ShatterableGlass>() != null && Past(along, hit.distance, out RaycastHit behind)) hit = behind;
            RpcLogic___SpawnBulletTrail_2936180311(muzzle, hit.point);
            enemyHealth = VictimOf(hit.collider);
            if (enemyHealth == null || FriendlyFireCheck(enemyHealth)) { Impact(hit); continue; }
            bool head = IsHead(hit.collider);
            float force = damage;
            if (head) { force = damage * headMultiplier; if (Settings.Instance != null) Settings.Instance.IncreaseHeadshotsAmount(); }
            else if (Settings.Instance != null) Settings.Instance.IncreaseBodyshotsAmount();
            Hurt(enemyHealth, force, head, dir);
            if (makeBlood && Physics.Raycast(hit.point, dir, out RaycastHit wall, 3f, EnvironmentMask)) SpawnBlood(wall);
        }
    }

    protected override void RpcLogic___SpawnBulletTrail_2936180311(Vector3 start, Vector3 end) { LineRenderer line = NewTrail(); line.SetPosition(0, start); line.SetPosition(1, end); }
    protected override void RpcLogic___SpawnVFX_3014520733(Vector3 hitPoint, Vector3 normal) => PlaceBulletHole(hitPoint, normal);
    protected override void RpcLogic___ShootObserversEffect_1012498340() => FlashMuzzle();
}

public class Minigun : Weapon
{
    public float spinUp = 0.5f;
    private float spun;

    private void Update()
    {
        spun = Fire1Held ? spun + Time.deltaTime : 0f;
        if (spun >= spinUp) UpdateAndFire(); else WeaponUpdate();
    }

    protected override void Fire()
    {
        Transform eye = Eye();
        ShootServer(eye.position, (eye.forward + Random.insideUnitSphere * 0.02f).normalized);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServer(Vector3 eye, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        Vector3 muzzle = Muzzle();
        Vector3 dir = direction, toMuzzle = muzzle - eye;
        // A barrel poking through a wall is stopped by it; otherwise the shot goes where the eye looks.
        if (!Physics.Raycast(eye, toMuzzle.normalized, out RaycastHit hit, toMuzzle.magnitude, defaultLayer.value)
            && !Physics.Raycast(eye, dir, out hit, range, defaultLayer.value)) { RpcLogic___SpawnBulletTrail_2936180311(muzzle, eye + dir * range); return; }
        // Glass breaks and lets the shot on: the hit is then the nearest thing past it among all that the shot meets.
        RaycastHit[] along = Physics.RaycastAll(eye, dir, range, defaultLayer.value);
        if (hit.collider.GetComponentInParent<ShatterableGlass>() != null && Past(along, hit.distance, out RaycastHit behind)) hit = behind;
        RpcLogic___SpawnBulletTrail_2936180311(muzzle, hit.point);
        PlayerHealth victim = VictimOf(hit.collider);
        if (victim == null || FriendlyFireCheck(victim)) { Impact(hit); return; }
        Hurt(victim, IsHead(hit.collider) ? damage * headMultiplier : damage, IsHead(hit.collider), dir);
        if (makeBlood && Physics.Raycast(hit.point, dir, out RaycastHit wall, 3f, EnvironmentMask)) SpawnBlood(wall);
    }

    protected override void RpcLogic___SpawnBulletTrail_2936180311(Vector3 start, Vector3 end) { LineRenderer line = NewTrail(); line.SetPosition(0, start); line.SetPosition(1, end); }
    protected override void RpcLogic___SpawnVFX_3014520733(Vector3 hitPoint, Vector3 normal) => PlaceBulletHole(hitPoint, normal);
    protected override void RpcLogic___ShootObserversEffect_1012498340() => FlashMuzzle();
}

public class LargeRaycastGun : Weapon
{
    public float boxWidth = 0.6f;
    public bool boxShot;
    private PlayerHealth enemyHealth;

    private void Update() => UpdateAndFire();

    protected override void Fire()
    {
        Transform eye = Eye();
        bool clear = Physics.Raycast(eye.position, eye.forward, out RaycastHit aim, range, defaultLayer.value);
        if (boxShot) ShootServerBox(eye.position, eye.forward, clear ? aim.distance : range);
        else ShootServer(eye.position, eye.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServer(Vector3 eye, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        Vector3 muzzle = Muzzle();
        Vector3 dir = direction, toMuzzle = muzzle - eye;
        // A barrel poking through a wall is stopped by it; otherwise the shot goes where the eye looks.
        if (!Physics.Raycast(eye, toMuzzle.normalized, out RaycastHit hit, toMuzzle.magnitude, defaultLayer.value)
            && !Physics.Raycast(eye, dir, out hit, range, defaultLayer.value)) { RpcLogic___SpawnBulletTrail_2936180311(muzzle, eye + dir * range); return; }
        // Glass breaks and lets the shot on: the hit is then the nearest thing past it among all that the shot meets.
        RaycastHit[] along = Physics.RaycastAll(eye, dir, range, defaultLayer.value);
        if (hit.collider.GetComponentInParent<ShatterableGlass>() != null && Past(along, hit.distance, out RaycastHit behind)) hit = behind;
        RpcLogic___SpawnBulletTrail_2936180311(muzzle, hit.point);
        foreach (RaycastHit through in Physics.RaycastAll(eye, dir, hit.distance, 1 << GameLayers.PlayerHitbox))
        {
            PlayerHealth passed = VictimOf(through.collider);
            if (passed != null && passed != VictimOf(hit.collider) && !FriendlyFireCheck(passed)) Hurt(passed, damage, false, dir);
        }
        enemyHealth = VictimOf(hit.collider);
        if (enemyHealth == null || FriendlyFireCheck(enemyHealth)) { Impact(hit); return; }
        bool head = IsHead(hit.collider);
        float force = damage;
        if (head) { force = damage * headMultiplier; if (Settings.Instance != null) Settings.Instance.IncreaseHeadshotsAmount(); }
        else if (Settings.Instance != null) Settings.Instance.IncreaseBodyshotsAmount();
        Hurt(enemyHealth, force, head, dir);
        if (makeBlood && Physics.Raycast(hit.point, dir, out RaycastHit wall, 3f, EnvironmentMask)) SpawnBlood(wall);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServerBox(Vector3 eye, Vector3 direction, float length)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        Vector3 centre = eye + direction * (length * 0.5f);
        Collider[] inside = Physics.OverlapBox(centre, new Vector3(boxWidth * 0.5f, boxWidth * 0.5f, length * 0.5f), Quaternion.LookRotation(direction), defaultLayer.value);
        HashSet<PlayerHealth> done = new HashSet<PlayerHealth>();
        foreach (Collider col in inside)
        {
            enemyHealth = VictimOf(col);
            if (enemyHealth == null || !done.Add(enemyHealth) || FriendlyFireCheck(enemyHealth)) continue;
            bool head = IsHead(col);
            float force = damage;
            if (head) { force = damage * headMultiplier; if (Settings.Instance != null) Settings.Instance.IncreaseHeadshotsAmount(); }
            else if (Settings.Instance != null) Settings.Instance.IncreaseBodyshotsAmount();
            Hurt(enemyHealth, force, head, direction);
        }
        RpcLogic___SpawnBulletTrail_2936180311(Muzzle(), eye + direction * length);
    }

    protected override void RpcLogic___SpawnBulletTrail_2936180311(Vector3 start, Vector3 end) { LineRenderer line = NewTrail(); line.SetPosition(0, start); line.SetPosition(1, end); }
    protected override void RpcLogic___SpawnVFX_3014520733(Vector3 hitPoint, Vector3 normal) => PlaceBulletHole(hitPoint, normal);
    protected override void RpcLogic___ShootObserversEffect_1012498340() => FlashMuzzle();
}

public class BeamGun : Weapon
{
    private void Update() => UpdateAndFire();

    protected override void Fire()
    {
        Transform eye = Eye();
        ShootServer(eye.position, eye.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServer(Vector3 eye, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        Vector3 muzzle = Muzzle();
        Vector3 dir = direction, toMuzzle = muzzle - eye;
        // A barrel poking through a wall is stopped by it; otherwise the shot goes where the eye looks.
        if (!Physics.Raycast(eye, toMuzzle.normalized, out RaycastHit hit, toMuzzle.magnitude, defaultLayer.value)
            && !Physics.Raycast(eye, dir, out hit, range, defaultLayer.value)) { RpcLogic___SpawnBulletTrail_2936180311(muzzle, eye + dir * range); return; }
        // Glass breaks and lets the shot on: the hit is then the nearest thing past it among all that the shot meets.
        RaycastHit[] along = Physics.RaycastAll(eye, dir, range, defaultLayer.value);
        if (hit.collider.GetComponentInParent<ShatterableGlass>() != null && Past(along, hit.distance, out RaycastHit behind)) hit = behind;
        RpcLogic___SpawnBulletTrail_2936180311(muzzle, hit.point);
        PlayerHealth victim = VictimOf(hit.collider);
        if (victim == null || FriendlyFireCheck(victim)) { Impact(hit); return; }
        Hurt(victim, damage * Time.deltaTime / Mathf.Max(0.01f, timeBetweenFire), false, dir);
        if (makeBlood && Physics.Raycast(hit.point, dir, out RaycastHit wall, 3f, EnvironmentMask)) SpawnBlood(wall);
    }

    protected override void RpcLogic___SpawnBulletTrail_2936180311(Vector3 start, Vector3 end) { LineRenderer line = NewTrail(); line.SetPosition(0, start); line.SetPosition(1, end); }
    protected override void RpcLogic___SpawnVFX_3014520733(Vector3 hitPoint, Vector3 normal) => PlaceBulletHole(hitPoint, normal);
    protected override void RpcLogic___ShootObserversEffect_1012498340() => FlashMuzzle();
}

public class ChargeGun : Weapon
{
    public float chargeTime = 1f;
    private float charge;

    private void Update()
    {
        WeaponUpdate();
        if (fire1 == null || playerController == null || !playerController.IsOwner) return;
        if (Fire1Held) { charge = Mathf.Min(chargeTime, charge + Time.deltaTime); return; }
        if (charge <= 0f) return;
        Transform eye = Eye();
        ShootServer(eye.position, eye.forward);
        WeaponAnimation();
        charge = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServer(Vector3 eye, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        float share = chargeTime > 0f ? Mathf.Clamp01(charge / chargeTime) : 1f;
        Vector3 muzzle = Muzzle();
        Vector3 dir = direction, toMuzzle = muzzle - eye;
        // A barrel poking through a wall is stopped by it; otherwise the shot goes where the eye looks.
        if (!Physics.Raycast(eye, toMuzzle.normalized, out RaycastHit hit, toMuzzle.magnitude, defaultLayer.value)
            && !Physics.Raycast(eye, dir, out hit, range, defaultLayer.value)) { RpcLogic___SpawnBulletTrail_2936180311(muzzle, eye + dir * range); return; }
        // Glass breaks and lets the shot on: the hit is then the nearest thing past it among all that the shot meets.
        RaycastHit[] along = Physics.RaycastAll(eye, dir, range, defaultLayer.value);
        if (hit.collider.GetComponentInParent<ShatterableGlass>() != null && Past(along, hit.distance, out RaycastHit behind)) hit = behind;
        RpcLogic___SpawnBulletTrail_2936180311(muzzle, hit.point);
        PlayerHealth victim = VictimOf(hit.collider);
        if (victim == null || FriendlyFireCheck(victim)) { Impact(hit); return; }
        Hurt(victim, damage * share * (IsHead(hit.collider) ? headMultiplier : 1f), IsHead(hit.collider), dir);
        if (makeBlood && Physics.Raycast(hit.point, dir, out RaycastHit wall, 3f, EnvironmentMask)) SpawnBlood(wall);
    }

    protected override void RpcLogic___SpawnBulletTrail_2936180311(Vector3 start, Vector3 end) { LineRenderer line = NewTrail(); line.SetPosition(0, start); line.SetPosition(1, end); }
    protected override void RpcLogic___SpawnVFX_3014520733(Vector3 hitPoint, Vector3 normal) => PlaceBulletHole(hitPoint, normal);
    protected override void RpcLogic___ShootObserversEffect_1012498340() => FlashMuzzle();
}

public class Taser : Weapon
{
    public float reach = 6f, stunSeconds = 2f;

    private void Update() => UpdateAndFire();

    protected override void Fire()
    {
        Transform eye = Eye();
        ShootServer(eye.position, eye.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServer(Vector3 eye, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        Collider[] inside = Physics.OverlapBox(eye + direction * (reach * 0.5f), new Vector3(0.4f, 0.4f, reach * 0.5f), Quaternion.LookRotation(direction), defaultLayer.value);
        HashSet<PlayerHealth> done = new HashSet<PlayerHealth>();
        foreach (Collider col in inside)
        {
            PlayerHealth victim = VictimOf(col);
            if (victim == null || !done.Add(victim) || FriendlyFireCheck(victim)) continue;
            Hurt(victim, damage, false, direction);
            FirstPersonController body = victim.GetComponent<FirstPersonController>();
            if (body != null) StartCoroutine(Stun(body));
        }
    }

    private System.Collections.IEnumerator Stun(FirstPersonController body)
    {
        body.sync___set_value_canMove(false, true);
        yield return new WaitForSeconds(stunSeconds);
        if (body != null) body.sync___set_value_canMove(true, true);
    }
}

public class RepulsiveGun : Weapon
{
    public float reach = 8f, push = 15f;

    private void Update() => UpdateAndFire();

    protected override void Fire()
    {
        Transform eye = Eye();
        ShootServer(eye.position, eye.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootServer(Vector3 eye, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        Collider[] inside = Physics.OverlapBox(eye + direction * (reach * 0.5f), new Vector3(1f, 1f, reach * 0.5f), Quaternion.LookRotation(direction), defaultLayer.value);
        HashSet<Transform> done = new HashSet<Transform>();
        foreach (Collider col in inside)
        {
            Transform root = col.transform.root;
            if (rootObject != null && root == rootObject.transform.root || !done.Add(root)) continue;
            FirstPersonController body = root.GetComponent<FirstPersonController>();
            if (body != null) { body.BForce(direction, push, true, false, 5f, false); continue; }
            Rigidbody rb = col.attachedRigidbody;
            if (rb != null && !rb.isKinematic) rb.velocity += direction * push;
        }
    }
}

public class MeleeWeapon : Weapon
{
    public float reach = 2f, bumpForce = 6f;
    [SerializeField] private float baseAttackDamage = 2f, secondAttackDamage = 3f;
    private bool secondAttackPlaying;

    private void Update()
    {
        WeaponUpdate();
        if (playerController == null || !playerController.IsOwner || fireTimer > 0f) return;
        bool first = Fire1Pressed, second = Fire2Pressed;
        if (!first && !second) return;
        secondAttackPlaying = second;
        fireTimer = timeBetweenFire;
        TriggerAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerAttack()
    {
        Transform eye = Eye();
        WeaponAnimation();
        Vector3 centre = eye.position + eye.forward * (reach * 0.5f);
        Collider best = null;
        foreach (Collider col in Physics.OverlapSphere(centre, reach * 0.5f, defaultLayer.value))
        {
            PlayerHealth victim = VictimOf(col);
            if (victim == null || FriendlyFireCheck(victim)) continue;
            if (best == null || (col.bounds.center - centre).sqrMagnitude < (best.bounds.center - centre).sqrMagnitude) best = col;
        }
        if (best != null) HitServer(VictimOf(best), secondAttackPlaying && IsHead(best));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitServer(PlayerHealth enemyHealth, bool head)
    {
        float amount = secondAttackPlaying ? secondAttackDamage : baseAttackDamage;
        float force = amount;
        if (head) { force = amount * headMultiplier; if (Settings.Instance != null) Settings.Instance.IncreaseHeadshotsAmount(); }
        else if (Settings.Instance != null) Settings.Instance.IncreaseBodyshotsAmount();
        Hurt(enemyHealth, force, head, Eye().forward);
        BumpPlayerServer(bumpForce, enemyHealth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BumpPlayerServer(float force, PlayerHealth ph)
    {
        if (ph == null || force <= 0f) return;
        FirstPersonController body = ph.GetComponent<FirstPersonController>();
        if (body != null) body.BForce(Eye().forward, force, false, false, 5f, false);
    }
}

public class DualLauncher : Weapon
{
    [System.Serializable]
    public class Throw
    {
        public Component template;
        public float speed = 15f;
    }

    public float launchForce = 25f, fuse = 3f;
    [SerializeField] private PredictedProjectile _projectile;
    [SerializeField] private bool grenade, obus, shrapnel, bubble;
    [SerializeField] private Throw trickShot = new Throw();

    public void Setup(PredictedProjectile projectile, Component thrown, bool isGrenade)
    {
        _projectile = projectile;
        trickShot.template = thrown;
        grenade = isGrenade;
    }

    private void Update() => UpdateAndFire();

    protected override void Fire()
    {
        Transform eye = Eye();
        Shoot(Muzzle(), eye.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Vector3 from, Vector3 direction)
    {
        RpcLogic___ShootObserversEffect_1012498340();
        if (grenade && trickShot.template != null)
        {
            GameObject thrown = Instantiate(trickShot.template.gameObject, from, Quaternion.LookRotation(direction));
            thrown.SetActive(true);
            if (InstanceFinder.ServerManager != null) InstanceFinder.ServerManager.Spawn(thrown, Owner);
            PhysicsGrenade physics = thrown.GetComponent<PhysicsGrenade>();
            if (physics != null) physics.Initialize(rootObject, gameObject, trickShot.speed, fuse);
            Rigidbody rb = thrown.GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = false; rb.velocity = direction * trickShot.speed; }
            return;
        }
        if (_projectile == null) return;
        PredictedProjectile shot = Instantiate(_projectile, from, Quaternion.LookRotation(direction));
        shot.gameObject.SetActive(true);
        shot.Launch(rootObject, direction, IsOwner, launchForce);
    }

    protected override void RpcLogic___ShootObserversEffect_1012498340() => FlashMuzzle();
}

public class BumpGun : Weapon
{
    public BumpBullet bullet;

    private void Update() => UpdateAndFire();

    protected override void Fire()
    {
        if (bullet == null) return;
        Transform eye = Eye();
        BumpBullet shot = Instantiate(bullet, Muzzle(), Quaternion.LookRotation(eye.forward));
        shot.gameObject.SetActive(true);
        shot.Launch(rootObject, eye.forward, IsOwner, 0f);
    }
}

public class WeaponHandSpawner : Weapon
{
    [SerializeField] private LayerMask landLayer = (1 << GameLayers.Ground) | 1;
    [SerializeField] private Transform previewObject;
    [SerializeField] private float maxInteractionDistance = 5f;
    [SerializeField] private GameObject objToSpawn;
    private bool canPlace;
    private Vector3 position;
    private Vector3 normal = Vector3.up;

    public void Setup(GameObject toSpawn, Transform preview) { objToSpawn = toSpawn; previewObject = preview; }

    private void Update()
    {
        WeaponUpdate();
        if (playerController == null || !playerController.IsOwner) { if (previewObject != null) previewObject.gameObject.SetActive(false); return; }
        HandlePlacement();
        if (canPlace && Fire1Pressed && fireTimer <= 0f && (!needsAmmo || currentAmmo > 0))
        {
            fireTimer = timeBetweenFire;
            if (needsAmmo) currentAmmo--;
            PlaceServer(position, normal);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandlePlacement()
    {
        Transform eye = Eye();
        canPlace = false;
        RaycastHit hit;
        bool found = Physics.Raycast(eye.position, eye.forward, out hit, maxInteractionDistance, landLayer.value);
        if (found && Vector3.Dot(hit.normal, Vector3.up) < 0.7f)
            found = Physics.Raycast(hit.point + hit.normal * 0.3f, Vector3.down, out hit, 2f, landLayer.value);
        if (!found)
            found = Physics.Raycast(eye.position + eye.forward * maxInteractionDistance, Vector3.down, out hit, 2f, landLayer.value);
        if (found)
        {
            position = hit.point;
            normal = hit.normal;
            canPlace = Physics.RaycastAll(hit.point + hit.normal * 0.05f, hit.normal, 0.3f, ~landLayer.value).Length == 0;
        }
        if (previewObject == null) return;
        previewObject.gameObject.SetActive(canPlace);
        if (canPlace) previewObject.SetPositionAndRotation(position, Quaternion.FromToRotation(Vector3.up, normal));
    }

    public void PlaceServer(Vector3 at, Vector3 up)
    {
        if (objToSpawn == null) return;
        GameObject placed = Instantiate(objToSpawn, at, Quaternion.FromToRotation(Vector3.up, up));
        placed.SetActive(true);
        if (InstanceFinder.ServerManager != null) InstanceFinder.ServerManager.Spawn(placed, Owner);
        foreach (ProximityMine mine in placed.GetComponentsInChildren<ProximityMine>(true)) mine.SetShooter(rootObject);
        foreach (Claymore claymore in placed.GetComponentsInChildren<Claymore>(true)) claymore.SetShooter(rootObject);
    }
}
