// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.Audio): objects and
// their lifetime, the scene hierarchy, components, time, physics raycasts and the rendering and audio
// types the plug-in builds. Nothing is drawn or played; the objects hold what is set on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction happens at once, and OnDestroy is sent immediately. Unity defers destruction
        /// to the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject g) g.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }
        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).transform.Root().gameObject.keep = true;

        /// <summary>
        /// Only a GameObject can be copied, and worldPositionStays is ignored. The copy keeps the
        /// original's local position, rotation and scale, which matches Unity only when the flag is
        /// false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject copy = ((GameObject)(Object)original).Clone(parent);
            copy.name = original.name + "(Clone)";
            return (T)(Object)copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            GameObject g = (GameObject)(Object)copy;
            g.transform.position = position; g.transform.rotation = rotation;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        bool active = true;
        internal bool keep;
        public int layer;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            All.Add(this);
            foreach (Type type in types) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes. Unity would also send OnEnable or OnDisable, and would send Awake
        /// to components being activated for the first time.
        /// </summary>
        public void SetActive(bool value) => active = value;

        void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour m && activeInHierarchy) m.Send("Awake");
            return c;
        }
        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour m) m.Send("OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        internal IEnumerable<Component> Components => components.ToArray();

        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) RemoveComponent(c);
            transform.SetParent(null, false);
            destroyed = true;
            All.Remove(this);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, active = active };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, false);
            // Components are shallow copies, and no Awake is sent. References to objects inside
            // the copied tree still point at the originals, not at their clones. Both of these
            // differ from Unity.
            foreach (Component c in components) if (!(c is Transform)) copy.Attach(c.Copy());
            foreach (Transform child in transform.Children) child.gameObject.Clone(copy.transform).name = child.name;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal Component Copy() => (Component)MemberwiseClone();
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (Transform child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform Root() => parent == null ? this : parent.Root();
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 position = this.position; Quaternion rotation = this.rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            // Only position and rotation are kept. Unity also adjusts localScale to keep the world
            // scale.
            if (worldPositionStays) { this.position = position; this.rotation = rotation; }
        }
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent == null ? p : parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }
        internal void Send(string message) => Message(GetType(), message)?.Invoke(this, null);
    }

    public static class Time
    {
        /// <summary>
        /// These values change only when assigned, not every frame as in Unity.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen has a fixed, assignable size rather than the display's size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum KeyCode
    {
        None, F8, LeftAlt, RightAlt, LeftControl, RightControl, LeftShift, RightShift, LeftCommand, RightCommand,
        Mouse0, Mouse1, Mouse2, Escape, Return
    }
    public enum CursorLockMode { None, Locked, Confined }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class Camera : Behaviour
    {
        public float farClipPlane = 1000;
        /// <summary>
        /// Any enabled camera on an active object qualifies, and the earliest created one wins.
        /// Unity's Camera.main takes only cameras tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.All.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c && c.enabled);
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed table of layer names stands in for the project's layer settings.
        /// </summary>
        static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        { ["Default"] = 0, ["piece"] = 10, ["terrain"] = 11, ["static_solid"] = 15, ["piece_nonsolid"] = 16 };
        public static int NameToLayer(string name) => layers.TryGetValue(name, out int layer) ? layer : -1;
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }
    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one, center;

        // The slab test in the box's own space, where it is axis aligned; t is shared by both spaces.
        internal bool Hit(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformPoint(origin + direction) - center - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, half = { size.x / 2, size.y / 2, size.z / 2 };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ds[i]) < 1e-9f) { if (MathF.Abs(os[i]) > half[i]) { distance = 0; return false; } continue; }
                float a = (-half[i] - os[i]) / ds[i], b = (half[i] - os[i]) / ds[i];
                near = MathF.Max(near, MathF.Min(a, b)); far = MathF.Min(far, MathF.Max(a, b));
            }
            // A ray that starts inside the box reports a hit at its exit distance. Unity's
            // raycasts do not detect colliders that contain the ray origin.
            distance = near >= 0 ? near : far;
            return near <= far && far >= 0;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>
        /// Only enabled BoxColliders on active objects are tested, and the trigger query argument
        /// is ignored.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            direction = direction.normalized;
            bool found = false;
            foreach (GameObject g in GameObject.All)
            {
                if (!g.activeInHierarchy || (layerMask & 1 << g.layer) == 0) continue;
                foreach (BoxCollider box in g.Components.OfType<BoxCollider>())
                    if (box.enabled && box.Hit(origin, direction, out float t) && t <= maxDistance && (!found || t < hit.distance))
                    {
                        found = true;
                        hit = new RaycastHit { point = origin + direction * t, distance = t, collider = box };
                    }
            }
            return found;
        }
    }

    public sealed class Shader : Object
    {
        static readonly string[] builtIn = { "Sprites/Default", "Standard" };
        /// <summary>
        /// Only the two listed names are found, and each call gives a new Shader.
        /// </summary>
        public static Shader Find(string name) => builtIn.Contains(name) ? new Shader { name = name } : null;
    }
    public sealed class Material : Object
    {
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
    }
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colours = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colours[name] = value;
    }
    public enum TextureFormat { RGBA32 }
    public sealed class Texture2D : Object
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => pixels = new Color[width * height];
        public void SetPixels(Color[] colours) => pixels = (Color[])colours.Clone();
        public void Apply() { }
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// The rectangle and pivot are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Color[] colors;
        public Vector2[] uv;
        public int[] triangles;
        public Bounds bounds;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds { center = (min + max) / 2, extents = (max - min) / 2 };
        }
    }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public MaterialPropertyBlock propertyBlock;
        public void SetPropertyBlock(MaterialPropertyBlock block) => propertyBlock = block;
    }
    public sealed class MeshRenderer : Renderer { }
    public enum LineAlignment { View, TransformZ }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public bool useWorldSpace = true;
        public LineAlignment alignment;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
    public struct LOD
    {
        public Renderer[] renderers;
    }
    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        /// <summary>
        /// This always returns an empty array, since nothing assigns lods. Unity returns the
        /// group's configured levels.
        /// </summary>
        public LOD[] GetLODs() => lods;
    }

    public sealed class AudioClip : Object
    {
        float[] samples;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool loop, playOnAwake = true;
        public float spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1, volume = 1;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true after a non-looping clip would have ended, until Stop is called,
        /// and playOnAwake never starts playback. In Unity both follow the actual playback.
        /// </summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
