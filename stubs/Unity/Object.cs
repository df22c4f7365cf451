// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform):
// a plain scene graph whose objects live in the interop value store, so every wrapper of one
// object sees the same name, parent, components and values.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine {
    public class Object : Il2CppSystem.Object {
        public Object(IntPtr pointer) : base(pointer) { }
        public Object() : base() { All.Add(this); }

        // every live object, in the order made
        internal static readonly List<Object> All = new List<Object>();
        static readonly List<KeyValuePair<float, Object>> _delayed = new List<KeyValuePair<float, Object>>();

        public virtual string name { get => Get(""); set => Set(value); }
        internal bool Destroyed { get => Get(false); set => Set(value); }
        internal bool KeepOnLoad { get => Get(false); set => Set(value); }
        public int GetInstanceID() => (int)Pointer;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Gone(Object o) => (object)o == null || o.Destroyed;
        public static bool operator ==(Object a, Object b) {
            bool ga = Gone(a), gb = Gone(b);
            return ga || gb ? ga && gb : a.Pointer == b.Pointer;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Gone(this);
        public override int GetHashCode() => Pointer.GetHashCode();

        internal static bool Active(Object o) => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy;

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type)
            => new Il2CppReferenceArray<Object>(All.Where(o => !o.Destroyed && type.Managed.IsInstanceOfType(o) && Active(o)).ToArray());

        /// <summary>
        /// Destruction takes effect at once here, so the object compares equal to null on the next
        /// line, unlike Unity, which delays the actual destruction until after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj) {
            if (Gone(obj)) return;
            obj = (Object)obj.Native();
            if (obj is GameObject g) {
                foreach (var ch in g.transform.Children.ToList()) Destroy(ch.gameObject);
                foreach (var c in g.Components.ToList()) { c.Destroyed = true; All.Remove(c); }
                g.transform.SetParent(null, false);
            } else if (obj is Component c) c.gameObject.Components.Remove(c);
            obj.Destroyed = true; All.Remove(obj);
        }
        public static void Destroy(Object obj, float t) => _delayed.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
        /// <summary>
        /// Here a child object marks its whole root as kept, unlike Unity, which only accepts root
        /// GameObjects or components on them, and otherwise logs a warning and keeps nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.KeepOnLoad = true;
        }

        // frame loop: delayed destroys whose time has come
        internal static void RunDelayedDestroys() {
            foreach (var d in _delayed.Where(d => d.Key <= Time.time).ToList()) { _delayed.Remove(d); Destroy(d.Value); }
        }
        // a new scene: every root object not kept on load goes
        internal static void UnloadScene() {
            foreach (var g in All.OfType<GameObject>().Where(g => g.transform.parent == null && !g.KeepOnLoad).ToList()) Destroy(g);
        }

        public static GameObject Instantiate(GameObject original) {
            var copy = Clone(original);
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            return copy;
        }
        public static GameObject Instantiate(GameObject original, Transform parent) {
            var copy = Clone(original);
            copy.transform.SetParent(parent, false);
            return copy;
        }
        // Deep copy of a tree: children and components with their values; references into the
        // copied tree are pointed at the copies.
        static GameObject Clone(GameObject original) {
            var map = new Dictionary<IntPtr, Object>();
            var copy = CopyTree((GameObject)original.Native(), map);
            copy.name = original.name + "(Clone)";
            foreach (var o in map.Values)
                foreach (var key in o.Values.Keys.ToList()) {
                    var v = o.Values[key];
                    if (v is Il2CppObjectBase b && map.TryGetValue(b.Pointer, out var to)) o.Values[key] = to;
                }
            return copy;
        }
        static readonly HashSet<string> Structure = new HashSet<string> { "components", "children", "parent", "gameObject", "Destroyed", "KeepOnLoad" };
        static void CopyValues(Object from, Object to) {
            foreach (var kv in from.Values)
                if (!Structure.Contains(kv.Key)) to.Values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
        }
        static GameObject CopyTree(GameObject src, Dictionary<IntPtr, Object> map) {
            var go = new GameObject(src.name);
            map[src.Pointer] = go; map[src.transform.Pointer] = go.transform;
            CopyValues(src, go); CopyValues(src.transform, go.transform);
            foreach (var c in src.Components.Where(c => !(c is Transform))) {
                var cc = go.AddComponent(c.GetType());
                map[c.Pointer] = cc; CopyValues(c, cc);
            }
            foreach (var ch in src.transform.Children) CopyTree(ch.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public static class Resources {
        // inactive and prefab objects too
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => new Il2CppReferenceArray<Object>(Object.All.Where(o => !o.Destroyed && type.Managed.IsInstanceOfType(o)).ToArray());
    }

    public sealed class GameObject : Object {
        public GameObject(IntPtr pointer) : base(pointer) { }
        public GameObject() : this("New Game Object") { }
        /// <summary>
        /// Every new object gets a RectTransform here, unlike Unity, which gives a plain Transform
        /// to an object made this way.
        /// </summary>
        public GameObject(string name) : base() { this.name = name; activeSelf = true; AddComponent(typeof(RectTransform)); }

        internal List<Component> Components => ListOf<Component>("components");
        public Transform transform => (Transform)Components[0];
        public bool activeSelf { get => Get(true); private set => Set(value); }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get => Get(0); set => Set(value); }
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(System.Type type) {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = (GameObject)Native();
            Components.Add(c);
            return c;
        }
        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => transform.GetComponentsInChildren<T>(includeInactive);

        // "a/b" goes down by names from a root; a single name matches any active object
        public static GameObject Find(string path) {
            var parts = path.Split('/');
            var live = All.OfType<GameObject>().Where(g => !g.Destroyed && g.activeInHierarchy);
            if (parts.Length == 1) return live.FirstOrDefault(g => g.name == path);
            foreach (var root in live.Where(g => g.transform.parent == null && g.name == parts[0])) {
                Transform t = root.transform;
                foreach (var p in parts.Skip(1)) { t = t?.Children.FirstOrDefault(c => c.name == p && c.gameObject.activeSelf); }
                if (t != null) return t.gameObject;
            }
            return null;
        }
    }

    public class Component : Object {
        public Component(IntPtr pointer) : base(pointer) { }
        public Component() : base() { }
        public GameObject gameObject { get => Get<GameObject>(); internal set => Set(value); }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive)
            => Tree(transform, includeInactive).SelectMany(t => t.gameObject.Components).FirstOrDefault(type.Managed.IsInstanceOfType);
        /// <summary>
        /// Inactive objects are searched too in this stub, unlike Unity, whose GetComponentInParent
        /// without includeInactive skips components on inactive GameObjects.
        /// </summary>
        public Component GetComponentInParent(Il2CppSystem.Type type) {
            for (var t = transform; t != null; t = t.parent) {
                var c = t.gameObject.Components.FirstOrDefault(type.Managed.IsInstanceOfType);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => Tree(transform, includeInactive).SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
        static IEnumerable<Transform> Tree(Transform t, bool includeInactive) {
            if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
            yield return t;
            foreach (var c in t.Children.ToList()) foreach (var x in Tree(c, includeInactive)) yield return x;
        }
    }

    public class Behaviour : Component {
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public Behaviour() : base() { }
        public virtual bool enabled { get => Get(true); set => Set(value); }
    }

    public class MonoBehaviour : Behaviour {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        public MonoBehaviour() : base() { }
    }

    public class ScriptableObject : Object {
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
        public ScriptableObject() : base() { }
    }

    public class Transform : Component {
        public Transform(IntPtr pointer) : base(pointer) { }
        public Transform() : base() { }

        internal List<Transform> Children => ListOf<Transform>("children");
        public Transform parent { get => Get<Transform>(); private set => Set(value); }
        public Transform root => parent == null ? this : parent.root;
        public Vector3 localPosition { get => Get(Vector3.zero); set => Set(value); }
        public Quaternion localRotation { get => Get(Quaternion.identity); set => Set(Quaternion.Normalize(value)); }
        public Vector3 localScale { get => Get(Vector3.one); set => Set(value); }
        public Vector3 position {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }
        public Quaternion rotation {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays) {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.Children.Remove((Transform)Native());
            parent = p == null ? null : (Transform)p.Native();
            parent?.Children.Add((Transform)Native());
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public bool IsChildOf(Transform p) {
            for (var t = this; t != null; t = t.parent) if (t == p) return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform {
        public RectTransform(IntPtr pointer) : base(pointer) { }
        public RectTransform() : base() { }
        public Vector2 anchorMin { get => Get(new Vector2(0.5f, 0.5f)); set => Set(value); }
        public Vector2 anchorMax { get => Get(new Vector2(0.5f, 0.5f)); set => Set(value); }
        public Vector2 offsetMin { get => Get(Vector2.zero); set => Set(value); }
        public Vector2 offsetMax { get => Get(Vector2.zero); set => Set(value); }
        public Vector2 pivot { get => Get(new Vector2(0.5f, 0.5f)); set => Set(value); }
        public Vector2 anchoredPosition { get => Get(Vector2.zero); set => Set(value); }
        public Vector2 sizeDelta { get => Get(new Vector2(100, 100)); set => Set(value); }
    }
}
