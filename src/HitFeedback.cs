using UnityEngine;
using UnityEngine.UI;

namespace PortalGun;

/// <summary>
/// The headshot cue on the portal gun: the gun's own hit marker, tinted red, at the crosshair,
/// punched in scale and gone after a moment, with the gun's head and body hit clips.
/// </summary>
internal static class HitFeedback
{
    private const float Seconds = 0.3f;
    private const float HeadPunch = 2.5f;

    /// <summary>
    /// Only one marker at a time: a new headshot destroys the previous one.
    /// </summary>
    private static GameObject _marker;

    /// <summary>Shows the marker and plays the head clip, then the body clip.</summary>
    public static void Headshot(Weapon gun)
    {
        if (gun == null)
            return;
        ShowMarker(gun.hitMarker);
        if (gun.audio != null)
        {
            // Both clips start in the same frame and overlap.
            if (gun.headHitClip != null)
                gun.audio.PlayOneShot(gun.headHitClip);
            if (gun.bodyHitClip != null)
                gun.audio.PlayOneShot(gun.bodyHitClip);
        }
    }

    private static void ShowMarker(GameObject prefab)
    {
        if (prefab == null || Crosshair.Instance == null || PauseManager.Instance == null)
        {
            Plugin.Log.LogInfo("Headshot marker not shown: the gun has no hit marker, or no crosshair");
            return;
        }
        if (_marker != null)
            Object.Destroy(_marker);
        _marker = Object.Instantiate(prefab, Crosshair.Instance.transform.position,
                                     Quaternion.identity, PauseManager.Instance.transform);
        var image = _marker.GetComponent<Image>();
        if (image != null)
            image.color = Color.red;
        _marker.AddComponent<Punch>();
        // Punch's f reaches 1 at the same moment the marker is destroyed.
        Object.Destroy(_marker, Seconds);
    }

    /// <summary>Swings the marker's scale about its own, decaying over the marker's life.</summary>
    private sealed class Punch : MonoBehaviour
    {
        private const float Swings = 4f;

        private Vector3 _baseScale;
        private float _age;

        private void Awake()
        {
            _baseScale = transform.localScale;
        }

        private void Update()
        {
            _age += Time.unscaledDeltaTime;
            float f = Mathf.Clamp01(_age / Seconds);
            // With Swings set to 4, the sine makes two full cycles, shrinking linearly with age.
            // At f = 0.125 the swing is 0.875, giving a scale of ×2.31. At f = 0.375 the swing is
            // -0.625, giving 0.06, which the 0.2 floor holds at ×0.2.
            float swing = Mathf.Sin(f * Mathf.PI * Swings) * (1f - f);
            transform.localScale = _baseScale * Mathf.Max(0.2f, 1f + swing * 1.5f);
        }
    }
}
