// Stand-in for Unity's Transform and RectTransform (UnityEngine.CoreModule): a parent/child
// hierarchy with local position, rotation and scale, and the world values derived from it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        Transform parentT;
        readonly List<Transform> children = new List<Transform>();

        internal IReadOnlyList<Transform> Children => children;

        internal void CopyLocalTo(Transform t)
        {
            t.localPos = localPos;
            t.localRot = localRot;
            t.localScl = localScl;
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>Leaves the parent without any activation change: the object is being destroyed.</summary>
        internal void Detach()
        {
            parentT?.children.Remove(this);
            parentT = null;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != gameObject.activeInHierarchy) EngineLoop.ActivationChanged(gameObject, !was);
        }

        static float Div(float a, float b) => System.Math.Abs(b) < 1e-8f ? a : a / b;

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT)
                if (t == p) return true;
            return false;
        }

        public Transform Find(string n)
        {
            // A path "a/b" walks down by names.
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                cur = cur.children.FirstOrDefault(c => c.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = (parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value).normalized;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        /// <summary>
        /// This multiplies the scales axis by axis and ignores any rotation between levels, whereas
        /// Unity's lossyScale takes rotated parents into account.
        /// </summary>
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        /// <summary>
        /// Here right can only be read; in Unity, setting transform.right also turns the transform.
        /// </summary>
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                // Inverse of T*R*S for an unskewed scale: S^-1 * R^-1 * T^-1.
                var s = lossyScale;
                var inv = Quaternion.Inverse(rotation);
                var m = Matrix4x4.TRS(Vector3.zero, inv, Vector3.one);
                var t = inv * -position;
                return new Matrix4x4
                {
                    m00 = m.m00 / s.x, m01 = m.m01 / s.x, m02 = m.m02 / s.x, m03 = t.x / s.x,
                    m10 = m.m10 / s.y, m11 = m.m11 / s.y, m12 = m.m12 / s.y, m13 = t.y / s.y,
                    m20 = m.m20 / s.z, m21 = m.m21 / s.z, m22 = m.m22 / s.z, m23 = t.z / s.z,
                    m33 = 1f,
                };
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPos + localRot * Vector3.Scale(localScl, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRot) * (inParent - localPos);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var r = Quaternion.Inverse(rotation) * v;
            var s = lossyScale;
            return new Vector3(Div(r.x, s.x), Div(r.y, s.y), Div(r.z, s.z));
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void Rotate(Vector3 axis, float angle, Space space = Space.Self)
        {
            if (space == Space.Self) localRot = (localRot * Quaternion.AngleAxis(angle, axis)).normalized;
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void Rotate(Vector3 euler, Space space = Space.Self)
        {
            var q = Quaternion.Euler(euler);
            if (space == Space.Self) localRot = (localRot * q).normalized;
            else rotation = q * rotation;
        }

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));


        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            var d = target - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void LookAt(Transform target) => LookAt(target.position);
    }

    /// <summary>Holds the layout values the UI code sets.</summary>
    public class RectTransform : Transform
    {
        /// <summary>
        /// These are plain fields: setting them moves or sizes nothing, unlike Unity, where
        /// anchors, pivot, anchoredPosition and sizeDelta define the rect.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta;
    }
}
