// Plain stand-in for the Unity engine (scenes), written from this project's calls.
// One scene is loaded, the world, and every GameObject lives in it.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;

        public bool IsValid() => m_Handle != 0;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { m_Handle = 1 };
    }
}
