// Stand-in for UnityEngine.SceneManagement: a scene load by the host destroys the scene's
// objects (not DontDestroyOnLoad ones) and raises sceneLoaded.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(int handle) { this.handle = handle; }
        public int handle { get; }
    }

    public static class SceneManager
    {
        internal static int currentHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(currentHandle);

        /// <summary>Unloads the current scene and raises sceneLoaded for the new one; the host then
        /// builds its objects.</summary>
        public static void LoadScene(string name)
        {
            PlayerLoop.UnloadScene();
            AI.NavMesh.ClearFloors();
            currentHandle++;
            sceneLoaded?.Invoke(new Scene(currentHandle), LoadSceneMode.Single);
        }
    }
}
