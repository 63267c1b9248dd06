// Stand-in of UnityEngine.SceneManagement: one loaded scene; sceneLoaded is raised by a host that "loads" one.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        public string name => SceneManager.s_Name;
        public bool isLoaded => true;
    }
    public static class SceneManager
    {
        internal static string s_Name = "main";
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => default;
        // Stand-in hook for a host: announce a scene load.
        public static void RaiseSceneLoaded(string name) { s_Name = name; sceneLoaded?.Invoke(default, LoadSceneMode.Single); }
    }
}
