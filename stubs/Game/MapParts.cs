// Stand-in for the game's map pieces and markers: teleporters, damage zones, jump pads, platforms, glass, props, effect markers (plain).
using UnityEngine;

public static class GameLayers
{
    public const int Default = 0, Weapon = 3, Player = 6, OtherPlayersWeapon = 7, FirstPerson = 8, PlayerHitbox = 11, Ground = 14, LocalBody = 16;
}

public class Teleporter : MonoBehaviour
{
    public Transform teleportPoint;
}

public class DamageZone : MonoBehaviour
{
    public float damagePerSecond = 1f;

    public void Hurt(PlayerHealth health)
    {
        if (health == null || health.sync___get_value_isKilled()) return;
        health.RemoveHealth(damagePerSecond * Time.deltaTime);
    }
}

public class CustomAddForce : MonoBehaviour
{
    public float damping = 3f;
    private Vector3 impact;

    public void AddImpact(Vector3 force) => impact += force;

    public Vector3 Step(float dt)
    {
        Vector3 now = impact;
        impact = Vector3.Lerp(impact, Vector3.zero, Mathf.Clamp01(damping * dt));
        if (impact.sqrMagnitude < 0.01f) impact = Vector3.zero;
        return now;
    }
}

public class JumpPad : MonoBehaviour
{
    public Vector3 force = new Vector3(0f, 18f, 0f);

    private void OnTriggerEnter(Collider other)
    {
        CustomAddForce target = other.GetComponentInParent<CustomAddForce>();
        if (target != null) target.AddImpact(transform.rotation * force);
    }
}

public class MovingPlatform : MonoBehaviour
{
    public Vector3 travel = new Vector3(0f, 0f, 5f);
    public float period = 6f;
    private Vector3 start;

    private void Awake() => start = transform.position;
    private void Update() => transform.position = start + travel * (0.5f - 0.5f * Mathf.Cos(Time.time * 2f * Mathf.PI / Mathf.Max(0.01f, period)));
}

public class MovingPlatformParent : MonoBehaviour
{
}

public class MovingPlatformAnimation : MonoBehaviour
{
}

public class Grip : MonoBehaviour
{
}

public class Door : MonoBehaviour
{
}

public class PhysicsProp : MonoBehaviour
{
}

public class DetachableObject : MonoBehaviour
{
}

public class ShatterableGlass : MonoBehaviour
{
    public bool shattered;

    public void Shatter()
    {
        if (shattered) return;
        shattered = true;
        foreach (Collider col in GetComponentsInChildren<Collider>()) col.enabled = false;
        foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
    }
}

public class FlashPointObject : MonoBehaviour
{
}

public class ShootPointObject : MonoBehaviour
{
}

public class CFX_AutoDestructShuriken : MonoBehaviour
{
    public bool OnlyDeactivate;

    private void Update()
    {
        ParticleSystem particles = GetComponent<ParticleSystem>();
        if (particles == null || particles.isPlaying || particles.particleCount > 0) return;
        if (OnlyDeactivate) gameObject.SetActive(false);
        else Destroy(gameObject);
    }
}

public class WFX_BulletHoleDecal : MonoBehaviour
{
    public float lifetime = 10f;
    public float fadeoutpercent = 80f;
}
