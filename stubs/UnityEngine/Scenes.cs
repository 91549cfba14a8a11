// Stand-in for UnityEngine.SceneManagement: scenes load over the next frames from content that the
// game's stand-in registers for a build index, and unload by destroying their objects.
// Build index 0 is the main scene and is always loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// An operation completes after a fixed count of Tick calls: two for a load, one for an
        /// unload. It has no progress value or allowSceneActivation.
        /// </summary>
        internal int FramesLeft = 2;
        internal Action Complete;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public int buildIndex { get; internal set; }
        public bool isLoaded { get { int h = handle; return SceneManager.Loaded.Any(s => s.handle == h); } }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<int, Action> Content = new Dictionary<int, Action>();
        private static readonly List<AsyncOperation> Pending = new List<AsyncOperation>();
        private static int _nextHandle = 2;
        internal static readonly Scene Main = new Scene { handle = 1, buildIndex = 0 };
        internal static readonly List<Scene> Loaded = new List<Scene> { Main };
        internal static Scene BuildingScene = Main;

        /// <summary>The game registers the objects its scene with this build index holds.</summary>
        internal static void RegisterContent(int buildIndex, Action build) => Content[buildIndex] = build;

        public static int sceneCount => Loaded.Count;
        public static Scene GetSceneAt(int index) => Loaded[index];
        public static Scene GetSceneByBuildIndex(int buildIndex) => Loaded.FirstOrDefault(s => s.buildIndex == buildIndex);

        /// <summary>
        /// The mode is ignored, so every load is additive. In Unity, Single mode unloads the other
        /// scenes first.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            op.Complete = () =>
            {
                var scene = new Scene { handle = _nextHandle++, buildIndex = sceneBuildIndex };
                Loaded.Add(scene);
                BuildingScene = scene;
                try { if (Content.TryGetValue(sceneBuildIndex, out var build)) build(); }
                finally { BuildingScene = Main; }
                Debug.Log($"[Scene] loaded build {sceneBuildIndex}");
            };
            Pending.Add(op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation { FramesLeft = 1, Complete = () => Unload(scene) };
            Pending.Add(op);
            return op;
        }

        private static void Unload(Scene scene)
        {
            if (Loaded.RemoveAll(s => s.handle == scene.handle) == 0) return;
            foreach (var go in EngineLoop.objects.Where(g => g.scene.handle == scene.handle && g.transform.parent == null).ToList())
                EngineLoop.DestroyNow(go);
            Debug.Log($"[Scene] unloaded build {scene.buildIndex}");
        }

        /// <summary>Unloads every scene but the main one at once (the session ends).</summary>
        internal static void UnloadAll()
        {
            Pending.Clear();
            foreach (var scene in Loaded.Where(s => s.handle != Main.handle).ToList()) Unload(scene);
        }

        internal static void Tick()
        {
            foreach (var op in Pending.ToList())
            {
                if (--op.FramesLeft > 0) continue;
                Pending.Remove(op);
                op.Complete();
                op.isDone = true;
            }
        }
    }
}
