// Stand-in for UnityEngine.Transform and RectTransform: parent/children, local and world pose (position,
// rotation, scale), Find by path, siblings, point/direction conversion. Plain maths, no skew.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        [NonSerialized] internal Transform Parent;
        [NonSerialized] internal List<Transform> Children = new List<Transform>();

        internal void CopyPose(Transform o) { _localPosition = o._localPosition; _localRotation = o._localRotation; _localScale = o._localScale; }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => Parent == null ? _localPosition : Parent.TransformPoint(_localPosition);
            set => _localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => Parent == null ? _localRotation : Parent.rotation * _localRotation;
            set => _localRotation = Quaternion.Normalize(Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => Parent == null ? _localScale : Vector3.Scale(Parent.lossyScale, _localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { _localPosition = localPosition; this.localRotation = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) => Divide(Quaternion.Inverse(rotation) * (p - position), lossyScale);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v) => Divide(Quaternion.Inverse(rotation) * v, lossyScale);
        private static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);

        public void Translate(Vector3 t) => position += rotation * t;
        public void Translate(Vector3 t, Space space) => position += space == Space.Self ? rotation * t : t;
        public void Rotate(Vector3 euler) => localRotation = _localRotation * Quaternion.Euler(euler);
        public void Rotate(Vector3 euler, Space space) { if (space == Space.Self) Rotate(euler); else rotation = Quaternion.Euler(euler) * rotation; }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Vector3 target, Vector3 up) => rotation = Quaternion.LookRotation(target - position, up);
        public void LookAt(Transform target) => LookAt(target.position);

        public Transform parent { get => Parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.Parent != null) t = t.Parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.Parent) if (t == p) return true; return false; }
        public int GetSiblingIndex() => Parent == null ? 0 : Parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (Parent == null) return;
            Parent.Children.Remove(this);
            Parent.Children.Insert(Mathf.Clamp(index, 0, Parent.Children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (Transform c in Children.ToArray()) c.SetParent(null, true); }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.Children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public Transform FindChild(string path) => Find(path);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is null || p.Destroyed) p = null;
            if (ReferenceEquals(p, Parent)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to its own child."); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool before = gameObject != null && gameObject.activeInHierarchy;
            Parent?.Children.Remove(this);
            Parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                _localScale = p == null ? scale : Divide(scale, p.lossyScale);
            }
            if (gameObject != null && gameObject.activeInHierarchy != before) gameObject.Activation(!before);
        }
    }

    public enum Space { World, Self }

    /// <summary>UI layout rectangle: anchors, pivot and size relative to the parent RectTransform's rect.</summary>
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition, _sizeDelta = new Vector2(100, 100), _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            set { _anchoredPosition = value; localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D { get => new Vector3(_anchoredPosition.x, _anchoredPosition.y, localPosition.z); set { anchoredPosition = value; localPosition = value; } }

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                var size = new Vector2(ps.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x, ps.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentSize;
            int i = (int)axis;
            float anchored = i == 0 ? ps.x * (_anchorMax.x - _anchorMin.x) : ps.y * (_anchorMax.y - _anchorMin.y);
            if (i == 0) _sizeDelta.x = size - anchored; else _sizeDelta.y = size - anchored;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            corners[1] = TransformPoint(new Vector3(r.x, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.y, 0));
        }
    }
}
