// Stand-in for Unity's GameObject, Component and Transform, written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        private bool active = true;
        /// <summary>False for a prefab or other asset: it is not part of the scene.</summary>
        internal bool isAsset;
        internal bool persistent;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
        }

        /// <summary>Stand-in only: marks this object and its children as an asset (a prefab), outside the scene.</summary>
        public GameObject MakeAsset()
        {
            foreach (Transform t in transform.GetComponentsInChildren<Transform>(true)) t.gameObject.isAsset = true;
            return this;
        }

        public Transform transform => (Transform)components[0];

        public Scene scene => new Scene(!isAsset);

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub, while Unity also sends OnEnable or OnDisable to the
        /// object's enabled scripts when its activation in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform) || RectTransform.Requires(typeof(T)))
                EnsureRect();
            if (typeof(T) == typeof(RectTransform)) return (T)(Component)transform;
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        /// <summary>Turns the Transform into a RectTransform, as Unity does when a UI component is added.</summary>
        internal void EnsureRect()
        {
            if (transform is RectTransform) return;
            Transform old = transform;
            var rect = new RectTransform { gameObject = this };
            Vector3 local = old.localPosition;
            rect.TakeOver(old);
            rect.localPosition = local;
            components[0] = rect;
            old.MarkDestroyed();
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public Il2CppReferenceArray<T> GetComponents<T>() where T : class => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            Walk(includeInactive).SelectMany(g => g.components).OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);

        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            Walk(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();

        public Il2CppReferenceArray<T> GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        /// <summary>This object and its descendants, depth first; inactive branches only when asked.</summary>
        private IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject g in child.gameObject.Walk(includeInactive))
                    yield return g;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var clone = (GameObject)MemberwiseClone();
            clone.Register();
            map[this] = clone;
            clone.isAsset = false;
            clone.persistent = false;
            clone.components = new List<Component>();
            foreach (Component c in components)
            {
                var copy = (Component)c.MemberwiseCloneComponent();
                copy.Register();
                copy.gameObject = clone;
                map[c] = copy;
                clone.components.Add(copy);
            }
            Transform tr = clone.transform;
            tr.parent_ = null;
            tr.children = new List<Transform>();
            foreach (Transform child in transform.children)
            {
                GameObject childClone = child.gameObject.CloneTree(map);
                childClone.transform.parent_ = tr;
                tr.children.Add(childClone.transform);
            }
            return clone;
        }

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            transform.parent?.children.Remove(transform);
            foreach (Transform child in transform.children.ToList()) child.gameObject.OnDestroyed();
            foreach (Component c in components) c.MarkDestroyed();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal object MemberwiseCloneComponent() => MemberwiseClone();

        internal void MarkDestroyed() => base.OnDestroyed();

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            if (this is Transform) return; // a GameObject's Transform goes only with it
            gameObject?.components.Remove(this);
            base.OnDestroyed();
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public Il2CppReferenceArray<T> GetComponents<T>() where T : class => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform parent_;
        internal List<Transform> children = new();
        private Vector3 position_;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => parent_;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform root => parent == null ? this : parent.root;

        public virtual Vector3 localPosition
        {
            get => position_;
            set => position_ = value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        /// <summary>
        /// World position here is the parent's position plus the local position scaled by the
        /// parent's lossy scale, with rotation ignored; Unity also applies the parents' rotations,
        /// so the results differ once any rotation is not identity.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value : Vector3.Unscale(value - parent.position, parent.lossyScale);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// With worldPositionStays this stub keeps world position and scale but leaves
        /// localRotation as it was, while Unity also keeps the world rotation.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            Vector3 worldScale = lossyScale;
            parent_?.children.Remove(this);
            parent_ = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
                localScale = newParent == null ? worldScale : Vector3.Unscale(worldScale, newParent.lossyScale);
            }
        }

        /// <summary>
        /// A root Transform here always reports index 0 and ignores SetSiblingIndex, whereas Unity
        /// orders root objects among the roots of their scene.
        /// </summary>
        public int GetSiblingIndex() => parent_ == null ? 0 : parent_.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parent_ == null) return;
            parent_.children.Remove(this);
            parent_.children.Insert(Math.Clamp(index, 0, parent_.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// Only direct children with exactly this name match here; Unity's Find also follows a
        /// slash-separated path such as a child's child.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        /// <summary>Moves the hierarchy place of another Transform of the same GameObject onto this one.</summary>
        internal void TakeOver(Transform old)
        {
            parent_ = old.parent_;
            if (parent_ != null) parent_.children[parent_.children.IndexOf(old)] = this;
            children = old.children;
            foreach (Transform child in children) child.parent_ = this;
            old.children = new List<Transform>();
            localScale = old.localScale;
            localRotation = old.localRotation;
            position_ = old.position_;
        }
    }
}
