// Stand-in for the Unity engine: not Unity, only the members that the plugins, the example and the
// tests call, doing plain work. Engine.Frame is the host's frame step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        bool destroyed;
        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;

        /// <summary>Destroys at once: a GameObject with its children and components; OnDestroy runs on behaviours.</summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            // Marks the object dead at once, so a bool test on it turns false straight away; Unity
            // delays the real destruction until after the current Update loop, so there the object
            // still tests true until then.
            o.destroyed = true;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.parent = null;
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b) { Engine.live.Remove(b); Engine.Call(b, "OnDestroy"); }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public GameObject gameObject => this;
        public GameObject(string name) { this.name = name; transform = (Transform)AddComponent(typeof(Transform)); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs before this returns, as in the engine.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake runs here; Unity also calls OnEnable at this point, and Start before the
            // first Update.
            if (c is MonoBehaviour b) { Engine.live.Add(b); Engine.Call(b, "Awake"); }
            return c;
        }
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        /// <summary>
        /// includeInactive is ignored, and every descendant counts; Unity skips inactive objects
        /// unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Descendants().SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent
        {
            get => parentTransform;
            // Only the child lists change, and localPosition and localRotation keep their values;
            // Unity's parent setter keeps the world position and alters the local values instead.
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }

        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
                if (!(t = t.children.FirstOrDefault(c => c.name == part))) return null;
            return t;
        }
        internal IEnumerable<Transform> Descendants() => new[] { this }.Concat(children.SelectMany(c => c.Descendants()));
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Time
    {
        public static float time, deltaTime, realtimeSinceStartup;
    }

    /// <summary>The host's side of the engine: the frame step and a reset between worlds.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        /// <summary>Advances the clocks and runs LateUpdate on live behaviours in DefaultExecutionOrder order.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // realtimeSinceStartup moves only with these frame steps; Unity reads it from the real
            // clock.
            Time.realtimeSinceStartup += deltaTime;
            foreach (var b in live.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray())
                if (b) Call(b, "LateUpdate");
        }

        /// <summary>Destroys every live object and clears the clocks and the address table.</summary>
        public static void Reset()
        {
            foreach (var b in live.ToArray()) Object.Destroy(b.gameObject);
            Time.time = Time.realtimeSinceStartup = 0f;
            AddressableAssets.Addressables.assets.Clear();
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            try { b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + b.GetType().Name + "." + method + ": " + e.InnerException); }
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        public byte[] pixels;
        public static readonly Texture2D blackTexture = new Texture2D(4, 4) { name = "BlackTexture", pixels = new byte[64] };
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// The format, mip-chain and linear arguments are dropped here; Unity keeps them on the
        /// texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG data into the texture as RGBA; false for data that does not decode.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            texture.width = image.Width;
            texture.height = image.Height;
            texture.pixels = image.Data;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also fills public properties and dictionaries, which Unity's JsonUtility does
        /// not read, so such JSON can fill more here than in Unity.
        /// </summary>
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>(), normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public Rendering.IndexFormat indexFormat;
        // Nothing here draws, so bounds and tangents are not kept.
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public Mesh sharedMesh;
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
        public float normalizedTime;
    }

    /// <summary>Layers with names and weights, each in one state with a normalized time; Play sets them.</summary>
    public sealed class Animator : Component
    {
        readonly List<(string name, float weight, AnimatorStateInfo state)> layers = new List<(string, float, AnimatorStateInfo)>();

        /// <summary>Host-side: gives the animator its layers, each of weight 1.</summary>
        public void SetLayers(params string[] names) { layers.Clear(); foreach (var n in names) layers.Add((n, 1f, default)); }
        public int GetLayerIndex(string layerName) => layers.FindIndex(l => l.name == layerName);
        public float GetLayerWeight(int layer) => layers[layer].weight;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => layers[layer].state;
        /// <summary>
        /// A layer of -1 throws here because the list index is out of range; in Unity, -1 plays the
        /// first state with that name.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) =>
            layers[layer] = (layers[layer].name, layers[layer].weight, new AnimatorStateInfo { shortNameHash = StringToHash(stateName), normalizedTime = normalizedTime });

        /// <summary>FNV-1a over the name's UTF-16 units.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            var q = N.Quaternion.Slerp(new N.Quaternion(a.x, a.y, a.z, a.w), new N.Quaternion(b.x, b.y, b.z, b.w), Mathf.Clamp01(t));
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>Indexed as [row, column].</summary>
    public unsafe struct Matrix4x4
    {
        fixed float m[16];
        public float this[int row, int column] { get => m[row + column * 4]; set => m[row + column * 4] = value; }
        public static Matrix4x4 identity { get { var r = new Matrix4x4(); for (int i = 0; i < 4; i++) r[i, i] = 1f; return r; } }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle
    {
        public object Result;
        public AsyncOperationStatus Status;
        public bool IsDone => Status != AsyncOperationStatus.None;
    }

    public struct AsyncOperationHandle<T>
    {
        public T Result;
        public AsyncOperationStatus Status;
        public bool IsDone => Status != AsyncOperationStatus.None;
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> h) => new AsyncOperationHandle { Result = h.Result, Status = h.Status };
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>Host-side: the key-to-asset table that loads answer from.</summary>
        public static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        /// <summary>Completes at once: succeeded with the asset of that key and type, else failed.</summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            assets.TryGetValue(key, out var asset) && asset is T found
                ? new AsyncOperationHandle<T> { Result = found, Status = AsyncOperationStatus.Succeeded }
                : new AsyncOperationHandle<T> { Status = AsyncOperationStatus.Failed };
    }

    public class AssetReferenceT<T> where T : Object
    {
        readonly string guid;
        public AssetReferenceT(string guid) { this.guid = guid; }
        public object RuntimeKey => guid;
        /// <summary>
        /// Any non-empty string counts as valid here; Addressables' AssetReference also requires
        /// the key to parse as a GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(guid);
    }
}
