// Stand-in for Unity's Light, Graphics, CommandBuffer, RenderSettings and QualitySettings: values are kept,
// nothing is drawn; blits and clears copy real pixels between the stand-in textures.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Flat = 3
    }

    /// <summary>A list of render commands, run by Graphics.ExecuteCommandBuffer.</summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<Action> m_Commands = new List<Action>();
        RenderTexture m_Target;

        public string name { get; set; }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
            m_Commands.Add(() => m_Target = rt.m_Texture);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            m_Commands.Add(() =>
            {
                if (clearColor && m_Target != null)
                {
                    m_Target.Fill(backgroundColor);
                }
            });
        }

        /// <summary>Only shapes the drawing, which the stand-in does not do.</summary>
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
        }

        /// <summary>Renderers draw nothing in the stand-in.</summary>
        public void DrawRenderer(Renderer renderer, Material material)
        {
        }

        internal void Execute()
        {
            foreach (Action a in m_Commands)
            {
                a();
            }
        }

        public void Dispose()
        {
            m_Commands.Clear();
        }
    }

    /// <summary>The render pipeline's entry for one-off camera renders.</summary>
    public abstract class RenderPipeline
    {
        /// <summary>Render a camera into a destination texture.</summary>
        public class StandardRequest
        {
            public RenderTexture destination;
        }

        /// <summary>Renders the camera into the request's destination, as Camera.Render does.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (data is StandardRequest request && request.destination != null)
            {
                camera.RenderInto(request.destination);
            }
        }
    }

    /// <summary>Names a render target for a CommandBuffer.</summary>
    public struct RenderTargetIdentifier
    {
        internal RenderTexture m_Texture;

        public static implicit operator RenderTargetIdentifier(RenderTexture tex)
        {
            return new RenderTargetIdentifier { m_Texture = tex };
        }
    }
}

namespace UnityEngine
{
    public enum LightType
    {
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public enum ColorSpace
    {
        Linear = 1
    }

    /// <summary>A light; lights nothing in the stand-in.</summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float range { get; set; } = 10f;
    }

    /// <summary>Drawing calls: meshes draw nothing; blits copy pixels.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, Vector2.one, Vector2.zero);
        }

        /// <summary>The material's shader is not run: the source is copied as it is.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            Blit(source, dest, Vector2.one, Vector2.zero);
        }

        /// <summary>Copies the source into dest, sampling source uv = dest uv * scale + offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null)
            {
                return;
            }
            var pixels = new Color[dest.width * dest.height];
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    pixels[y * dest.width + x] = source.Sample(u, v);
                }
            }
            dest.m_Pixels = pixels;
        }

        /// <summary>Draws nothing: the stand-in has no screen.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes)
        {
        }

        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer)
        {
            buffer.Execute();
        }

        /// <summary>For EngineLoop.Reset: the render, audio and asset stand-ins' global state back to the start.</summary>
        internal static void ResetState()
        {
            RenderTexture.active = null;
            RenderSettings.ambientLight = RenderSettings.DefaultAmbientLight;
            RenderSettings.ambientMode = Rendering.AmbientMode.Skybox;
            AudioListener.pause = false;
            Resources.ClearLoaded();
        }
    }

    /// <summary>Scene lighting settings, kept as set.</summary>
    public static class RenderSettings
    {
        internal static readonly Color DefaultAmbientLight = new Color(0.212f, 0.227f, 0.259f, 1f);

        public static Color ambientLight { get; set; } = DefaultAmbientLight;
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
    }

    /// <summary>Quality settings of the project.</summary>
    public static class QualitySettings
    {
        /// <summary>The project renders in linear colour space (URP's default).</summary>
        public static ColorSpace activeColorSpace
        {
            get { return ColorSpace.Linear; }
        }
    }
}
