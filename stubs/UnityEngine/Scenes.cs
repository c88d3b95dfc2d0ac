// Stand-in for Unity scene management: scenes are names with a handle; loading one replaces the
// objects of the last and runs the builder that the game registered for that name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int id;
        internal string sceneName;
        public int handle => id;
        public string name => sceneName ?? string.Empty;
        public bool IsValid() => id != 0;
        public GameObject[] GetRootGameObjects()
        {
            Scene self = this;
            return GameObject.live.Where(g => g.transform.parent == null && g.scene == self).ToArray();
        }
        public bool Equals(Scene other) => id == other.id;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => id;
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
    }

    public static class SceneManager
    {
        private static int lastHandle = 1;
        private static Scene active = new Scene { id = 1, sceneName = "Startup" };
        private static readonly Dictionary<string, Action<Scene>> builders = new Dictionary<string, Action<Scene>>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Scene dontDestroyOnLoadScene = new Scene { id = -1, sceneName = "DontDestroyOnLoad" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        /// <summary>Stand-in for the scenes built into the player: what a scene of this name holds.</summary>
        public static void RegisterScene(string sceneName, Action<Scene> build) => builders[sceneName] = build;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!builders.TryGetValue(sceneName, out Action<Scene> build))
                throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            // Loading completes within this call here, while Unity's LoadScene finishes in the
            // next frame.
            if (mode == LoadSceneMode.Single)
                foreach (GameObject root in active.GetRootGameObjects()) Object.DestroyImmediate(root);
            var scene = new Scene { id = ++lastHandle, sceneName = sceneName };
            // An additive load becomes the active scene here too, while Unity keeps the active
            // scene unchanged on additive loads.
            active = scene;
            build(scene);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
