// Stand-in for Unity's Camera: renders nothing, but its screen/viewport/world conversions are Unity's real maths.
namespace UnityEngine
{
    /// <summary>How a camera clears its target before drawing.</summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    /// <summary>A camera: orthographic or perspective projection of the world onto the screen.</summary>
    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        float m_Aspect = -1f;

        /// <summary>The first enabled camera tagged MainCamera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        /// <summary>Width of the target in pixels: the target texture's, else the screen's.</summary>
        public int pixelWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        public int pixelHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        /// <summary>Width over height; follows the target unless set.</summary>
        public float aspect
        {
            get { return m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight; }
            set { m_Aspect = value; }
        }

        /// <summary>Half the visible height at the given distance in front of the camera.</summary>
        float HalfHeightAt(float distance)
        {
            return orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;
        }

        /// <summary>Viewport point (0..1, z = distance) to world point.</summary>
        internal Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = HalfHeightAt(position.z);
            float halfW = halfH * aspect;
            Vector3 local = new Vector3((position.x * 2f - 1f) * halfW, (position.y * 2f - 1f) * halfH, position.z);
            return transform.position + transform.rotation * local;
        }

        /// <summary>World point to viewport point (0..1, z = distance in front of the camera).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = HalfHeightAt(local.z);
            float halfW = halfH * aspect;
            return new Vector3(local.x / halfW * 0.5f + 0.5f, local.y / halfH * 0.5f + 0.5f, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>Ray from the near plane through the screen point.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            if (orthographic)
            {
                return new Ray(near, transform.forward);
            }
            return new Ray(near, near - transform.position);
        }

        /// <summary>World to camera space: camera at the origin looking down -z, as Unity's view matrix.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Vector3 p = transform.position;
                Quaternion q = transform.rotation;
                Vector3 r = q * Vector3.right;
                Vector3 u = q * Vector3.up;
                Vector3 f = q * Vector3.forward;
                Matrix4x4 m = Matrix4x4.identity;
                m.m00 = r.x; m.m01 = r.y; m.m02 = r.z; m.m03 = -Vector3.Dot(r, p);
                m.m10 = u.x; m.m11 = u.y; m.m12 = u.z; m.m13 = -Vector3.Dot(u, p);
                m.m20 = -f.x; m.m21 = -f.y; m.m22 = -f.z; m.m23 = Vector3.Dot(f, p);
                return m;
            }
        }

        /// <summary>Unity's (OpenGL-style) projection matrix for the current settings.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane;
                float fa = farClipPlane;
                Matrix4x4 m = Matrix4x4.identity;
                if (orthographic)
                {
                    float h = orthographicSize;
                    m.m00 = 1f / (h * aspect);
                    m.m11 = 1f / h;
                    m.m22 = -2f / (fa - n);
                    m.m23 = -(fa + n) / (fa - n);
                    return m;
                }
                float cot = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                m.m00 = cot / aspect;
                m.m11 = cot;
                m.m22 = -(fa + n) / (fa - n);
                m.m23 = -2f * fa * n / (fa - n);
                m.m32 = -1f;
                m.m33 = 0f;
                return m;
            }
        }

        /// <summary>Takes every setting of the other camera (not its transform), as Unity does.</summary>
        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            cullingMask = other.cullingMask;
            depth = other.depth;
            targetTexture = other.targetTexture;
            m_Aspect = other.m_Aspect;
        }

        /// <summary>Draws nothing; a solid-colour clear fills the target texture with the background colour.</summary>
        public void Render()
        {
            if (targetTexture != null)
            {
                RenderInto(targetTexture);
            }
        }

        internal void RenderInto(RenderTexture target)
        {
            if (clearFlags == CameraClearFlags.SolidColor)
            {
                target.Fill(backgroundColor);
            }
        }
    }
}
