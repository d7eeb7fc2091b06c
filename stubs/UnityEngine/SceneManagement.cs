// Stand-in for Unity's scene management: scenes load single or additive at the start of the next
// frame and raise sceneLoaded; unloading a scene destroys its objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public GameObject[] GetRootGameObjects() => data.roots.ToArray();
    }

    public static class SceneManager
    {
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pending =
            new List<(string, LoadSceneMode, AsyncOperation)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(Engine.activeScene);

        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            pending.Add((sceneName, mode, op));
            return op;
        }

        /// <summary>
        /// Unloads at once and returns an operation that is already done, where Unity unloads over
        /// later frames.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var scene = Engine.scenes.FirstOrDefault(s => s.name == sceneName);
            if (scene != null) Unload(scene);
            return new AsyncOperation { isDone = true };
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.MoveToScene(scene.data);

        private static void Unload(SceneData scene)
        {
            foreach (var root in scene.roots.ToList()) Engine.DestroyNow(root);
            Engine.scenes.Remove(scene);
            if (Engine.activeScene == scene) Engine.activeScene = Engine.scenes.FirstOrDefault();
        }

        internal static void LoadPendingScenes()
        {
            var loads = pending.ToList();
            pending.Clear();
            foreach (var (name, mode, op) in loads)
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (var old in Engine.scenes.ToList()) Unload(old);
                }
                var scene = new SceneData(name);
                Engine.scenes.Add(scene);
                if (Engine.activeScene == null) Engine.activeScene = scene;
                op.isDone = true;
                sceneLoaded?.Invoke(new Scene(scene), mode);
            }
        }
    }
}
