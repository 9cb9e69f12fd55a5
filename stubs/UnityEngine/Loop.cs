// Stand-in for Unity's UnityEngine assembly: the player loop (driven by the host), Time, Screen, Input, Application, Debug.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        // Live GameObjects and components, in creation order.
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static void Reset()
        {
            foreach (var o in objects.ToArray()) if (o is GameObject g) Kill(g);
            objects.Clear();
            doomed.Clear();
            // The clock keeps running from the engine's start, as Unity's unscaled time does.
            Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
            Screen.width = 1920;
            Screen.height = 1080;
            Input.Clear();
            Application.focused = true;
            ResetMedia();
        }

        public static void Frame()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = now - Time.unscaledTime;
            Time.unscaledTime = now;

            var all = objects.OfType<MonoBehaviour>().ToArray();
            foreach (var b in all)
            {
                if (!b.Running) continue;
                if (!b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                    if (!b.Running) continue;
                }
                Send(b, "Update");
            }

            var calls = new List<Action>();
            foreach (var b in objects.OfType<MonoBehaviour>().ToArray())
                if (b.Running && b.started && Find(b.GetType(), "OnGUI", 0) != null) calls.Add(() => { if (b.Running) Send(b, "OnGUI"); });
            GuiFrame(calls);

            while (doomed.Count > 0)
            {
                var batch = doomed.ToArray();
                doomed.Clear();
                foreach (var o in batch) Kill(o);
            }
            objects.RemoveAll(o => o.destroyed);
        }

        // Unity messages are methods of any visibility, found by name.
        static MethodInfo Find(Type type, string name, int args)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
            return messages[(type, name)] = m;
        }

        internal static void Send(Behaviour b, string name, params object[] args)
        {
            if (!(b is MonoBehaviour)) return;
            var m = Find(b.GetType(), name, args.Length);
            if (m == null) return;
            try { m.Invoke(b, args.Length == 0 ? null : args); }
            catch (Exception e) { Debug.LogError(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
        }

        // Awake for behaviours under root that have become active.
        internal static void Wake(GameObject root)
        {
            // Sends only Awake; Unity follows Awake with OnEnable, which this stub never sends to
            // any behaviour.
            foreach (var b in root.GetComponentsInChildren<Behaviour>(false))
                if (!b.awoken && !b.destroyed) { b.awoken = true; Send(b, "Awake"); }
        }

        // Applies a change of active state or parent: Awake what became active, OnDisable what stopped.
        internal static void Change(GameObject root, Action change)
        {
            var before = root.GetComponentsInChildren<Behaviour>(true).Where(b => b.Running).ToArray();
            change();
            Wake(root);
            foreach (var b in before) if (!b.Running) Send(b, "OnDisable");
        }

        /// <summary>
        /// Sends OnDisable but never OnDestroy, which Unity calls on each destroyed behaviour.
        /// </summary>
        internal static void Kill(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var b in g.GetComponentsInChildren<Behaviour>(true)) if (b.Running) Send(b, "OnDisable");
                if (g.destroyed) return;
                g.transform.parentTransform?.kids.Remove(g.transform);
                Mark(g);
            }
            else if (o is Transform) Debug.LogError("Destroying the Transform component is not permitted.");
            else if (o is Component c)
            {
                if (c is Behaviour b && b.Running) Send(b, "OnDisable");
                c.go.comps.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        static void Mark(GameObject g)
        {
            g.destroyed = true;
            foreach (var c in g.comps) c.destroyed = true;
            foreach (var k in g.transform.kids) Mark(k.go);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>
    /// width and height are read-only in Unity; here the host sets them, and Reset puts them back
    /// to 1920 by 1080.
    /// </summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        static readonly Dictionary<string, bool> buttons = new Dictionary<string, bool>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }
        public static bool anyKeyDown { get; set; }

        /// <summary>
        /// An unknown button or axis name reads as false or 0 here, whereas Unity throws an
        /// ArgumentException for names not set up in its input manager.
        /// </summary>
        public static bool GetButtonDown(string buttonName) { return buttons.TryGetValue(buttonName, out var v) && v; }
        public static float GetAxisRaw(string axisName) { return axes.TryGetValue(axisName, out var v) ? v : 0f; }

        // Host side: what the input system reads this frame.
        public static void SetButtonDown(string buttonName, bool down) { buttons[buttonName] = down; }
        public static void SetAxisRaw(string axisName, float value) { axes[axisName] = value; }

        internal static void Clear()
        {
            buttons.Clear();
            axes.Clear();
            mousePosition = Vector3.zero;
            anyKeyDown = false;
        }
    }

    public static class Application
    {
        internal static bool focused = true;

        /// <summary>
        /// Read-only in Unity; the setter here lets the host change focus and sends
        /// OnApplicationFocus to every awoken behaviour.
        /// </summary>
        public static bool isFocused
        {
            get { return focused; }
            set
            {
                if (focused == value) return;
                focused = value;
                foreach (var b in Engine.objects.OfType<MonoBehaviour>().ToArray())
                    if (b.awoken && !b.destroyed) Engine.Send(b, "OnApplicationFocus", value);
            }
        }
    }

    public static class Debug
    {
        public static void LogError(object message) { Console.WriteLine(message); }
    }
}
