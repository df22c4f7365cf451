// Stand-in for the engine's runtime services: time, input, cursor, screen, camera, physics casts,
// audio (the one-shot speaker prints what it plays), lights, line renderers, materials, fonts,
// particle systems, the canvas and the immediate-mode GUI. Plain but real: values are kept,
// casts test the active colliders, and what OnGUI drew last frame is kept for the game's status.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine {
    using UnityEngine.Rendering;

    public static class Time {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// In this stub this equals game time, unlike Unity, where realtimeSinceStartup follows the
        /// wall clock and is not affected by timeScale.
        /// </summary>
        public static float realtimeSinceStartup => time;
        // the frame loop: one fixed step, then the delayed destroys that are due
        internal static void Step() {
            // Every frame lasts exactly 1/60 s here, unlike Unity, where deltaTime is the measured
            // length of the last frame.
            deltaTime = 1f / 60f; time += deltaTime;
            Object.RunDelayedDestroys();
        }
    }

    public enum KeyCode { None, R, U, F3, F9 }

    public static class Input {
        static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        internal static void Press(KeyCode key) => _down.Add(key);
        internal static void EndFrame() => _down.Clear();
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor {
        /// <summary>
        /// Starts as Locked in this stub, unlike Unity, whose default is CursorLockMode.None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen {
        /// <summary>
        /// These are fixed at 1920 x 1080 here, unlike Unity, which reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Camera : Behaviour {
        public Camera(IntPtr pointer) : base(pointer) { }
        public Camera() : base() { }
        public float fieldOfView { get => Get(60f); set => Set(value); }
        // the first active camera: here the local player's
        public static Camera main => Object.All.OfType<Camera>().FirstOrDefault(c => !c.Destroyed && c.enabled && Active(c));
    }

    // ---------------- physics ----------------
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component {
        public Collider(IntPtr pointer) : base(pointer) { }
        public Collider() : base() { }
        public bool isTrigger { get => Get(false); set => Set(value); }
        public bool enabled { get => Get(true); set => Set(value); }
        // a sphere of radius r swept along the unit direction d (r = 0: a ray); a cast that
        // starts inside hits at 0 when it is a sphere and not at all when it is a ray
        internal virtual bool Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit) { hit = default; return false; }
        protected bool Hit(float t, float max, Vector3 point, Vector3 normal, out RaycastHit hit) {
            hit = new RaycastHit { collider = this, point = point, normal = normal, distance = t };
            return t >= 0f && t <= max;
        }
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
    }

    public class SphereCollider : Collider {
        public SphereCollider(IntPtr pointer) : base(pointer) { }
        public SphereCollider() : base() { }
        public float radius { get => Get(0.5f); set => Set(value); }
        internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit) {
            hit = default;
            Vector3 c = transform.position; float R = radius * MaxAbs(transform.lossyScale);
            Vector3 oc = o - c; float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - (R + r) * (R + r);
            if (cc <= 0f) return r > 0f && Hit(0f, max, o, -d, out hit);
            float disc = b * b - cc; if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            Vector3 n = (o + d * t - c).normalized;
            return Hit(t, max, c + n * R, n, out hit);
        }
    }

    // axis-aligned: rotation is not applied
    public class BoxCollider : Collider {
        public BoxCollider(IntPtr pointer) : base(pointer) { }
        public BoxCollider() : base() { }
        public Vector3 size { get => Get(Vector3.one); set => Set(value); }
        internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit) {
            hit = default;
            Vector3 c = transform.position, h = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            float[] oc = { o.x - c.x, o.y - c.y, o.z - c.z }, dd = { d.x, d.y, d.z }, hh = { Math.Abs(h.x) + r, Math.Abs(h.y) + r, Math.Abs(h.z) + r };
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++) {
                if (Math.Abs(dd[i]) < 1e-8f) { if (Math.Abs(oc[i]) > hh[i]) return false; continue; }
                float t1 = (-hh[i] - oc[i]) / dd[i], t2 = (hh[i] - oc[i]) / dd[i];
                if (Math.Min(t1, t2) > tmin) { tmin = Math.Min(t1, t2); axis = i; sign = dd[i] > 0 ? -1f : 1f; }
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            if (tmax < tmin || tmax < 0f) return false;
            if (tmin < 0f) return r > 0f && Hit(0f, max, o, -d, out hit);
            Vector3 p = o + d * tmin;
            p = new Vector3(Mathf.Clamp(p.x, c.x - Math.Abs(h.x), c.x + Math.Abs(h.x)), Mathf.Clamp(p.y, c.y - Math.Abs(h.y), c.y + Math.Abs(h.y)), Mathf.Clamp(p.z, c.z - Math.Abs(h.z), c.z + Math.Abs(h.z)));
            var n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return Hit(tmin, max, p, n, out hit);
        }
    }

    public static class Physics {
        static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Object.All.OfType<Collider>().ToList()) {
                if (c.Destroyed || !c.enabled || !Object.Active(c) || ((1 << c.gameObject.layer) & layerMask) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (c.Cast(origin, d, radius, maxDistance, out RaycastHit h)) hits.Add(h);
            }
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            var all = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
    }

    // ---------------- audio ----------------
    public class AudioClip : Object {
        public AudioClip(IntPtr pointer) : base(pointer) { }
        public AudioClip() : base() { }
        public float length { get => Get(1f); internal set => Set(value); }
    }

    public class AudioSource : Behaviour {
        public AudioSource(IntPtr pointer) : base(pointer) { }
        public AudioSource() : base() { }
        public AudioClip clip { get => Get<AudioClip>(); set => Set(value); }
        public float volume { get => Get(1f); set => Set(value); }
        public bool loop { get => Get(false); set => Set(value); }
        public bool isPlaying => Get(false, "playing") && enabled && Active(this) && clip != null
            && (loop || Time.time < Get(0f, "startedAt") + clip.length);
        public void Play() { Set(true, "playing"); Set(Time.time, "startedAt"); }
        public void Stop() => Set(false, "playing");

        // the speaker: one line per sound, then a source that plays it out where it was placed
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) {
            var cam = Camera.main;
            float d = cam != null ? Vector3.Distance(cam.transform.position, position) : 0f;
            Console.WriteLine("[speaker] '" + clip.name + "' " + d.ToString("0.0") + " m away, volume " + volume.ToString("0.00"));
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var a = go.AddComponent<AudioSource>();
            a.clip = clip; a.volume = volume; a.Play();
            Object.Destroy(go, clip.length);
        }
    }

    // ---------------- rendering ----------------
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour {
        public Light(IntPtr pointer) : base(pointer) { }
        public Light() : base() { }
        public LightType type { get => Get(LightType.Point); set => Set(value); }
        public Color color { get => Get(Color.white); set => Set(value); }
        public float range { get => Get(10f); set => Set(value); }
        public float intensity { get => Get(1f); set => Set(value); }
        public LightShadows shadows { get => Get(LightShadows.None); set => Set(value); }
    }

    public class Shader : Object {
        public Shader(IntPtr pointer) : base(pointer) { }
        public Shader() : base() { }
        // the engine's built-in shaders are there by name
        public static Shader Find(string name) => All.OfType<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
    }

    public class Material : Object {
        public Material(IntPtr pointer) : base(pointer) { }
        public Material() : base() { }
        public Material(Shader shader) : base() { this.shader = shader; name = shader.name; }
        public Shader shader { get => Get<Shader>(); set => Set(value); }
    }

    public class LineRenderer : Component {
        public LineRenderer(IntPtr pointer) : base(pointer) { }
        public LineRenderer() : base() { }
        public int positionCount { get => Get(2); set { Set(value); Set(new Vector3[value], "positions"); } }
        public bool useWorldSpace { get => Get(true); set => Set(value); }
        public float startWidth { get => Get(1f); set => Set(value); }
        public float endWidth { get => Get(1f); set => Set(value); }
        public Material material { get => Get<Material>(); set => Set(value); }
        public Color startColor { get => Get(Color.white); set => Set(value); }
        public Color endColor { get => Get(Color.white); set => Set(value); }
        public ShadowCastingMode shadowCastingMode { get => Get(ShadowCastingMode.On); set => Set(value); }
        public bool receiveShadows { get => Get(true); set => Set(value); }
        public void SetPosition(int index, Vector3 position) => Get(new Vector3[positionCount], "positions")[index] = position;
    }

    public class Font : Object {
        public Font(IntPtr pointer) : base(pointer) { }
        public Font() : base() { }
    }

    public class Sprite : Object {
        public Sprite(IntPtr pointer) : base(pointer) { }
        public Sprite() : base() { }
    }

    public class ParticleSystem : Component {
        public ParticleSystem(IntPtr pointer) : base(pointer) { }
        public ParticleSystem() : base() { }
        // read and write through to the system
        public struct MainModule {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public float duration { get => _ps.Get(1f, "duration"); set => _ps.Set(value, "duration"); }
            public float startLifetimeMultiplier { get => _ps.Get(1f, "startLifetime"); set => _ps.Set(value, "startLifetime"); }
            public float simulationSpeed { get => _ps.Get(1f, "simulationSpeed"); set => _ps.Set(value, "simulationSpeed"); }
        }
        public MainModule main => new MainModule(this);
        internal new T Get<T>(T fallback, string name) => base.Get(fallback, name);
        internal new void Set(object value, string name) => base.Set(value, name);

        public bool isPlaying => Get(false, "playing") && Active(this)
            && Time.time < Get(0f, "startedAt") + (main.duration + main.startLifetimeMultiplier) / Math.Max(0.01f, main.simulationSpeed);
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) { p.Set(true, "playing"); p.Set(Time.time, "startedAt"); } }
        public void Stop(bool withChildren) { foreach (var p in Systems(withChildren)) p.Set(false, "playing"); }
        /// <summary>
        /// Clear stops the system in this stub, unlike Unity, where Clear only removes the live
        /// particles and a playing system keeps emitting.
        /// </summary>
        public void Clear(bool withChildren) { foreach (var p in Systems(withChildren)) p.Set(false, "playing"); }
        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public class Canvas : Behaviour {
        public Canvas(IntPtr pointer) : base(pointer) { }
        public Canvas() : base() { }
        public int sortingOrder { get => Get(0); set => Set(value); }
    }

    // ---------------- immediate-mode GUI ----------------
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState { public Color textColor = Color.black; }

    public class GUIStyle {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; font = other.font; normal.textColor = other.normal.textColor; }
        public int fontSize;
        public TextAnchor alignment;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI {
        public static GUISkin skin { get; } = new GUISkin();
        // what was drawn this frame, and a pending click on a control by the start of its label
        internal static readonly List<string> Drawn = new List<string>();
        internal static string Click;
        public static void Box(Rect position, string text) => Drawn.Add("box: " + text);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add("label: " + text);
        public static bool Toggle(Rect position, bool value, string text) {
            Drawn.Add("toggle [" + (value ? "x" : " ") + "] " + text);
            if (Click == null || !text.StartsWith(Click, StringComparison.OrdinalIgnoreCase)) return value;
            Click = null;
            return !value;
        }
    }
}
