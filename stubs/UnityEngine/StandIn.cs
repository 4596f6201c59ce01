// Stand-in for Unity's player loop (StandIn is the stand-in's own entry point, not Unity API), and
// for Time, Input, Application, Resources, Random, UnityEvents and scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandIn
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> assets = new List<Object>();
        internal static readonly List<Object> doomed = new List<Object>();
        static float fixedLeft;

        // Addresses given to Application.OpenURL, oldest first.
        public static readonly List<string> OpenedUrls = new List<string>();

        // The key counts as pressed down during the next frame.
        public static void PressKey(KeyCode key) { Input.pending.Add(key); }

        // One frame of dt seconds: fixed steps with physics, Start, Update, camera pre-cull,
        // LateUpdate, then the destruction asked for during the frame.
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledTime += dt;
            Time.time += dt;
            Time.frameDelta = dt;
            Input.down.Clear();
            Input.down.UnionWith(Input.pending);
            Input.pending.Clear();
            Starts();
            for (fixedLeft += dt; fixedLeft >= Time.fixedDeltaTime - 1e-5f; fixedLeft -= Time.fixedDeltaTime)
            {
                Time.inFixed = true;
                Each(MonoBehaviour.Message.FixedUpdate);
                Physics.Step(Time.fixedDeltaTime);
                Time.inFixed = false;
            }
            Starts();
            Each(MonoBehaviour.Message.Update);
            Camera.PreCull();
            Each(MonoBehaviour.Message.LateUpdate);
            EndOfFrame();
        }

        static void Starts()
        {
            foreach (MonoBehaviour m in behaviours.ToArray())
                if (m.live && !m.started) { m.started = true; m.Send(MonoBehaviour.Message.Start); }
        }

        static void Each(MonoBehaviour.Message message)
        {
            foreach (MonoBehaviour m in behaviours.ToArray())
                if (m.live && m.started && m.Has(message)) m.Send(message);
        }

        internal static void EndOfFrame()
        {
            while (doomed.Count > 0)
            {
                Object[] now = doomed.ToArray();
                doomed.Clear();
                foreach (Object o in now) if (!o.destroyed) o.Gone();
            }
        }

        // Tests only: destroys every object and clears input, physics and the scene. Time keeps
        // running, as in one process, so timers kept from before are in the past.
        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray()) if (!g.destroyed && g.transform.parent == null) g.Gone();
            foreach (Object o in assets.ToArray()) o.Gone();
            doomed.Clear();
            OpenedUrls.Clear();
            Input.pending.Clear();
            Input.down.Clear();
            Physics.Reset();
            SceneManager.active = default(Scene);
        }
    }

    public static class Time
    {
        internal static float frameDelta;
        internal static bool inFixed;

        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get { return 0.02f; } }
        // Inside FixedUpdate the delta is the fixed step, as in Unity.
        public static float deltaTime { get { return inFixed ? fixedDeltaTime : frameDelta; } }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
    }

    public static class Application
    {
        public static void OpenURL(string url)
        {
            StandIn.OpenedUrls.Add(url);
            Console.WriteLine("[Application] OpenURL " + url);
        }
    }

    public static class Resources
    {
        // Assets and components alike, inactive ones too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return StandIn.assets.OfType<T>()
                .Concat(StandIn.objects.SelectMany(g => g.components).OfType<T>())
                .Concat(StandIn.objects.OfType<T>()).Where(o => o).ToArray();
        }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();

        public static void InitState(int seed) { rng = new System.Random(seed); }
        public static float value { get { return (float)rng.NextDouble(); } }
        public static float Range(float min, float max) { return min + (max - min) * value; }

        public static Vector3 onUnitSphere
        {
            get
            {
                // Uniform on the sphere: uniform height and angle.
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere { get { return onUnitSphere * Mathf.Pow(value, 1f / 3f); } }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction a) { listeners.Add(a); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal string given;
        public string name { get { return given ?? ""; } }
    }

    public static class SceneManager
    {
        internal static Scene active;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() { return active; }

        // Loads at once: every root object not kept by DontDestroyOnLoad goes, then the change is
        // announced.
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject g in StandIn.objects.ToArray())
                if (!g.destroyed && g.transform.parent == null && !g.keep) g.Gone();
            Scene old = active;
            active = new Scene { given = sceneName };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}
