// Stand-in for Unity's player loop: runs the frames (Start, FixedUpdate with physics, Update,
// coroutines, LateUpdate, OnGUI, end-of-frame destroys) over the stand-in objects. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static bool BuildingPrefab;
        private static readonly List<Component> PendingStart = new List<Component>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Routine> Routines = new List<Routine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();
        private static float _accumulator;

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            RunStarts();
            _accumulator += dt;
            // Runs FixedUpdate and physics as many times as the accumulated time allows, with no
            // cap. Unity limits this catch-up with Time.maximumDeltaTime, so one long frame here
            // can run more fixed steps than it would in Unity.
            while (_accumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                _accumulator -= Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            RunStarts();
            Broadcast("Update");
            SceneManager.Tick();
            StepRoutines();
            Broadcast("LateUpdate");
            GUI.BeginFrame();
            Broadcast("OnGUI");
            GUI.EndFrame();
            FlushDestroys();
        }

        /// <summary>Sends OnApplicationQuit to every live object.</summary>
        public static void Quit() => Broadcast("OnApplicationQuit");

        /// <summary>Builds prefab objects: they are kept out of the world until instantiated.</summary>
        internal static void Prefab(Action build)
        {
            BuildingPrefab = true;
            try { build(); }
            finally { BuildingPrefab = false; }
        }

        internal static void Awaken(Component c)
        {
            c.awoken = true;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
            if (c is MonoBehaviour) PendingStart.Add(c);
        }

        private static void RunStarts()
        {
            if (PendingStart.Count == 0) return;
            var batch = PendingStart.ToList();
            PendingStart.Clear();
            // A component whose object is inactive at this point is dropped and never gets Start,
            // and a disabled one still gets it. Unity calls Start only once a script is enabled
            // and its object is active, even if that is frames later.
            foreach (var c in batch)
                if (c && c.gameObject.activeInHierarchy) Send(c, "Start");
        }

        private static void Broadcast(string message)
        {
            var targets = new List<(Behaviour, MethodInfo)>();
            foreach (var go in objects.ToList())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (c is MonoBehaviour b && !c.destroyed && (b.enabled || message == "OnApplicationQuit") && Find(c.GetType(), message) is { } m)
                        targets.Add((b, m));
            }
            foreach (var (b, m) in targets.OrderBy(t => Order(t.Item1.GetType())))
                if (b && (b.enabled || message == "OnApplicationQuit") && b.gameObject.activeInHierarchy) Invoke(b, m, null);
        }

        internal static void Send(Component c, string message, params object[] args)
        {
            var m = Find(c.GetType(), message);
            if (m != null && m.GetParameters().Length == args.Length) Invoke(c, m, args.Length == 0 ? null : args);
        }

        internal static void SendToObject(GameObject go, string message, object arg)
        {
            foreach (var c in go.components.ToList())
                if (c is MonoBehaviour b && b.enabled && !c.destroyed) Send(c, message, arg);
        }

        private static void Invoke(Component c, MethodInfo m, object[] args)
        {
            try { m.Invoke(c, args); }
            catch (TargetInvocationException e) { Debug.LogError($"Exception in {c.GetType().Name}.{m.Name}: {e.InnerException}"); }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && !m.IsGenericMethod);
                if (found != null) break;
            }
            return Messages[(type, name)] = found;
        }

        private static int Order(Type type)
        {
            if (!Orders.TryGetValue(type, out var order))
                Orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        internal static T[] FindObjects<T>() where T : Object
        {
            var result = new List<T>();
            foreach (var go in objects)
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T g) result.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) result.Add(t);
            }
            return result.ToArray();
        }

        internal static void Destroy(Object obj)
        {
            // Destruction waits for FlushDestroys at the very end of the frame, after OnGUI. Unity
            // finishes a Destroy after the current Update loop and before rendering.
            if (obj && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        private static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToList();
                PendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) if (!(c is Transform)) DestroyNow(c);
                go.destroyed = true;
                go.transform.destroyed = true;
                go.transform.parentRef?.children.Remove(go.transform);
                objects.Remove(go);
                return;
            }
            // Destroying a Transform here destroys its whole GameObject. Unity refuses to destroy
            // a Transform and logs an error instead.
            if (obj is Transform t) { DestroyNow(t.gameObject); return; }
            // An asset such as a texture is only marked destroyed.
            if (!(obj is Component comp)) { obj.destroyed = true; return; }
            if (!comp.gameObject.isPrefab && comp.gameObject.activeInHierarchy)
            {
                if (comp is Behaviour b && b.enabled) Send(comp, "OnDisable");
                Send(comp, "OnDestroy");
            }
            comp.destroyed = true;
            comp.gameObject.components.Remove(comp);
        }

        /// <summary>Fresh state for a clone: references inside the copied tree point at the copies.</summary>
        internal static void RemapFields(Component c, Dictionary<object, object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    var value = f.GetValue(c);
                    if (value == null) continue;
                    if (map.TryGetValue(value, out var mapped)) f.SetValue(c, mapped);
                    else if (value is Array array && !f.FieldType.GetElementType().IsValueType)
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is { } e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                        f.SetValue(c, copy);
                    }
                    else if (value is IInstanceState state) f.SetValue(c, state.CopyForInstance());
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var e in list) copy.Add(e != null && map.TryGetValue(e, out var me) ? me : e);
                        f.SetValue(c, copy);
                    }
                }
            }
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { Owner = owner };
            r.Stack.Push(routine);
            Routines.Add(r);
            Step(r);
        }

        private static void StepRoutines()
        {
            foreach (var r in Routines.ToList())
            {
                if (r.Done) continue;
                if (r.Waiting is AsyncOperation op && !op.isDone) continue;
                Step(r);
            }
            Routines.RemoveAll(r => r.Done);
        }

        private static void Step(Routine r)
        {
            r.Waiting = null;
            while (r.Stack.Count > 0)
            {
                if (!r.Owner || !r.Owner.gameObject.activeInHierarchy) { r.Done = true; return; }
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError("Coroutine exception: " + e); r.Done = true; return; }
                if (!more) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: r.Stack.Push(nested); continue;
                    case AsyncOperation op when !op.isDone: r.Waiting = op; return;
                    case AsyncOperation _: continue;
                    // Every other yielded value resumes the routine on the next frame. In Unity,
                    // WaitForSeconds, WaitForFixedUpdate or WaitForEndOfFrame would resume it
                    // after that time or at that point in the frame.
                    default: return;
                }
            }
            r.Done = true;
        }

        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public object Waiting;
            public bool Done;
        }
    }

    /// <summary>State that a clone must not share with its prefab (a synced value, for one).</summary>
    internal interface IInstanceState
    {
        object CopyForInstance();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Fixed at 0.02 with no setter, while Unity's Time.fixedDeltaTime can be changed at run
        /// time.
        /// </summary>
        public static float fixedDeltaTime { get; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }
}
