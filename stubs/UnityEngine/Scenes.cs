// Stand-in for the Unity engine (UnityEngine), written for this project: only the members the scripts call.
namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    // Loads take effect at the end of the frame; the scenes' contents come from EngineHost.RegisterScene.
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => EngineHost.RequestLoad(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) =>
            EngineHost.RequestLoad(sceneName, mode);

        public static Scene GetActiveScene() => new Scene { name = EngineHost._activeScene };
    }
}
