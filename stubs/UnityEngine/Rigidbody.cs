// Stand-in for the Unity engine: Rigidbody; forces change its velocity, and the engine's fixed step moves it by that
// velocity, turns it, adds gravity and stops it falling on the collider below it.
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

        // The engine's physics step, after the scripts' FixedUpdate: every live body that is not kinematic falls
        // under gravity if it uses it, moves by its velocity and turns by its angular velocity.
        internal static void Step(float deltaTime)
        {
            foreach (Object o in World.Snapshot())
                if (o is Rigidbody body && !body.m_Destroyed && !body.isKinematic && World.IsLive(body.gameObject)) body.Move(deltaTime);
        }

        private void Move(float deltaTime)
        {
            if (useGravity) velocity += Physics.gravity * deltaTime;
            Vector3 move = velocity * deltaTime;
            if (move.y < 0f && Support(-move.y, out float drop))
            {
                move.y = drop;
                velocity = new Vector3(velocity.x, 0f, velocity.z);
            }
            transform.position += move;
            float angle = angularVelocity.magnitude * deltaTime * Mathf.Rad2Deg;
            if (angle > 0f) transform.rotation = Quaternion.AngleAxis(angle, angularVelocity) * transform.rotation;
        }

        // A falling body stops on the highest collider below it within the fall: one under its bounds whose top
        // is no higher than their middle. drop is how far it still goes down to rest on it (none if sunk in).
        private bool Support(float fall, out float drop)
        {
            drop = 0f;
            List<Collider> own = Colliders().FindAll(c => !c.isTrigger);
            if (own.Count == 0) return false;
            Bounds b = own[0].bounds;
            foreach (Collider c in own) b.Encapsulate(c.bounds);
            float bottom = b.min.y, top = float.NegativeInfinity;
            var below = new Bounds(new Vector3(b.center.x, (b.center.y + bottom - fall) * 0.5f, b.center.z),
                new Vector3(b.size.x, b.center.y - bottom + fall, b.size.z));
            foreach (Collider c in Physics.OverlapBox(below.center, below.extents, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                Bounds cb = c.bounds;
                if (own.Contains(c) || cb.max.y > b.center.y + 1e-4f || cb.max.y <= top || Ignores(own, c)
                    || cb.min.x >= b.max.x || cb.max.x <= b.min.x || cb.min.z >= b.max.z || cb.max.z <= b.min.z) continue;
                top = cb.max.y;
            }
            if (float.IsNegativeInfinity(top)) return false;
            drop = Mathf.Min(0f, top - bottom);
            return true;
        }

        private static bool Ignores(List<Collider> own, Collider other)
        {
            int layer = other.gameObject.layer;
            foreach (Collider c in own)
                if (Physics.GetIgnoreCollision(c, other) || Physics.GetIgnoreLayerCollision(c.gameObject.layer, layer)
                    || (c.excludeLayers & (1 << layer)) != 0 || (other.excludeLayers & (1 << c.gameObject.layer)) != 0) return true;
            return false;
        }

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
