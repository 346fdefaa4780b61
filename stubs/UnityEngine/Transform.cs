// Stand-in for Unity's Transform: a parent chain of position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps local position, rotation and scale and derives world values by walking the parent
    /// chain; reparenting moves the child between the parents' child lists.
    /// </summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        /// <summary>
        /// Matches only direct children by exact name, unlike Unity, whose Find also accepts
        /// slash-separated paths to deeper descendants.
        /// </summary>
        public Transform Find(string childName) { return children.Find(c => c.gameObject.name == childName); }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 position = this.position; Quaternion rotation = this.rotation; Vector3 scale = lossyScale;
            if (parentValue != null) parentValue.children.Remove(this);
            parentValue = p;
            if (p != null) p.children.Add(this);
            if (!worldPositionStays) return;
            this.position = position; this.rotation = rotation;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        private static float Div(float a, float b) { return b == 0 ? 0 : a / b; }

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                for (Transform t = parentValue; t != null; t = t.parentValue) s = Vector3.Scale(s, t.localScale);
                return s;
            }
        }
        public Vector3 right { get => rotation * Vector3.right; }
        public Vector3 up { get => rotation * Vector3.up; }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return InverseTransformVector(p - position); }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = Quaternion.Inverse(rotation) * v, s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
    }
}
