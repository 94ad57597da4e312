// Stand-in for the engine's Transform: the hierarchy (parent, ordered children, Find by path) and
// the poses, local ones stored, world ones computed through the parents.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component
    {
        internal Transform Parent;
        internal List<Transform> Children = new();
        private Vector3 _pos;
        private Quaternion _rot = Quaternion.identity;
        private Vector3 _scale = Vector3.one;

        public Transform(IntPtr pointer) : base(pointer) { }

        public Vector3 localPosition { get => _pos; set => _pos = value; }
        public Quaternion localRotation { get => _rot; set => _rot = value; }
        public Vector3 localScale { get => _scale; set => _scale = value; }

        public Vector3 position
        {
            get => Parent is null ? _pos : Parent.TransformPoint(_pos);
            set => _pos = Parent is null ? value : Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => Parent is null ? _rot : Parent.rotation * _rot;
            set => _rot = Parent is null ? value : Quaternion.Inverse(Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        /// <summary>The world scale, taken axis by axis (exact while no parent is rotated against a non-uniform scale).</summary>
        public Vector3 lossyScale => Parent is null ? _scale : Vector3.Scale(Parent.lossyScale, _scale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix =>
            Parent is null ? Matrix4x4.TRS(_pos, _rot, _scale) : Parent.localToWorldMatrix * Matrix4x4.TRS(_pos, _rot, _scale);

        public Matrix4x4 worldToLocalMatrix =>
            Parent is null ? Matrix4x4.InverseTRS(_pos, _rot, _scale) : Matrix4x4.InverseTRS(_pos, _rot, _scale) * Parent.worldToLocalMatrix;

        internal Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        internal Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        // ---- hierarchy ----

        public Transform parent { get => Parent; set => SetParent(value, true); }
        public Transform root => Parent is null ? this : Parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, Parent)) return;
            for (var a = parent; a is not null; a = a.Parent)
                if (ReferenceEquals(a, this)) throw new InvalidOperationException("A transform cannot be parented under itself.");
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            var oldScene = gameObject.scene.handle;
            Parent?.Children.Remove(this);
            Parent = parent;
            parent?.Children.Add(this);
            if (parent is null) gameObject.SceneHandle = oldScene;
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                _scale = parent is null ? ws : Divide(ws, parent.lossyScale);
            }
            gameObject.RefreshBehaviours();
        }

        internal void DetachFromCopiedParent() => Parent = null;

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new(b.x != 0 ? a.x / b.x : a.x, b.y != 0 ? a.y / b.y : a.y, b.z != 0 ? a.z / b.z : a.z);

        /// <summary>
        /// In this stub a root transform always reports sibling index 0, and SetSiblingIndex and
        /// SetAsFirstSibling leave it where it is; Unity instead gives root objects their order
        /// among the scene's roots and lets these calls move them.
        /// </summary>
        public int GetSiblingIndex() => Parent is null ? 0 : Parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (Parent is null) return;
            Parent.Children.Remove(this);
            Parent.Children.Insert(Math.Clamp(index, 0, Parent.Children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.Children.Find(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        internal override void DestroyNow()
        {
            if (!gameObject.Dying) return;  // the engine destroys a transform only with its object
            Parent?.Children.Remove(this);
            base.DestroyNow();
        }
    }
}
