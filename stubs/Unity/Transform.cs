// Stand-in for UnityEngine's Transform and RectTransform: a real parent/child tree with the layout fields the plugin sets and reads.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] private readonly List<Transform> _children = new List<Transform>();

        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) { return _children[index]; }

        /// Local offsets are kept as they are whichever way worldPositionStays is set.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // In Unity, passing true changes the local values so that the world position stays the
            // same.
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        /// A direct child by name.
        public Transform Find(string name) { return _children.Find(c => c.name == name); }

        public int GetSiblingIndex() { return _parent == null ? 0 : _parent._children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }

        /// The point in the parent's space where this transform's own origin sits: a plain transform sits at
        /// its parent's origin.
        protected virtual Vector3 Origin() { return new Vector3(0f, 0f, 0f); }

        /// <summary>
        /// No rotation or local position exists here, whereas Unity's TransformPoint applies both.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            var o = Origin();
            var inParent = new Vector3(o.x + point.x * localScale.x, o.y + point.y * localScale.y, o.z + point.z * localScale.z);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = _parent == null ? point : _parent.InverseTransformPoint(point);
            var o = Origin();
            return new Vector3((p.x - o.x) / localScale.x, (p.y - o.y) / localScale.y, (p.z - o.z) / localScale.z);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        /// <summary>
        /// rect is taken from this value alone. In Unity, anchors set apart also add their share of
        /// the parent's size.
        /// </summary>
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        /// <summary>
        /// Plain fields here. In Unity, offsetMin and offsetMax are properties that read and move
        /// anchoredPosition and sizeDelta.
        /// </summary>
        public Vector2 offsetMin;
        public Vector2 offsetMax;

        /// Taken from sizeDelta and pivot, in this transform's own space.
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size;
            else sizeDelta.y = size;
        }

        /// Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        protected override Vector3 Origin()
        {
            if (!(parent is RectTransform p)) return anchoredPosition;
            var r = p.rect;
            float ax = (anchorMin.x + anchorMax.x) * 0.5f, ay = (anchorMin.y + anchorMax.y) * 0.5f;
            return new Vector3(r.x + r.width * ax + anchoredPosition.x, r.y + r.height * ay + anchoredPosition.y, 0f);
        }
    }
}
