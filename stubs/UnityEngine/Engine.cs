// Stand-in for the Unity engine (UnityEngine.dll), which no registry serves: a plain engine with
// only what the mod calls and what the host (the example, the tests) needs to play the game's part.
// Game time is simulated: EngineHost.PlayFrame advances it, nothing sleeps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A small engine for a host to drive, with game objects, components, transforms, rotations,
    /// coroutines, text asset bundles and scenes, on simulated time that only EngineHost.PlayFrame
    /// advances.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        // A copy of the GameObject with copies of its components, living in the scene.
        public static GameObject Instantiate(GameObject original)
        {
            // The copy keeps the original's name, while Unity appends "(Clone)"; child transforms
            // are not copied, and the copied components get no Awake call, unlike Unity.
            var copy = new GameObject(original.name);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                copy.components.Add(c.CopyTo(copy));
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            AddComponent(typeof(Transform));
            if (inScene) { scene.Add(this); }
        }

        public Transform transform => (Transform)components[0];

        public static GameObject Find(string name) => scene.FirstOrDefault(g => g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // The engine calls a new component's Awake, as it does for a plug-in the loader adds.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal Component CopyTo(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            // Local position and rotation stay as they are, while Unity's parent setter changes
            // them so that the world position stays the same.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        /// <summary>
        /// Only direct children whose name matches exactly are found, while Unity's Transform.Find
        /// also follows paths split by "/".
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            localRotation = relativeTo == Space.Self ? localRotation * turn : turn * localRotation;
        }
    }

    public enum Space { World, Self }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public override string ToString() => FormattableString.Invariant($"({x:0.###}, {y:0.###}, {z:0.###})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360.0, length = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            float s = (float)(Math.Sin(half) / length);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        // Turns about z, then x, then y, as the engine does.
        public static Quaternion Euler(Vector3 e) =>
            AngleAxis(e.y, Vector3.up) * AngleAxis(e.x, new Vector3(1f, 0f, 0f)) * AngleAxis(e.z, new Vector3(0f, 0f, 1f));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Max(0f, Math.Min(1f, t));
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        internal static double gameTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute
    {
        /// <summary>
        /// This stub ignores the order, while Unity sorts when scripts run by it.
        /// </summary>
        public DefaultExecutionOrderAttribute(int order) { }
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine up to its first yield now; EngineHost.PlayFrame resumes it when due.
        public void StartCoroutine(IEnumerator routine) => EngineHost.Resume(routine);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Host side: what the engine's own loop does each frame. Not part of the real engine's API.
    public static class EngineHost
    {
        private static readonly List<KeyValuePair<IEnumerator, double>> waiting = new List<KeyValuePair<IEnumerator, double>>();

        internal static void Resume(IEnumerator routine)
        {
            if (!routine.MoveNext()) { return; }
            // After null or a finished load request: the next frame; after WaitForSeconds: once
            // that much game time has passed.
            double due = routine.Current is WaitForSeconds wait ? Time.gameTime + wait.seconds : Time.gameTime;
            waiting.Add(new KeyValuePair<IEnumerator, double>(routine, due));
        }

        /// <summary>
        /// Only waiting coroutines are resumed here; unlike Unity, no component's Update or
        /// LateUpdate is called.
        /// </summary>
        public static void PlayFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.gameTime += deltaTime;
            List<KeyValuePair<IEnumerator, double>> due = waiting.FindAll(r => r.Value <= Time.gameTime + 1e-6);
            waiting.RemoveAll(due.Contains);
            due.ForEach(r => Resume(r.Key));
        }

        // Starts a new game: no scene objects, routines, loaded scenes or listeners, time at zero.
        public static void Reset()
        {
            GameObject.scene.Clear();
            waiting.Clear();
            Time.gameTime = 0;
            Time.deltaTime = 0f;
            SceneManagement.SceneManager.Reset();
        }
    }

    public class AudioSource : Component
    {
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component { }

    public class AssetBundleCreateRequest
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    // Reads the stand-in's bundle format: plain text, one asset a line, "asset name: Component Component".
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

        // The file is read at once, so the request is done when the routine resumes.
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var bundle = new AssetBundle();
            foreach (string line in File.ReadAllLines(path).Where(l => l.Trim() != ""))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) { return new AssetBundleCreateRequest(); }
                var asset = new GameObject(line.Substring(0, colon).Trim(), false);
                foreach (string part in line.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Type type = typeof(Component).Assembly.GetType("UnityEngine." + part);
                    if (type == null || !typeof(Component).IsAssignableFrom(type)) { return new AssetBundleCreateRequest(); }
                    Component c = asset.AddComponent(type);
                    // The art is missing: a mesh is a blank placeholder.
                    if (c is MeshFilter filter) { filter.sharedMesh = new Mesh { name = asset.name }; }
                }
                bundle.assets[asset.name] = asset;
            }
            return new AssetBundleCreateRequest { assetBundle = bundle.assets.Count > 0 ? bundle : null };
        }

        public T LoadAsset<T>(string name) where T : Object =>
            assets.TryGetValue(name, out GameObject asset) ? asset as T : null;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name;
        public bool isLoaded;
    }

    public static class SceneManager
    {
        private static readonly HashSet<string> loaded = new HashSet<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetSceneByName(string name) => new Scene { name = name, isLoaded = loaded.Contains(name) };

        // Host side: the scene counts as loaded and sceneLoaded is raised with it.
        public static void LoadScene(string name)
        {
            // The scene counts as loaded at once and stays so, while Unity loads it on a later
            // frame and, in Single mode, unloads the scenes loaded before it.
            loaded.Add(name);
            sceneLoaded?.Invoke(GetSceneByName(name), LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            loaded.Clear();
            sceneLoaded = null;
        }
    }
}
