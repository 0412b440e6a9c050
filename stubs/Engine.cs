// Stand-in for the Unity engine: only the members that src/ and the host call, nothing rendered.
// Objects live in GameObject.All; the host runs the frames with Frame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public static void Destroy(Object o)
        {
            // Passing a component removes its whole GameObject and every child at once. Unity's
            // Destroy on a component removes only that component, and it does so at the end of the
            // frame.
            var go = o as GameObject ?? ((Component)o).gameObject;
            go.transform.SetParent(null, false);
            foreach (var t in go.transform.GetComponentsInChildren<Transform>(true))
            {
                GameObject.All.Remove(t.gameObject);
                foreach (var m in t.gameObject.components.OfType<MonoBehaviour>()) m.Send("OnDestroy");
            }
        }

        // Clones the object with its children; references inside the copy point into the copy, and
        // listeners added at run time are not copied, as in the engine.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // The original must be a component: a GameObject fails this cast, while Unity's
            // Instantiate also takes a GameObject.
            var root = Clone(((Component)(Object)original).gameObject, parent, map);
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                        else if (v is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(f.FieldType));
                    }
            root.Wake();
            return (T)map[original];
        }

        static GameObject Clone(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { activeSelf = src.activeSelf };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components.Skip(1))
            {
                var k = (Component)c.MemberwiseClone();
                if (k is MonoBehaviour m) m.awake = m.started = false;
                map[c] = k;
                go.components.Add(k);
            }
            foreach (Transform ch in src.transform) Clone(ch.gameObject, go.transform, map);
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        public static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];

        public GameObject(string name = null)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            Wake();
            return c;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        // Awake runs once, when the object is first active in the scene.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var m in transform.GetComponentsInChildren<MonoBehaviour>(false).Where(m => !m.awake).ToList())
            {
                m.awake = true;
                m.Send("Awake");
            }
        }

        // An exception in a script is logged, and the frame goes on.
        internal static bool Try(Func<bool> step)
        {
            try { return step(); }
            catch (Exception e)
            {
                Debug.LogError(e.InnerException ?? e);
                return false;
            }
        }

        // One frame: Start before the first Update, then Update, then one step of each coroutine.
        public static void Frame()
        {
            foreach (var m in All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList())
            {
                if (!m.started) { m.started = true; m.Send("Start"); }
                m.Send("Update");
            }
            // A coroutine resumes on the next frame whatever it yields. Unity waits on yield
            // instructions such as WaitForSeconds.
            foreach (var c in Coroutine.Running.ToList())
                if (!c.owner.gameObject.activeInHierarchy || !All.Contains(c.owner.gameObject) || !Try(c.routine.MoveNext)) Coroutine.Running.Remove(c);
            Input.down = false;
            Time.frameCount++;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T c) return c;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            gameObject.activeInHierarchy || includeInactive
                ? gameObject.components.OfType<T>().Concat(transform.children.Where(c => includeInactive || c.gameObject.activeSelf)
                    .SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : new T[0];
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition, localScale = new Vector3(1, 1, 1);
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Matrix4x4 localToWorldMatrix => parent == null ? Local : Local * parent.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        Matrix4x4 Local => Matrix4x4.TRS(localPosition, localRotation, localScale);

        /// <summary>
        /// worldPositionStays is ignored, so the local values are kept and the world pose changes
        /// with the parent. Unity, given true, adjusts the local values to keep the world pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            gameObject.Wake();
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal void Send(string message)
        {
            var m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (m != null) GameObject.Try(() => m.Invoke(this, null) == null);
        }

        // The coroutine runs to its first yield at once, then one step a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            if (routine.MoveNext()) Coroutine.Running.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) => Coroutine.Running.Remove(c);
    }

    public class Coroutine
    {
        public static readonly List<Coroutine> Running = new List<Coroutine>();
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type type) => m_Type0 = type;
    }

    public static class Application
    {
        public static int targetFrameRate;
        /// <summary>
        /// This is the program's own folder, not Unity's data folder (Assets in the editor, the
        /// _Data folder in a player).
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>
        /// Prints the address where Unity opens it in a browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("open " + url);
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 96, where Unity reports the display's value. SetResolution below ignores
        /// fullscreen.
        /// </summary>
        public static float dpi = 96;
        public static int width = 1200, height = 700;
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public static class Time { public static int frameCount; }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) =>
            System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
    }

    public class TextAsset : Object { public string text; }
    public class Texture : Object { }
    public class Texture2D : Texture { }

    // Reads the files that the build copies into Resources/ beside the program.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            // A missing folder makes Directory.GetFiles throw, where Unity's Resources.Load
            // returns null.
            var file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path)), Path.GetFileName(path) + ".*").FirstOrDefault();
            if (file == null) return null;
            // Any type but TextAsset comes back as an empty Texture2D with nothing read from the
            // file. Unity loads the asset's content as its stored type.
            Object o = typeof(T) == typeof(TextAsset) ? new TextAsset { text = File.ReadAllText(file) } : new Texture2D();
            o.name = Path.GetFileName(path);
            return (T)o;
        }
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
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
        public static Vector3 zero => default;
        public Vector3 normalized => ((N.Vector3)this).Length() > 1e-5f ? N.Vector3.Normalize(this) : zero;
        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => (N.Vector3)a + (N.Vector3)b;
        public static Vector3 operator -(Vector3 a, Vector3 b) => (N.Vector3)a - (N.Vector3)b;
        public static Vector3 operator -(Vector3 a) => -(N.Vector3)a;
        public static Vector3 operator *(Vector3 a, float f) => (N.Vector3)a * f;
        public static Vector3 operator /(Vector3 a, float f) => (N.Vector3)a / f;
        /// <summary>
        /// Compares exactly, where Unity's == counts vectors that differ by a tiny amount as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (N.Vector3)a == (N.Vector3)b;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => ((N.Vector3)this).GetHashCode();
        public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a, b);
        public static Vector3 Cross(Vector3 a, Vector3 b) => N.Vector3.Cross(a, b);
        public static Vector3 Min(Vector3 a, Vector3 b) => N.Vector3.Min(a, b);
        public static Vector3 Max(Vector3 a, Vector3 b) => N.Vector3.Max(a, b);
    }

    public struct Quaternion
    {
        N.Quaternion q;
        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };
        public static Vector3 operator *(Quaternion a, Vector3 v) => N.Vector3.Transform(v, a.q);
        /// <summary>
        /// Compares exactly, where Unity's == counts rotations whose dot product is within a tiny
        /// epsilon of one as equal.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => a.q == b.q;
        public static bool operator !=(Quaternion a, Quaternion b) => a.q != b.q;
        public override bool Equals(object o) => o is Quaternion b && b == this;
        public override int GetHashCode() => q.GetHashCode();
        public static implicit operator N.Quaternion(Quaternion a) => a.q;

        // Turns z first, then x, then y, as the engine does.
        public static Quaternion Euler(Vector3 e) =>
            new Quaternion { q = N.Quaternion.CreateFromYawPitchRoll(e.y * Deg, e.x * Deg, e.z * Deg) };
        public Vector3 eulerAngles
        {
            get
            {
                var m = N.Matrix4x4.CreateFromQuaternion(q);
                float x = MathF.Asin(Math.Clamp(-m.M32, -1, 1));
                float y = MathF.Abs(m.M32) < 0.9999f ? MathF.Atan2(m.M31, m.M33) : MathF.Atan2(-m.M13, m.M11);
                float z = MathF.Abs(m.M32) < 0.9999f ? MathF.Atan2(m.M12, m.M22) : 0;
                return new Vector3(Wrap(x), Wrap(y), Wrap(z));
            }
        }
        static float Wrap(float r) => (r / Deg + 360) % 360;
        const float Deg = MathF.PI / 180;

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            N.Vector3 a = from.normalized, b = to.normalized, axis = N.Vector3.Cross(a, b);
            float d = N.Vector3.Dot(a, b);
            if (axis.Length() < 1e-6f)
                axis = d > 0 ? N.Vector3.UnitX : N.Vector3.Normalize(N.Vector3.Cross(a, MathF.Abs(a.X) < 0.9f ? N.Vector3.UnitX : N.Vector3.UnitY));
            return new Quaternion { q = N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis), MathF.Acos(Math.Clamp(d, -1, 1))) };
        }
    }

    // Row-vector matrices, as System.Numerics keeps them: a * b applies a first.
    public struct Matrix4x4
    {
        N.Matrix4x4 m;
        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s) =>
            new Matrix4x4 { m = N.Matrix4x4.CreateScale(s) * N.Matrix4x4.CreateFromQuaternion(r) * N.Matrix4x4.CreateTranslation(t) };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = a.m * b.m };
        public Matrix4x4 inverse { get { N.Matrix4x4.Invert(m, out var i); return new Matrix4x4 { m = i }; } }
        public Vector3 MultiplyPoint3x4(Vector3 v) => N.Vector3.Transform(v, m);
        public Vector3 MultiplyVector(Vector3 v) => N.Vector3.TransformNormal(v, m);
    }

    public struct Bounds
    {
        public Vector3 min, max;
        public Vector3 center => (min + max) / 2;
        public Vector3 size => max - min;
    }

    public struct Color
    {
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
    }

    public struct Ray { public Vector3 origin, direction; }

    public struct RaycastHit
    {
        public Transform transform;
        public Vector3 normal;
        public float distance;
    }

    public enum MeshTopology { Triangles, Lines }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;
        public Color[] colors;
        public MeshTopology topology;
        public void SetIndices(int[] indices, MeshTopology t, int submesh) { triangles = indices; topology = t; }
    }

    public class MeshFilter : Component { public Mesh mesh; }
    public class Collider : Component { }
    public class MeshCollider : Collider { public Mesh sharedMesh; }

    public static class Input
    {
        public static Vector3 mousePosition;
        internal static bool down;
        public static bool GetMouseButtonDown(int button) => button == 0 && down;
        public static void Click(float x, float y) { mousePosition = new Vector3(x, y, 0); down = true; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
        /// <summary>
        /// Takes the first active camera on any object. Unity's Camera.main wants an enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.All.Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.gameObject.activeInHierarchy);

        // The camera looks along its +z, with y up on screen.
        public Ray ScreenPointToRay(Vector3 p)
        {
            float h = MathF.Tan(fieldOfView * MathF.PI / 360), w = h * Screen.width / Screen.height;
            var m = transform.localToWorldMatrix;
            var dir = new Vector3((2 * p.x / Screen.width - 1) * w, (2 * p.y / Screen.height - 1) * h, 1);
            return new Ray { origin = m.MultiplyPoint3x4(Vector3.zero), direction = m.MultiplyVector(dir).normalized };
        }
    }

    public static class Physics
    {
        // The nearest triangle of an active MeshCollider that the ray meets.
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = new RaycastHit { distance = float.MaxValue };
            foreach (var c in GameObject.All.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<MeshCollider>()).Where(c => c?.sharedMesh != null))
            {
                var toWorld = c.transform.localToWorldMatrix;
                var v = c.sharedMesh.vertices.Select(toWorld.MultiplyPoint3x4).ToArray();
                var t = c.sharedMesh.triangles;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a, n = Vector3.Cross(e1, e2), s = ray.origin - a;
                    // The sign of det is dropped, so a triangle is hit from either side. Unity's
                    // mesh colliders by default are not hit from the back.
                    float det = -Vector3.Dot(ray.direction, n);
                    if (MathF.Abs(det) < 1e-9f) continue;
                    var q = Vector3.Cross(s, ray.direction);
                    float d = Vector3.Dot(s, n) / det, u = Vector3.Dot(e2, q) / det, w = -Vector3.Dot(e1, q) / det;
                    if (d > 0 && u >= 0 && w >= 0 && u + w <= 1 && d < hit.distance)
                        hit = new RaycastHit { transform = c.transform, distance = d, normal = n.normalized };
                }
            }
            return hit.transform != null;
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        Action calls;
        public void AddListener(Action call) => calls += call;
        public void Invoke() => calls?.Invoke();
    }
    public class UnityEvent<T> : UnityEventBase
    {
        Action<T> calls;
        public void AddListener(Action<T> call) => calls += call;
        public void Invoke(T value) => calls?.Invoke(value);
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Text : Behaviour { public string text; }
    public class RawImage : Behaviour { public Texture texture; }
    public class Selectable : Behaviour { public bool interactable = true; }
    public class Button : Selectable { public UnityEvent onClick = new UnityEvent(); }

    public class InputField : Selectable
    {
        public string text;
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
    }

    public class Toggle : Selectable
    {
        bool on;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
    }

    public class Slider : Selectable
    {
        float v, min, max = 1;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float minValue { get => min; set { min = value; this.value = v; } }
        public float maxValue { get => max; set { max = value; this.value = v; } }
        public float value
        {
            get => v;
            set { value = Math.Clamp(value, min, Math.Max(min, max)); if (v == value) return; v = value; onValueChanged.Invoke(value); }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { public byte[] data; }

    // Fetches at once with HttpClient; the engine's request runs in the background.
    public class UnityWebRequest
    {
        string url;
        public DownloadHandler downloadHandler = new DownloadHandler();
        public static UnityWebRequest Get(string url) => new UnityWebRequest { url = url };
        public object SendWebRequest()
        {
            // A failed fetch is swallowed and leaves data null with no error to read. Unity's
            // request reports the failure in its result and error.
            try { downloadHandler.data = new System.Net.Http.HttpClient().GetByteArrayAsync(url).Result; }
            catch (Exception) { }
            // Returns null where Unity returns an operation to yield on, so a coroutine yielding
            // this result only waits one frame.
            return null;
        }
    }
}
