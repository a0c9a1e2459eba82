// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): objects, components, transforms,
// a frame driver, keyboard input and the plain data of the render types the plugins touch. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt(Dot(a - b, a - b));
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0, 0, 0, 1);

        // Unity's order: Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(0, y) * Axis(1, x) * Axis(2, z);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        private static Quaternion Axis(int axis, float degrees)
        {
            float h = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h), c = MathF.Cos(h);
            return axis == 0 ? new(0, s, 0, c) : axis == 1 ? new(s, 0, 0, c) : new(0, 0, s, c);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Atan(float f) => MathF.Atan(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        /// <summary>
        /// Near zero this stub treats values within 1e-5 as equal; Unity's lower bound is eight
        /// times Mathf.Epsilon, so it tells tiny values apart.
        /// </summary>
        public static bool Approximately(float a, float b) => MathF.Abs(a - b) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), 1e-5f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;

        // Smooth value noise in [0, 1].
        public static float PerlinNoise(float x, float y)
        {
            static float Cell(int i, int j)
            {
                uint h = (uint)(i * 374761393 + j * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                return (h >> 16) / 65535f;
            }
            // Unlike Unity's gradient noise, this blends hashed values at the four surrounding
            // whole-number points, so the same inputs give other results.
            int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
            float fx = x - xi, fy = y - yi;
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            float top = Cell(xi, yi) + (Cell(xi + 1, yi) - Cell(xi, yi)) * fx;
            float bottom = Cell(xi, yi + 1) + (Cell(xi + 1, yi + 1) - Cell(xi, yi + 1)) * fx;
            return top + (bottom - top) * fy;
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        public static int Range(int min, int max) => Source.Next(min, max);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None, BackQuote, Q, LeftShift }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Down = new();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        // Host side: a press is "down" for the next frame and held until released.
        public static void Press(KeyCode key) { Held.Add(key); Down.Add(key); }
        public static void Release(KeyCode key) => Held.Remove(key);
        internal static void EndFrame() => Down.Clear();
    }

    public static class SystemInfo
    {
        // Host side: a headless process has the Null device.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

#pragma warning disable 660, 661 // equality is by reference, with destroyed objects equal to null
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        internal bool destroyed;
        public HideFlags hideFlags;
        public virtual string name { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override string ToString() => name;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            Transform t = (copy as GameObject ?? ((Component)(object)copy).gameObject).transform;
            t.SetPositionAndRotation(position, rotation);
            return copy;
        }

        // Clones the hierarchy with its components' public fields; references into the original point at the copy.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = Copy(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is not Component from || from is Transform) continue;
                var to = (Component)pair.Value;
                // Unity copies serialized fields, private [SerializeField] ones included; this
                // stub copies public instance fields only, and no properties.
                foreach (FieldInfo f in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    f.SetValue(to, Remap(f.GetValue(from), map));
                if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabled;
            }
            if (worldPositionStays) root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            root.transform.SetParent(parent, worldPositionStays);
            foreach (Object o in map.Values) if (o is Component c && c is not Transform) Engine.Wake(c);
            return (T)map[original];
        }

        private static GameObject Copy(GameObject g, Dictionary<Object, Object> map)
        {
            var n = new GameObject(g.name) { layer = g.layer, hideFlags = g.hideFlags };
            n.SetActive(g.activeSelf);
            n.transform.localPosition = g.transform.localPosition;
            n.transform.localRotation = g.transform.localRotation;
            n.transform.localScale = g.transform.localScale;
            map[g] = n;
            map[g.transform] = n.transform;
            foreach (Component c in g.components)
                if (c is not Transform) map[c] = n.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in g.transform.children)
                Copy(child.gameObject, map).transform.SetParent(n.transform, false);
            return n;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (value is not Object[] array) return value;
            var copy = (Object[])Array.CreateInstance(array.GetType().GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++) copy[i] = (Object)Remap(array[i], map);
            return copy;
        }

        // Runs OnDisable and OnDestroy now; the object then compares equal to null.
        public static void Destroy(Object obj)
        {
            // Unity destroys at the end of the current frame; this stub destroys at once.
            if (obj == null) return;
            if (obj is GameObject g)
            {
                if (!GameObject.All.Remove(g)) return;
                foreach (Transform child in g.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in g.components.ToArray()) if (c is not Transform) Destroy(c);
                g.transform.SetParent(null, true);
                g.transform.destroyed = true;
            }
            else if (obj is Component c && c is not Transform)
            {
                bool active = c.gameObject.activeInHierarchy;
                if (!c.gameObject.components.Remove(c)) return;
                if (c is Behaviour b && b.enabled && active) Engine.Send(c, "OnDisable");
                Engine.Send(c, "OnDestroy");
            }
            obj.destroyed = true;
        }
    }
#pragma warning restore 660, 661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Activation wakes what was added while inactive, as in Unity; deactivation disables.
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            if (!value && activeInHierarchy)
                foreach (Behaviour b in GetComponentsInChildren<Behaviour>()) if (b.enabled) Engine.Send(b, "OnDisable");
            activeSelf = value;
            if (value) foreach (Component c in GetComponentsInChildren<Component>()) Engine.Wake(c);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Depth first; without includeInactive, inactive objects and everything under them are left out.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeSelf) return;
                found.AddRange(g.components.OfType<T>());
                foreach (Transform child in g.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true, started;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 p = Quaternion.Inverse(parent.rotation) * (value - parent.position), s = parent.lossyScale;
                localPosition = new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        /// <summary>
        /// When worldPositionStays is true, Unity also changes localScale to keep the world scale;
        /// this stub keeps only position and rotation.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }

        /// <summary>
        /// Only direct children with this exact name; Unity's Find also follows paths such as
        /// "a/b".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == ancestor) return true;
            return false;
        }
    }

    // The frame driver: the host calls Engine.RunFrame as the game loop would.
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // FixedUpdate is never sent, unlike in Unity's loop.
            var live = GameObject.All.ToArray().SelectMany(g => g.components.OfType<Behaviour>()).ToArray();
            foreach (Behaviour b in live)
                if (Runs(b) && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (Behaviour b in live)
                    if (Runs(b) && b.started) Send(b, message);
            Input.EndFrame();
        }

        private static bool Runs(Behaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        // Awake once, when the object is first active; then OnEnable for an enabled behaviour.
        internal static void Wake(Component c)
        {
            if (!c.gameObject.activeInHierarchy) return;
            if (!c.awake) { c.awake = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
        }

        // Calls a message method (public or not, declared anywhere up the hierarchy) the way Unity does.
        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(type, message)] = m;
            }
            // An exception from the message reaches the caller and ends the frame, where Unity
            // logs it and goes on with the other scripts.
            m?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle = 21.8f;
        public int cullingMask = -1;
        public Texture cookie;
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        public Material() { }
        public Material(Material source) { name = source.name; _colors = new(source._colors); }
        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.GetValueOrDefault(property);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = Array.Empty<Material>();
        private bool _instanced;

        // This renderer's own copies of its materials, made on first use.
        public Material[] materials
        {
            get
            {
                if (!_instanced) { sharedMaterials = Array.ConvertAll(sharedMaterials, m => m == null ? null : new Material(m)); _instanced = true; }
                return sharedMaterials;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public enum TextureFormat { RGBAHalf }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel = 1;
    }

    // Pixels go to the GPU, which isn't here.
    public class Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : Texture
    {
        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float pitch = 1f;

        // What was played, so a host can show it: clip, volume and the pitch at the time.
        public List<(AudioClip clip, float volume, float pitch)> Played { get; } = new();
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Played.Add((clip, volumeScale, pitch));
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        // Against the axis-aligned world bounds of every live BoxCollider on a layer in the mask.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // Unlike Unity: the query argument is ignored, a ray starting inside a box hits it at
            // distance 0, and distances count in lengths of direction, which Unity normalizes.
            hit = new RaycastHit { distance = float.MaxValue };
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            foreach (GameObject g in GameObject.All)
                foreach (BoxCollider box in g.GetComponents<BoxCollider>())
                {
                    if (!g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                    Vector3 c = box.transform.position + box.center, h = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                    float[] lo = { c.x - h.x, c.y - h.y, c.z - h.z }, hi = { c.x + h.x, c.y + h.y, c.z + h.z };
                    float near = 0f, far = maxDistance;
                    for (int i = 0; i < 3; i++)
                    {
                        if (MathF.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) far = -1f; continue; }
                        float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                        near = MathF.Max(near, MathF.Min(t1, t2));
                        far = MathF.Min(far, MathF.Max(t1, t2));
                    }
                    if (near <= far && near < hit.distance) hit = new RaycastHit { distance = near, collider = box };
                }
            return hit.collider != null;
        }
    }

    public class ParticleSystem : Component
    {
        private Color _startColor = Color.white;
        public MainModule main => new(this);

        public struct MainModule(ParticleSystem system)
        {
            public Color startColor { get => system._startColor; set => system._startColor = value; }
        }
    }

    public enum HumanBodyBones { Hips, Head }

    public class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> _bones = new();
        /// <summary>
        /// True once any bone is set; Unity decides from the avatar.
        /// </summary>
        public bool isHuman => _bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => _bones.GetValueOrDefault(bone);

        // Host side: builds the humanoid rig.
        public void SetBone(HumanBodyBones bone, Transform t) => _bones[bone] = t;
    }

    // No bundle data is parsed: every asset is a blank model, a GameObject named after it holding one MeshRenderer.
    public class AssetBundle : Object
    {
        // As with a stream-backed bundle, assets load only while its stream is open.
        private Stream _stream;

        public static AssetBundle LoadFromStream(Stream stream) => stream != null ? new AssetBundle { _stream = stream } : throw new ArgumentNullException(nameof(stream));

        public T LoadAsset<T>(string path) where T : Object
        {
            if (!_stream.CanRead) return null;
            var model = new GameObject(Path.GetFileNameWithoutExtension(path));
            model.AddComponent<MeshRenderer>();
            // Any T but GameObject gives null, though the model object has already been made.
            return model as T;
        }

        /// <summary>
        /// Does nothing; Unity's Unload(true) also destroys the objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
