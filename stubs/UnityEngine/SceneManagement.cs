// Stand-in for the Unity engine, written from the game's calls: scenes by name. The host registers
// each scene's builder with Engine.RegisterScene; loads and unloads happen at the end of the frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly Engine.SceneData data;

        internal Scene(Engine.SceneData data) { this.data = data; }

        public string name => data?.name;
        public bool isLoaded => data != null && data.isLoaded;
        public bool IsValid() => data != null;
        /// <summary>
        /// An invalid scene gives an empty array here, and a valid one not yet loaded still lists
        /// its roots, unlike Unity, which throws for a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => data != null ? data.roots.ToArray() : new GameObject[0];

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => data != null ? data.handle : 0;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

        public static int sceneCount => Engine.Loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(Engine.Loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(Engine.FindLoaded(name));
        public static Scene GetActiveScene() => new Scene(Engine.Active);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Engine.SetActiveScene(scene.data);
            return true;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.QueueLoad(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Engine.QueueLoad(sceneName, mode);
        public static AsyncOperation UnloadSceneAsync(string sceneName) => Engine.QueueUnload(sceneName);
    }
}
