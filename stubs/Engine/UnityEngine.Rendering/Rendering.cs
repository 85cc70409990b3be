// Stand-in for UnityEngine.Rendering: command buffers (commands recorded, not run), render enums and the built-in pipeline setting.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    /// <summary>
    /// Only the first members of Unity's enum are here, with the same values; the others are left
    /// out.
    /// </summary>
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4 }
    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting,
        BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox,
        BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
    }

    public struct RenderTargetIdentifier
    {
        public BuiltinRenderTextureType type;
        public int nameID;
        public Texture texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameID = -1; texture = null; }
        public RenderTargetIdentifier(int nameID) { type = BuiltinRenderTextureType.None; this.nameID = nameID; texture = null; }
        public RenderTargetIdentifier(Texture tex) { type = BuiltinRenderTextureType.None; nameID = -1; texture = tex; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public override string ToString() => texture != null ? texture.name : nameID >= 0 ? "id " + nameID : type.ToString();
    }

    // The commands are kept as text lines; a camera holding the buffer draws nothing.
    public class CommandBuffer : System.IDisposable
    {
        readonly List<string> _commands = new List<string>();
        public string name { get; set; } = "";
        public void Release() => _commands.Clear();
        public void Dispose() => Release();
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
            => _commands.Add($"GetTemporaryRT {nameID} {width}x{height} depth {depthBuffer} {filter} {format}");
        public void ReleaseTemporaryRT(int nameID) => _commands.Add($"ReleaseTemporaryRT {nameID}");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => _commands.Add($"Blit {source} -> {dest}");
        public void SetRenderTarget(RenderTargetIdentifier rt) => _commands.Add($"SetRenderTarget {rt}");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
            => _commands.Add($"DrawMesh {(mesh != null ? mesh.name : "null")} {(material != null ? material.name : "null")} sub {submeshIndex} pass {shaderPass}");
    }

    /// <summary>
    /// Unity derives RenderPipelineAsset from ScriptableObject; this stub derives it straight from
    /// Object.
    /// </summary>
    public abstract class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        // The built-in pipeline: no asset.
        public static RenderPipelineAsset currentRenderPipeline => renderPipelineAsset;
        /// <summary>
        /// This property has no setter, so it is always null; in Unity it can be set, and it is
        /// also set from the project's graphics settings.
        /// </summary>
        public static RenderPipelineAsset renderPipelineAsset { get; }
    }
}
