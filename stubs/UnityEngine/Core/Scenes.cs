// Stand-in for Unity's SceneManager, Resources and PlayerPrefs: scenes and assets are engine data, registered by the host;
// objects made while a loaded scene is active belong to it and go when it is unloaded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public string path { get; internal set; }
        public bool isLoaded { get { int h = handle; return h != 0 && SceneManager.scenes.Any(s => s.handle == h); } }
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects() => EngineLoop.AllGameObjects().Where(g => g.transform.parent == null).ToArray();
    }

    /// <summary>The main scene is loaded at start; additive loads add a scene by path (its content is engine data).</summary>
    public static class SceneManager
    {
        internal static readonly List<Scene> scenes = new List<Scene> { new Scene { handle = 1, name = "Main", path = "Main.unity" } };
        static int nextHandle = 2;
        static Scene active = scenes[0];
        public static int sceneCount => scenes.Count;
        public static Scene GetSceneAt(int index) => scenes[index];
        public static Scene GetActiveScene() => active;
        public static bool SetActiveScene(Scene scene) { if (!scene.isLoaded) return false; active = scene; return true; }
        public static AsyncOperation LoadSceneAsync(string path, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single) scenes.RemoveRange(1, scenes.Count - 1);
            scenes.Add(new Scene { handle = nextHandle++, path = path, name = System.IO.Path.GetFileNameWithoutExtension(path) });
            var op = new AsyncOperation();
            op.isDone = true;
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            scenes.RemoveAll(s => s.handle == scene.handle);
            foreach (var go in scene.GetRootGameObjects()) if (go.sceneHandle == scene.handle) Object.Destroy(go);
            if (active.handle == scene.handle) active = scenes[0];
            var op = new AsyncOperation();
            op.isDone = true;
            return op;
        }
    }
}

namespace UnityEngine
{
    /// <summary>Resources assets are engine data: the host (example or test) registers an object under a path.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static void Register(string path, Object asset) => assets[path] = asset;
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (!assets.TryGetValue(path, out var o) || o == null) return null;
            if (type.IsInstanceOfType(o)) return o;
            return o is GameObject go && typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
        }
    }
}
