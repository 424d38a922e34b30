// Stand-in for the Unity engine, written from the game's calls: the transform hierarchy
// (parent, children, sibling order, local and world position, rotation and scale).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        /// <summary>
        /// Multiplies the parent and local scales axis by axis and ignores rotation, while Unity's
        /// public lossyScale comes from the whole world matrix, so a rotated parent with uneven
        /// scale gives other values there.
        /// </summary>
        internal Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : _parent.rotation.Inverse() * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
        }

        internal Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = lossyScale;
            Vector3 v = rotation.Inverse() * (world - position);
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        internal virtual void CopyTo(Transform other)
        {
            other._localPosition = _localPosition;
            other._localRotation = _localRotation;
            other._localScale = _localScale;
        }

        public void Rotate(Vector3 eulers) => _localRotation = _localRotation * Quaternion.Euler(eulers);
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Enumerates a copy of the child list made at the call, unlike Unity, whose enumerator
        /// reads the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        /// <summary>A direct child by name; a path "a/b" descends one name at a time.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in current._children)
                    if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        private List<Transform> Siblings => _parent != null ? _parent._children : null;

        public int GetSiblingIndex()
        {
            List<Transform> siblings = Siblings;
            if (siblings != null) return siblings.IndexOf(this);
            return gameObject._scene != null ? gameObject._scene.roots.IndexOf(gameObject) : 0;
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings;
            // Here a root object stays where it is, while Unity also reorders root objects within
            // their scene.
            if (siblings == null) return;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            Engine.Reparent(this, p);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(ps.x != 0 ? worldScale.x / ps.x : 0, ps.y != 0 ? worldScale.y / ps.y : 0, ps.z != 0 ? worldScale.z / ps.z : 0);
            }
        }
    }
}
