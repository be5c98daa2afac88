// Stand-in for the Unity engine: colliders, each knowing its world bounds from its shape and transform.
using System;

namespace UnityEngine
{
    public partial class Collider
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }

        public LayerMask excludeLayers { get; set; }

        public PhysicMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody => m_GameObject != null ? m_GameObject.GetComponentInParent<Rigidbody>(true) : null;

        // The shape as a box in the collider's local space (before the transform).
        internal virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }

        public Bounds bounds => WorldBounds();

        // World axis-aligned bounds of the local box under the transform.
        internal virtual Bounds WorldBounds()
        {
            LocalBox(out Vector3 center, out Vector3 size);
            return Physics.WorldBox(transform, center, size * 0.5f);
        }

        internal bool IsLive => !m_Destroyed && m_Enabled && World.IsLive(m_GameObject);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Physics.Cast(this, ray.origin, ray.direction, Vector3.zero, maxDistance, false, ref hitInfo);
        }
    }

    public partial class BoxCollider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = this.size;
        }
    }

    public partial class SphereCollider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        // A sphere stays a sphere: its radius scales by the largest axis of the scale.
        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Bounds WorldBounds()
        {
            float r = WorldRadius;
            return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f);
        }
    }

    public partial class CapsuleCollider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            float d = radius * 2f;
            size = new Vector3(d, d, d);
            size[Mathf.Clamp(direction, 0, 2)] = Math.Max(height, d);
        }

        // The world points between which the capsule runs (the centres of its end caps), and its world radius.
        internal void WorldSegment(out Vector3 point0, out Vector3 point1, out float worldRadius)
        {
            Vector3 s = transform.lossyScale;
            worldRadius = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 axis = Vector3.zero;
            axis[Mathf.Clamp(direction, 0, 2)] = Math.Max(height * 0.5f - Math.Abs(radius), 0f);
            point0 = transform.TransformPoint(center - axis);
            point1 = transform.TransformPoint(center + axis);
        }
    }
}
