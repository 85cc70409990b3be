// Stand-in for the game's projectiles, grenades, shells and traps: flight, fuses, triggers and blasts (plain).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using HeathenEngineering.PhysKit;
using UnityEngine;

public abstract class FlyingProjectile : MonoBehaviour
{
    public Vector3 _direction = Vector3.forward;
    public float MOVE_RATE = 40f, _force = 40f, radius = 0.15f, damage = 1f, gravity = 9.81f, lifetime = 8f;
    public bool usePhysics, useGravity, isOwner = true;
    public Vector3 lastPosition;
    public GameObject _rootObject;
    public LayerMask hitMask = ~0;
    protected float age;

    public void Launch(GameObject shooter, Vector3 direction, bool owner, float force)
    {
        _rootObject = shooter;
        _direction = direction.normalized;
        isOwner = owner;
        if (force > 0f) _force = force;
        lastPosition = transform.position;
    }

    protected int EnvironmentMask => hitMask.value & ~(1 << GameLayers.PlayerHitbox);

    protected static PlayerHealth Victim(Collider col)
    {
        if (col == null) return null;
        Transform root = col.transform.root;
        return root.CompareTag("Player") && root.TryGetComponent(out PlayerHealth own) ? own : col.GetComponentInParent<PlayerHealth>();
    }

    protected bool IsShooter(Collider col) => _rootObject != null && col.transform.root == _rootObject.transform.root;

    protected void Damage(PlayerHealth victim, float amount)
    {
        if (victim == null || amount <= 0f) return;
        if (_rootObject != null) victim.SetKiller(_rootObject.transform);
        victim.RemoveHealth(amount);
    }

    protected bool Step(out RaycastHit hit)
    {
        hit = default;
        age += Time.deltaTime;
        if (age > lifetime) { Destroy(gameObject); return false; }
        float speed = usePhysics ? _force : MOVE_RATE;
        if (useGravity && speed > 0f) _direction = (_direction * speed + Vector3.down * gravity * Time.deltaTime) / speed;
        lastPosition = transform.position;
        Vector3 move = _direction * speed * Time.deltaTime;
        foreach (RaycastHit h in Physics.RaycastAll(lastPosition, move.normalized, move.magnitude + radius, hitMask.value))
            if (!IsShooter(h.collider) && !h.collider.isTrigger && (hit.collider == null || h.distance < hit.distance)) hit = h;
        if (hit.collider != null) { transform.position = hit.point; return true; }
        transform.position = lastPosition + move;
        if (move.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(move);
        return false;
    }
}

public class PredictedProjectile : FlyingProjectile
{
    public float explosionRadius = 3f, splashDamage = 2f, pushForce = 8f;
    public GameObject explosionDecal;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Step(out RaycastHit hit)) HandleCollision(hit.point, hit.normal, hit.collider);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleCollision(Vector3 point, Vector3 normal, Collider other)
    {
        HashSet<PlayerHealth> hurt = new HashSet<PlayerHealth>();
        foreach (Collider col in Physics.OverlapSphere(point, radius + 0.1f, hitMask.value))
        {
            PlayerHealth direct = Victim(col);
            if (direct != null && hurt.Add(direct)) Damage(direct, damage);
        }
        foreach (Collider col in Physics.OverlapSphere(point, explosionRadius, hitMask.value))
        {
            PlayerHealth near = Victim(col);
            if (near == null || !hurt.Add(near)) continue;
            Vector3 to = col.bounds.center - point;
            if (Physics.Raycast(point + normal * 0.05f, to.normalized, out RaycastHit block, to.magnitude, EnvironmentMask) && Victim(block.collider) != near) continue;
            Damage(near, splashDamage * Mathf.Clamp01(1f - to.magnitude / explosionRadius));
        }
        foreach (Collider col in Physics.OverlapSphere(point, explosionRadius, hitMask.value))
        {
            Rigidbody rb = col.attachedRigidbody;
            if (rb != null && !rb.isKinematic) rb.velocity += (rb.position - point).normalized * pushForce;
        }
        if (explosionDecal != null && Physics.Raycast(point + normal * 0.2f, -normal, out RaycastHit ground, 0.5f, EnvironmentMask))
        {
            GameObject decal = Instantiate(explosionDecal, ground.point + ground.normal * 0.01f, Quaternion.LookRotation(ground.normal));
            decal.SetActive(true);
            Destroy(decal, 20f);
        }
        Destroy(gameObject);
    }
}

public class RebondBalle : FlyingProjectile
{
    public int bounces = 3;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Step(out RaycastHit hit)) HandleCollision(hit.point, hit.normal, hit.collider);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleCollision(Vector3 point, Vector3 normal, Collider other)
    {
        foreach (Collider col in Physics.OverlapSphere(point, radius + 0.1f, hitMask.value))
        {
            PlayerHealth victim = Victim(col);
            if (victim == null || IsShooter(col)) continue;
            Damage(victim, damage);
            Destroy(gameObject);
            return;
        }
        if (bounces-- <= 0) { Destroy(gameObject); return; }
        _direction = Vector3.Reflect(_direction, normal);
        if (Physics.Raycast(point + normal * 0.01f, _direction.normalized, out RaycastHit wedged, radius * 2f, EnvironmentMask)) { Destroy(gameObject); return; }
        transform.position = point + normal * (radius + 0.01f);
    }
}

public class BumpBullet : FlyingProjectile
{
    public float bumpRadius = 2.5f, bumpForce = 12f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Step(out RaycastHit hit)) HandleCollision(hit.point, hit.normal, hit.collider);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleCollision(Vector3 point, Vector3 normal, Collider other)
    {
        HashSet<PlayerHealth> hurt = new HashSet<PlayerHealth>();
        foreach (Collider col in Physics.OverlapSphere(point, radius + 0.1f, hitMask.value))
        {
            PlayerHealth direct = Victim(col);
            if (direct != null && hurt.Add(direct)) Damage(direct, damage);
        }
        HashSet<Transform> pushed = new HashSet<Transform>();
        foreach (Collider col in Physics.OverlapSphere(point, bumpRadius, hitMask.value))
        {
            FirstPersonController body = col.GetComponentInParent<FirstPersonController>();
            if (body == null || !pushed.Add(body.transform)) continue;
            Vector3 to = body.transform.position + Vector3.up - point;
            if (Physics.Raycast(point + normal * 0.05f, to.normalized, out RaycastHit block, to.magnitude, EnvironmentMask)) continue;
            body.BForce(to.normalized, bumpForce, true, false, 5f, false);
        }
        Destroy(gameObject);
    }
}

public abstract class Explosive : NetworkBehaviour
{
    public GameObject _rootObject;
    public bool isOwner = true;
    public float explosionRadius = 4f, damage = 4f, fuse = 3f;
    public float minStrength = 4f, maxStrength = 14f;
    public LayerMask bodyLayer = ~0;
    public GameObject explosionVfx, explosionDecal;
    public bool makeBlood = true;
    protected float timer = -1f;
    protected bool exploded;

    public void SetShooter(GameObject shooter) => _rootObject = shooter;

    protected static PlayerHealth Victim(Collider col)
    {
        if (col == null) return null;
        Transform root = col.transform.root;
        return root.CompareTag("Player") && root.TryGetComponent(out PlayerHealth own) ? own : col.GetComponentInParent<PlayerHealth>();
    }

    protected int EnvironmentMask => ~(1 << GameLayers.PlayerHitbox);

    protected void Blast(Collider[] found, Vector3 at, bool checkSight, HashSet<PlayerHealth> hurt)
    {
        HashSet<Rigidbody> pushed = new HashSet<Rigidbody>();
        foreach (Collider col in found)
        {
            Vector3 to = col.bounds.center - at;
            float share = Mathf.Clamp01(1f - to.magnitude / Mathf.Max(0.01f, explosionRadius));
            PlayerHealth victim = Victim(col);
            if (victim != null && !hurt.Contains(victim))
            {
                hurt.Add(victim);
                if (_rootObject != null) victim.SetKiller(_rootObject.transform);
                victim.RemoveHealth(damage * share);
                FirstPersonController body = victim.GetComponent<FirstPersonController>();
                if (body != null) body.BForce(to.normalized, Mathf.Lerp(minStrength, maxStrength, share), true, false, 5f, false);
            }
            Rigidbody rb = col.attachedRigidbody;
            if (rb != null && !rb.isKinematic && pushed.Add(rb)) rb.velocity += to.normalized * Mathf.Lerp(minStrength, maxStrength, share);
        }
        Effects(at);
    }

    protected void Effects(Vector3 at)
    {
        if (explosionVfx != null) { GameObject vfx = Instantiate(explosionVfx, at, Quaternion.identity); vfx.SetActive(true); Destroy(vfx, 3f); }
        if (explosionDecal != null) { GameObject decal = Instantiate(explosionDecal, at, Quaternion.identity); decal.SetActive(true); Destroy(decal, 20f); }
        AudioSource sound = GetComponent<AudioSource>();
        if (sound != null && sound.clip != null) sound.Play();
    }

    protected void Remove()
    {
        NetworkObject nob = GetComponent<NetworkObject>();
        if (nob != null && nob.IsSpawned) nob.Despawn();
        else Destroy(gameObject);
    }
}

public class PhysicsGrenade : Explosive
{
    public bool fragGrenade = true, stunGrenade;
    private GameObject gunObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { if (GetComponent<Rigidbody>() == null) gameObject.AddComponent<Rigidbody>(); }

    public void Initialize(GameObject rootObject, GameObject gun, float throwForce, float fuseTime) => RpcLogic___Initialize_3502016845(rootObject, gun, throwForce, fuseTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___Initialize_3502016845(GameObject rootObject, GameObject gun, float throwForce, float fuseTime)
    {
        _rootObject = rootObject;
        gunObject = gun;
        fuse = fuseTime;
        timer = fuseTime;
        exploded = false;
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null && throwForce > 0f) { rb.isKinematic = false; rb.velocity = transform.forward * throwForce; }
    }

    // The blown grenade stays spawned through its explosion RPC and leaves on its next frame.
    private void Update()
    {
        if (exploded) Remove();
        if (timer < 0f || exploded) return;
        timer -= Time.deltaTime;
        if (timer <= 0f) HandleExplosion(transform.position);
    }

    public void HandleExplosion(Vector3 position) => RpcLogic___HandleExplosion_1872441063(position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___HandleExplosion_1872441063(Vector3 position)
    {
        if (exploded) return;
        exploded = true;
        List<Collider> seen = new List<Collider>();
        foreach (Collider col in Physics.OverlapSphere(position, explosionRadius, bodyLayer.value))
        {
            Vector3 to = col.bounds.center - position;
            if (Victim(col) != null && Physics.Raycast(position, to.normalized, out RaycastHit wall, to.magnitude, EnvironmentMask) && Victim(wall.collider) == null) continue;
            seen.Add(col);
        }
        Blast(seen.ToArray(), position, true, new HashSet<PlayerHealth>());
        if (stunGrenade) foreach (Collider col in seen) { FirstPersonController body = col.GetComponentInParent<FirstPersonController>(); if (body != null) body.isAiming = false; }
    }
}

public class HandGrenade : Explosive
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => timer = fuse;

    private void Update()
    {
        if (exploded || timer < 0f) return;
        timer -= Time.deltaTime;
        if (timer <= 0f) HandleExplosion();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleExplosion()
    {
        exploded = true;
        Blast(Physics.OverlapSphere(transform.position, explosionRadius, bodyLayer.value), transform.position, false, new HashSet<PlayerHealth>());
        Remove();
    }
}

public class HandGrenadeTwo : Explosive
{
    public float clusterDamage = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => timer = fuse;

    private void Update()
    {
        if (exploded || timer < 0f) return;
        timer -= Time.deltaTime;
        if (timer <= 0f) HandleExplosion();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleExplosion()
    {
        exploded = true;
        damage += clusterDamage;
        Blast(Physics.OverlapSphere(transform.position, explosionRadius, bodyLayer.value), transform.position, false, new HashSet<PlayerHealth>());
        Remove();
    }
}

public class Obus : Explosive
{
    public float fallSpeed = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => exploded = false;

    private void Update()
    {
        if (exploded) return;
        Vector3 step = Vector3.down * fallSpeed * Time.deltaTime;
        if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit ground, step.magnitude + 0.1f, EnvironmentMask)) HandleExplosion(ground.point);
        else transform.position += step;
    }

    public void HandleExplosion(Vector3 position) => RpcLogic___HandleExplosion_2215704131(position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___HandleExplosion_2215704131(Vector3 position)
    {
        exploded = true;
        Blast(Physics.OverlapSphere(position, explosionRadius, bodyLayer.value), position, false, new HashSet<PlayerHealth>());
        Remove();
    }
}

public class ShrapnelBallistic : Explosive
{
    public int shards = 12;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => timer = fuse;

    private void Update()
    {
        if (exploded || timer < 0f) return;
        timer -= Time.deltaTime;
        if (timer <= 0f) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        exploded = true;
        Vector3 at = transform.position;
        List<Collider> seen = new List<Collider>();
        foreach (Collider col in Physics.OverlapSphere(at, explosionRadius, bodyLayer.value))
        {
            Vector3 to = col.bounds.center - at;
            if (Physics.Raycast(at, to.normalized, out RaycastHit wall, to.magnitude, EnvironmentMask) && Victim(wall.collider) == null) continue;
            seen.Add(col);
        }
        Blast(seen.ToArray(), at, true, new HashSet<PlayerHealth>());
        Remove();
    }
}

public class ProximityMine : Explosive
{
    public float armTime = 1f;
    [SerializeField] private bool instantExplode;
    private bool armed, beeping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => timer = armTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => armed = armTime <= 0f;

    private void Update()
    {
        if (armed || exploded) return;
        timer -= Time.deltaTime;
        armed = timer <= 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if (!armed || exploded) return;
        if (instantExplode && Victim(other) != null) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (armed && !exploded && other.CompareTag("Player")) beeping = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerExit(Collider other)
    {
        if (armed && !exploded && other.CompareTag("Player")) { beeping = false; Explode(); }
    }

    public void Explode()
    {
        if (exploded) return;
        exploded = true;
        HandleExplosion();
        RpcLogic___ExplodeObservers_3857199624();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleExplosion() => Blast(Physics.OverlapSphere(transform.position, explosionRadius, bodyLayer.value), transform.position, false, new HashSet<PlayerHealth>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___ExplodeObservers_3857199624() => Remove();
}

public class Claymore : Explosive
{
    public float wireLength = 3f, blastLength = 6f, blastWidth = 3f, armTime = 1f;
    private bool armed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => timer = armTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => armed = armTime <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (exploded) return;
        if (!armed) { timer -= Time.deltaTime; armed = timer <= 0f; return; }
        if (Physics.Raycast(transform.position + transform.up * 0.2f, transform.forward, out RaycastHit hit, wireLength, bodyLayer.value) && Victim(hit.collider) != null) Explode();
    }

    public void Explode()
    {
        if (exploded) return;
        exploded = true;
        HandleExplosion();
        RpcLogic___ExplodeObservers_1190466525();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleExplosion()
    {
        Vector3 centre = transform.position + transform.forward * (blastLength * 0.5f);
        Blast(Physics.OverlapBox(centre, new Vector3(blastWidth * 0.5f, 1f, blastLength * 0.5f), transform.rotation, bodyLayer.value), transform.position, false, new HashSet<PlayerHealth>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___ExplodeObservers_1190466525() => Remove();
}

[System.Serializable]
public class trickShotData
{
    public Vector3 forward;
    public float speed, radius;
    public BallisticPath[] prediction;
}

public class BallisticPathFollowSyncer : NetworkBehaviour
{
    public static Dictionary<int, BallisticPathFollowSyncer> idToSyncer = new Dictionary<int, BallisticPathFollowSyncer>();
    public int id = -1;

    public void Shoot(trickShotData shot, int id) => RpcLogic___Shoot_648305712(shot, id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___Shoot_648305712(trickShotData shot, int id)
    {
        this.id = id;
        idToSyncer[id] = this;
        if (shot == null) return;
        BallisticPathFollow follow = GetComponent<BallisticPathFollow>();
        if (follow != null && shot.prediction != null && shot.prediction.Length > 0)
        {
            follow.path = new List<BallisticPath>(shot.prediction);
            follow.time = 0f;
            follow.previous = 0;
            follow.playing = true;
            return;
        }
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null) { rb.isKinematic = false; rb.velocity = shot.forward * shot.speed; }
    }

    private void OnDestroy()
    {
        if (idToSyncer.TryGetValue(id, out BallisticPathFollowSyncer me) && me == this) idToSyncer.Remove(id);
    }
}
