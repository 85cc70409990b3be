using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PortalGun;

/// <summary>The Pale, looked at from the Pale: the world the player stands in is washed toward
/// grey and fogged.
///
/// The fog is the scene's own <see cref="RenderSettings"/>, set only while a camera that should
/// see the Pale draws and handed back to the scene after it renders. The saturation cut is a
/// command buffer on the player's camera, and on the weapon camera under it, at the same colour
/// and amount. The buffers are torn down the moment they are not wanted; the grade material and
/// the quad are shared and survive.</summary>
internal static class PaleLook
{
    /// <summary>
    /// The grade runs after transparent objects are drawn, so they are greyed too.
    /// </summary>
    private const CameraEvent GradeAt = CameraEvent.AfterForwardAlpha;

    /// <summary>The name of the game's weapon camera, a child of the player's camera.</summary>
    private const string WeaponCameraName = "WeaponCam";

    private static readonly int SourceId = Shader.PropertyToID("_PaleSource");
    private static readonly int SaturationId = Shader.PropertyToID("_Saturation");
    private static readonly int ColourId = Shader.PropertyToID("_Color");

    /// <summary>How much colour is kept, 0 to 1.</summary>
    public static float Saturation = 0.12f;

    /// <summary>Multiplied over the greyed picture.</summary>
    public static Color Tint = new Color(0.86f, 0.93f, 1.0f, 1.0f);

    /// <summary>
    /// Exponential fog keeps e^(-density * distance) of the scene colour. At 0.03 density and 50 m,
    /// that is e^-1.5, about 22%.
    /// </summary>
    public static Color FogColour = new Color(0.62f, 0.66f, 0.72f);

    public static float FogDensity = 0.03f;

    /// <summary>The scene the fog flags below are valid for; a new scene's fog is never taken for ours.</summary>
    private static int _scene = -1;

    /// <summary>The dimension the fog is drawn for, when one has been set.</summary>
    public static Dimension? ViewDimension;

    /// <summary>Whether the grade is on right now.</summary>
    public static bool Graded => _worldBuffer != null;

    /// <summary>Each frame: make the effect right for what the local player is standing in.</summary>
    public static void Tick()
    {
        Hook();
        var player = GameAccess.LocalPlayer();
        var view = player != null ? player.playerCamera : null;
        bool want = view != null && Dimensions.OfLocal == Dimension.Pale;

        if (want)
        {
            // A buffer already on the same camera is left as it is. A different camera gets the
            // buffers moved to it.
            if (_worldBuffer != null && view == _worldCamera) return;

            // The null reason keeps this swap out of the log.
            Remove(null);
            Add(view);
        }
        else if (_worldBuffer != null)
        {
            Remove("the local player is in Real");
        }
    }

    /// <summary>Pushes the current settings onto the grade material.</summary>
    public static void ValuesChanged()
    {
        if (_grade == null) return;
        _grade.SetFloat(SaturationId, Saturation);
        _grade.SetColor(ColourId, Tint);
    }

    private static void Add(Camera world)
    {
        Hook();
        Load();
        // Without the grade no buffers are made, Graded stays false, and the Pale has fog only.
        if (_grade == null) return;
        _worldCamera = world;
        _worldBuffer = NewBuffer("Pale grade (world)", 0);
        world.AddCommandBuffer(GradeAt, _worldBuffer);

        // Inactive children are searched too, and only the first camera with this name is used.
        foreach (var camera in world.GetComponentsInChildren<Camera>(true))
        {
            if (camera.name != WeaponCameraName) continue;
            _weaponCamera = camera;
            _weaponBuffer = NewBuffer("Pale grade (weapon)", 1);
            camera.AddCommandBuffer(GradeAt, _weaponBuffer);
            break;
        }

        Plugin.Log.LogInfo("Pale look: on (grade on '" + world.name + "'"
            + (_weaponCamera != null
                ? " and '" + _weaponCamera.name + "'"
                : ", no weapon camera found")
            + ")");
    }

    private static void Remove(string why)
    {
        if (_worldCamera != null && _worldBuffer != null) _worldCamera.RemoveCommandBuffer(GradeAt, _worldBuffer);
        if (_weaponCamera != null && _weaponBuffer != null) _weaponCamera.RemoveCommandBuffer(GradeAt, _weaponBuffer);
        // Read before clearing, so off is logged only when the grade was on.
        bool was = _worldBuffer != null;
        _worldBuffer?.Dispose();
        _weaponBuffer?.Dispose();
        _weaponBuffer = null;
        _worldBuffer = null;
        _weaponCamera = null;
        _worldCamera = null;

        if (was && why != null) Plugin.Log.LogInfo("Pale look: off (" + why + ")");
    }

    /// <summary>A buffer that copies what is on its camera and runs the grade over it.</summary>
    private static CommandBuffer NewBuffer(string name, int pass)
    {
        var buffer = new CommandBuffer { name = name };
        // -1 by -1 sizes the copy to the camera's pixels, and DefaultHDR keeps HDR values through
        // the copy.
        buffer.GetTemporaryRT(SourceId, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
        buffer.Blit(BuiltinRenderTextureType.CameraTarget, SourceId);
        buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        buffer.DrawMesh(_quad, Matrix4x4.identity, _grade, 0, pass);
        buffer.ReleaseTemporaryRT(SourceId);
        return buffer;
    }

    /// <summary>Loads the grade ahead of time, so the first door pulls nothing.</summary>
    public static void Warm()
    {
        Load();
        if (_grade == null) return;
        _grade.SetPass(0);
    }

    private static bool _hooked;
    private static bool _loaded;
    private static bool _missingLogged;
    private static Material _grade;
    private static Mesh _quad;
    private static CommandBuffer _worldBuffer;
    private static CommandBuffer _weaponBuffer;
    private static Camera _worldCamera;
    private static Camera _weaponCamera;

    private static bool _sceneFog;
    private static Color _sceneFogColour;
    private static FogMode _sceneFogMode;
    private static float _sceneFogDensity;
    private static bool _fogIsOurs;

    private static void Load()
    {
        // The load is tried once. After a failure _grade stays null and every later Add does
        // nothing.
        if (_loaded) return;
        _loaded = true;

        var grade = PortalGunModel.LoadBundleAsset<Material>("Assets/PortalGun/Pale_Grade.mat");
        if (grade == null || grade.shader == null || !grade.shader.isSupported)
        {
            if (!_missingLogged)
            {
                _missingLogged = true;
                Plugin.Log.LogInfo("Pale look: the grade material is not in this bundle; the Pale has fog only");
            }
        }
        else
        {
            // The grade values are set on a copy, never on the bundle's asset.
            _grade = new Material(grade) { name = "PaleGrade" };
            ValuesChanged();
        }

        _quad = new Mesh { name = "PaleGradeQuad" };
        _quad.vertices = new[]
        {
            new Vector3(-1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0), new Vector3(1, -1, 0),
        };
        _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        // Huge bounds so a bounds test never rejects the quad.
        _quad.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
    }

    private static void Hook()
    {
        // The handlers are added once and never removed.
        if (_hooked) return;
        _hooked = true;
        Camera.onPreCull += BeforeCamera;
        Camera.onPostRender += AfterCamera;
    }

    /// <summary>Before a camera culls: fog on if that camera should see the Pale.</summary>
    private static void BeforeCamera(Camera cam)
    {
        // A set ViewDimension decides the fog for every camera.
        if (ViewDimension.HasValue)
        {
            SetFog(ViewDimension.Value == Dimension.Pale);
            return;
        }
        if (Dimensions.OfLocal != Dimension.Pale)
        {
            SetFog(false);
            return;
        }

        var player = GameAccess.LocalPlayer();
        // Only the local player's camera gets the fog.
        SetFog(player != null && cam == player.playerCamera);
    }

    /// <summary>After a camera renders: the scene's fog back.</summary>
    private static void AfterCamera(Camera cam)
    {
        // Restoring after every camera means the scene's own settings hold between renders.
        SetFog(false);
    }

    private static void SetFog(bool pale)
    {
        int scene = SceneManager.GetActiveScene().handle;
        if (scene != _scene)
        {
            // In a new scene the saved values belong to the old scene, so the current settings are
            // taken as the scene's own.
            _scene = scene;
            _fogIsOurs = false;
        }

        // Skipping a repeat keeps the saved values from being overwritten with our fog.
        if (pale == _fogIsOurs) return;

        if (pale)
        {
            _sceneFog = RenderSettings.fog;
            _sceneFogColour = RenderSettings.fogColor;
            _sceneFogMode = RenderSettings.fogMode;
            _sceneFogDensity = RenderSettings.fogDensity;
            RenderSettings.fog = true;
            RenderSettings.fogColor = FogColour;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = FogDensity;
        }
        else
        {
            RenderSettings.fog = _sceneFog;
            RenderSettings.fogColor = _sceneFogColour;
            RenderSettings.fogMode = _sceneFogMode;
            RenderSettings.fogDensity = _sceneFogDensity;
        }

        _fogIsOurs = pale;
    }
}
