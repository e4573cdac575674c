// Stand-in for Unity's physics: colliders and ray casts with real ray-vs-box and ray-vs-sphere hits.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>What a ray cast hit.</summary>
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Transform transform
        {
            get { return collider != null ? collider.transform : null; }
        }
    }

    /// <summary>Base of the colliders: enabled, trigger flag and the ray test.</summary>
    public abstract class Collider : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        /// <summary>Casts the ray against this collider only.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!LocalHit(ray, maxDistance, out float t, out Vector3 normal))
            {
                return false;
            }
            hitInfo.distance = t;
            hitInfo.point = ray.origin + ray.direction * t;
            hitInfo.normal = normal;
            hitInfo.collider = this;
            return true;
        }

        /// <summary>Nearest hit along the (normalized) ray within maxDistance.</summary>
        internal abstract bool LocalHit(Ray ray, float maxDistance, out float t, out Vector3 normal);
    }

    /// <summary>An oriented box in the object's local space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override bool LocalHit(Ray ray, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 min = center - size * 0.5f;
            Vector3 max = center + size * 0.5f;
            float tNear = float.NegativeInfinity;
            float tFar = float.PositiveInfinity;
            int nearAxis = 0;
            float nearSign = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = o[axis];
                float da = d[axis];
                if (Mathf.Abs(da) < 1e-9f)
                {
                    if (oa < min[axis] || oa > max[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[axis] - oa) / da;
                float t2 = (max[axis] - oa) / da;
                float sign = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    sign = 1f;
                }
                if (t1 > tNear)
                {
                    tNear = t1;
                    nearAxis = axis;
                    nearSign = sign;
                }
                tFar = Mathf.Min(tFar, t2);
                if (tNear > tFar)
                {
                    return false;
                }
            }
            // A ray starting inside the box does not hit it, as in Unity.
            if (tNear < 0f || tNear > maxDistance)
            {
                return false;
            }
            Vector3 local = Vector3.zero;
            local[nearAxis] = nearSign;
            t = tNear;
            normal = transform.TransformDirection(local).normalized;
            return true;
        }
    }

    /// <summary>A sphere around the object's local centre, scaled by its largest scale axis.</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        internal override bool LocalHit(Ray ray, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3 c = transform.TransformPoint(center);
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc < 0f)
            {
                return false;
            }
            float disc = b * b - cc;
            if (disc < 0f)
            {
                return false;
            }
            float hit = -b - Mathf.Sqrt(disc);
            if (hit < 0f || hit > maxDistance)
            {
                return false;
            }
            t = hit;
            normal = (ray.origin + ray.direction * hit - c).normalized;
            return true;
        }
    }

    /// <summary>Ray casts against the enabled colliders of active objects.</summary>
    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            Ray r = new Ray(ray.origin, ray.direction.normalized);
            // Every enabled collider is tested whatever its layer, unlike Unity, whose
            // two-argument RaycastAll uses the default raycast layers and so skips colliders on
            // the Ignore Raycast layer.
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c.enabled && c.Raycast(r, out RaycastHit hit, maxDistance))
                {
                    hits.Add(hit);
                }
            }
            return hits.ToArray();
        }
    }
}
