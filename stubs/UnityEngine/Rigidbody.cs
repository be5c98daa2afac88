// Stand-in for the Unity engine: Rigidbody, which keeps its state; forces change its velocity, nothing is simulated.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Rigidbody
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 centerOfMass { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        // The velocity change a force gives in one fixed step, per ForceMode (mass also stands in for inertia).
        private Vector3 Change(Vector3 force, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return force * Time.fixedDeltaTime / m;
                case ForceMode.Acceleration: return force * Time.fixedDeltaTime;
                case ForceMode.Impulse: return force / m;
                default: return force;
            }
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) velocity += Change(force, mode);
        }

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void WakeUp() { }

        // The colliders that move with this body: its own and its m_Children's, up to another body.
        internal List<Collider> Colliders()
        {
            var list = new List<Collider>();
            Collect(transform, list);
            return list;
        }

        private void Collect(Transform t, List<Collider> into)
        {
            foreach (Component c in t.gameObject.m_Components)
                if (c is Collider collider && collider.IsLive) into.Add(collider);
            foreach (Transform child in t.m_Children)
                if (child.GetComponent<Rigidbody>() == null) Collect(child, into);
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            List<Collider> colliders = Colliders();
            if (colliders.Count == 0) return position;
            Bounds b = colliders[0].bounds;
            for (int i = 1; i < colliders.Count; i++) b.Encapsulate(colliders[i].bounds);
            return b.ClosestPoint(position);
        }

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo) =>
            SweepTest(direction, out hitInfo, Mathf.Infinity, QueryTriggerInteraction.UseGlobal);

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            SweepTest(direction, out hitInfo, maxDistance, QueryTriggerInteraction.UseGlobal);

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = SweepTestAll(direction, maxDistance, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public RaycastHit[] SweepTestAll(Vector3 direction) =>
            SweepTestAll(direction, Mathf.Infinity, QueryTriggerInteraction.UseGlobal);

        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance) =>
            SweepTestAll(direction, maxDistance, QueryTriggerInteraction.UseGlobal);

        // Each of the body's colliders is swept as its bounds; hits on the body itself and initial overlaps are left out.
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> own = Colliders();
            var hits = new List<RaycastHit>();
            foreach (Collider collider in own)
            {
                if (collider.isTrigger) continue;
                Bounds b = collider.bounds;
                foreach (RaycastHit hit in Physics.CastAll(b.center, b.extents, direction, maxDistance, Physics.AllLayers, queryTriggerInteraction))
                    if (!own.Contains(hit.collider) && hit.distance > 0f) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
    }
}
