// Stand-in for the Unity engine's object model, written for this project. Nothing renders: it keeps
// GameObjects, their components and the Transform hierarchy, and the values it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>Every live object, in creation order (scene objects, assets and inactive ones).</summary>
        internal static readonly List<Object> live = new();
        private static readonly List<(Object target, float at)> pending = new();

        private string objectName = "";
        internal bool destroyed;

        public Object() { live.Add(this); }

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override string ToString() => $"{name} ({GetType().Name})";

        // ---- copying ----

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Copy(original, parent, worldPositionStays);

        /// <summary>
        /// The rotation argument is ignored here, while Unity applies it to the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Copy(original, null, false);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null) go.transform.position = position;
            return copy;
        }

        private static T Copy<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.name = original.name + "(Clone)";
                CopyArrays(copy, null);
                return (T)copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = go.CloneTree(map);
            clone.name = go.name + "(Clone)";
            foreach (Object copy in map.Values) Remap(copy, map);
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        internal void Register()
        {
            AssignPointer();
            destroyed = false;
            live.Add(this);
        }

        /// <summary>Points references into the copied hierarchy at the copies, and gives each array its own copy.</summary>
        private static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            if (copy is GameObject || copy is Transform) return;
            CopyArrays(copy, map);
            foreach (FieldInfo field in Fields(copy.GetType()))
                if (field.GetValue(copy) is Object value && map.TryGetValue(value, out Object mapped))
                    field.SetValue(copy, mapped);
        }

        /// <summary>
        /// Only arrays and Il2Cpp arrays get fresh copies, so a List or other collection field
        /// stays shared between the original and its clone, while Unity's Instantiate gives a clone
        /// its own copy of serialized collections.
        /// </summary>
        private static void CopyArrays(Object copy, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in Fields(copy.GetType()))
            {
                object value = field.GetValue(copy);
                if (value is Array array)
                {
                    var fresh = (Array)array.Clone();
                    if (map != null)
                        for (int i = 0; i < fresh.Length; i++)
                            if (fresh.GetValue(i) is Object o && map.TryGetValue(o, out Object mapped)) fresh.SetValue(mapped, i);
                    field.SetValue(copy, fresh);
                }
                else if (value != null && value.GetType().IsGenericType
                         && value.GetType().GetGenericTypeDefinition() is Type def
                         && (def == typeof(Il2CppReferenceArray<>) || def == typeof(Il2CppStructArray<>)))
                {
                    MethodInfo toArray = value.GetType().GetMethod("ToArray");
                    var elements = (Array)toArray.Invoke(value, null);
                    if (map != null)
                        for (int i = 0; i < elements.Length; i++)
                            if (elements.GetValue(i) is Object o && map.TryGetValue(o, out Object mapped)) elements.SetValue(mapped, i);
                    field.SetValue(copy, Activator.CreateInstance(value.GetType(), elements));
                }
            }
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) yield return f;
        }

        // ---- destruction ----

        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>
        /// Without a delay, both Destroy overloads act at once here, while Unity always waits until
        /// after the current Update loop; delayed entries are destroyed only when
        /// RunDelayedDestroys is called.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t <= 0f) { DestroyImmediate(obj); return; }
            pending.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            live.Remove(this);
        }

        /// <summary>Destroys the objects whose delayed Destroy is due at the current Time.time.</summary>
        internal static void RunDelayedDestroys()
        {
            foreach (var entry in pending.Where(p => p.at <= Time.time).ToList())
            {
                pending.Remove(entry);
                DestroyImmediate(entry.target);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go) go.persistent = true;
            else if (target is Component c) c.gameObject.persistent = true;
        }

        // ---- finding ----

        /// <summary>Live components and GameObjects of the scene, active ones only unless includeInactive.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            live.OfType<T>().Where(o => InScene(o, includeInactive)).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        private static bool InScene(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null || !go.scene.IsValid()) return false;
            if (includeInactive) return true;
            return go.activeInHierarchy && (o is not Behaviour b || b.enabled);
        }
    }

    public class Resources
    {
        /// <summary>Every loaded object of the type: scene objects, prefabs, assets and inactive ones.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();

        /// <summary>
        /// A missing path yields a new object with that name here, whereas Unity creates nothing
        /// for an unknown builtin resource.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            foreach (T existing in Object.live.OfType<T>())
                if (existing.name == path) return existing;
            return new T { name = path };
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Application
    {
        /// <summary>
        /// This is empty until a host sets it, whereas Unity supplies a folder chosen by the
        /// platform and gives no setter.
        /// </summary>
        public static string persistentDataPath { get; set; } = "";
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
        /// <summary>
        /// Every valid scene reports the fixed name Game here, while Unity returns the loaded
        /// scene's own name.
        /// </summary>
        public string name => valid ? "Game" : "";
    }
}
