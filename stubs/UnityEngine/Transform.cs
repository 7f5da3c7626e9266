// Stand-in for the Unity engine: the transform hierarchy (no renderer, audio or editor is rebuilt).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 scale = Vector3.one;

        public bool hasChanged { get; set; } = true;

        void Changed()
        {
            hasChanged = true;
            foreach (Transform c in children)
            {
                c.Changed();
            }
        }

        public Transform parent
        {
            get => parentT;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// Nothing here stops a transform from being parented under itself or one of its own
        /// descendants, which Unity refuses.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, s = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            Changed();
            if (!wasActive && go.activeInHierarchy)
            {
                Host.AwakeTree(go);
            }
            else if (wasActive && !go.activeInHierarchy)
            {
                Host.StopInactive();
            }
        }

        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is here, whereas Unity also reorders root objects
            // within the scene.
            if (parentT is null)
            {
                return;
            }
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Clamp(index, 0, parentT.children.Count), this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                t = t.children.Find(c => c.name == part);
                if (t is null)
                {
                    return null;
                }
            }
            return t;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++)
            {
                yield return children[i];
            }
        }

        public Vector3 localPosition
        {
            get => localPos;
            set { localPos = value; Changed(); }
        }

        public Quaternion localRotation
        {
            get => localRot;
            set { localRot = value; Changed(); }
        }

        public Vector3 localScale
        {
            get => scale;
            set { scale = value; Changed(); }
        }

        public Vector3 localEulerAngles
        {
            get => localRot.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parentT is null ? localPos : parentT.TransformPoint(localPos);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? localRot : parentT.rotation * localRot;
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => parentT is null ? scale : Vector3.Scale(parentT.lossyScale, scale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPos + localRot * Vector3.Scale(scale, p);
            return parentT is null ? q : parentT.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRot) * ((parentT is null ? p : parentT.InverseTransformPoint(p)) - localPos);
            return new Vector3(Div(q.x, scale.x), Div(q.y, scale.y), Div(q.z, scale.z));
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t is not null; t = t.parentT)
            {
                if (ReferenceEquals(t, p))
                {
                    return true;
                }
            }
            return false;
        }

        // AddComponent<RectTransform>() swaps the object's Transform for a RectTransform in place.
        internal RectTransform BecomeRect()
        {
            RectTransform r = new RectTransform { parentT = parentT, localPos = localPos, localRot = localRot, scale = scale };
            if (parentT is not null)
            {
                parentT.children[parentT.children.IndexOf(this)] = r;
            }
            r.children.AddRange(children);
            foreach (Transform c in children)
            {
                c.parentT = r;
            }
            r.go = go;
            go.components[go.components.IndexOf(this)] = r;
            go.t = r;
            destroyed = true;
            return r;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}
