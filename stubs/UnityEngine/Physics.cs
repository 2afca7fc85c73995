// Stand-in for UnityEngine's physics: colliders, rigidbodies, layers and ray casts against box
// colliders (the real engine is not available here; nothing is simulated).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or its nearest parent.</summary>
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        /// <summary>The world axis-aligned box of the collider.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        /// <summary>Distance along the unit ray to where it enters the collider; false when it misses,
        /// starts inside, or enters beyond maxDistance.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 half = Half();
                return Renderer.WorldBox(transform.localToWorldMatrix, center - half, center + half);
            }
        }

        private Vector3 Half() { return new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f; }

        /// <summary>Slab test in the collider's local space; the ray's parameter stays the world distance
        /// because the local direction is the image of the world unit direction.</summary>
        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Matrix4x4 inv = transform.localToWorldMatrix.inverse;
            Vector3 lo3 = inv.MultiplyPoint3x4(origin), ld3 = inv.MultiplyPoint3x4(origin + direction) - lo3;
            Vector3 half = Half();
            float[] o = { lo3.x, lo3.y, lo3.z }, d = { ld3.x, ld3.y, ld3.z };
            float[] min = { center.x - half.x, center.y - half.y, center.z - half.z };
            float[] max = { center.x + half.x, center.y + half.y, center.z + half.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int a = 0; a < 3; a++)
            {
                if (float.IsNaN(o[a]) || float.IsNaN(d[a])) return false;
                if (Math.Abs(d[a]) < 1e-12f)
                {
                    if (o[a] < min[a] || o[a] > max[a]) return false;
                    continue;
                }
                float t1 = (min[a] - o[a]) / d[a], t2 = (max[a] - o[a]) / d[a];
                if (Math.Min(t1, t2) > near) { near = Math.Min(t1, t2); axis = a; sign = t1 < t2 ? -1f : 1f; }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            // A ray that starts inside the box does not hit it, as in Unity.
            if (axis < 0 || near > far || near < 0f || near > maxDistance) return false;
            distance = near;
            // Normals go to world space by the inverse transpose of localToWorldMatrix.
            float nx = axis == 0 ? sign : 0f, ny = axis == 1 ? sign : 0f, nz = axis == 2 ? sign : 0f;
            normal = new Vector3(inv.m00 * nx + inv.m10 * ny + inv.m20 * nz,
                inv.m01 * nx + inv.m11 * ny + inv.m21 * nz,
                inv.m02 * nx + inv.m12 * ny + inv.m22 * nz).normalized;
            return true;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    public struct LayerMask
    {
        /// <summary>The named layers of this stand-in: Unity's built-in ones and a few of the game's.</summary>
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            { 0, "Default" }, { 1, "TransparentFX" }, { 2, "Ignore Raycast" }, { 4, "Water" }, { 5, "UI" },
            { 8, "Interactable" }, { 9, "Environment" }, { 10, "PlayerHead" }, { 11, "PlayerHand" },
            { 12, "PointableUI" }, { 13, "NoCol" },
        };

        private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        /// <summary>The layer's name, or an empty string for an unnamed layer.</summary>
        public static string LayerToName(int layer) { return Names.TryGetValue(layer, out string n) ? n : string.Empty; }
    }

    public static class Physics
    {
        /// <summary>Unity's default collision matrix: every layer collides with every other.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return false; }

        /// <summary>
        /// The nearest hit on the enabled box colliders of active objects whose layer is in the mask;
        /// triggers count unless the query says Ignore.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            float len = direction.magnitude;
            if (len < 1e-12f || float.IsNaN(len)) return false;
            Vector3 dir = direction / len;
            bool hit = false;
            foreach (GameObject go in GameObject.Live)
            {
                if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (Collider c in go.GetComponents<Collider>())
                {
                    if (!c.enabled || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                    if (!c.Cast(origin, dir, hit ? hitInfo.distance : maxDistance, out float t, out Vector3 n)) continue;
                    hitInfo = new RaycastHit { collider = c, distance = t, point = origin + dir * t, normal = n };
                    hit = true;
                }
            }
            return hit;
        }
    }
}
