// Stand-in for the Unity engine: transforms and their hierarchy (local pose, world pose through the parents).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : IEnumerable
    {
        internal Vector3 localPositionValue = Vector3.zero;
        internal Quaternion localRotationValue = Quaternion.identity;
        internal Vector3 localScaleValue = Vector3.one;
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            for (Transform t = parent; t != null; t = t.parentTransform)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot set the parent of '" + name + "' to one of its own children.");
                    return;
                }
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasLive = World.IsLive(gameObject);
            int oldScene = root.gameObject.sceneHandle;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
            else gameObject.sceneHandle = oldScene;
            if (worldPositionStays)
            {
                localRotationValue = parent != null ? Quaternion.Inverse(parent.rotation) * worldRotation : worldRotation;
                localPositionValue = parent != null ? parent.InverseTransformPoint(worldPosition) : worldPosition;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                localScaleValue = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            World.LivenessChanged(gameObject, wasLive);
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (t == parent) return true;
            return false;
        }

        // A child by name, or by a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPositionValue) : localPositionValue;
            set => localPositionValue = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotationValue : localRotationValue;
            set => localRotationValue = Quaternion.Normalize(parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value);
        }

        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScaleValue) : localScaleValue;

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotationValue.eulerAngles;
            set => localRotationValue = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
    }
}
