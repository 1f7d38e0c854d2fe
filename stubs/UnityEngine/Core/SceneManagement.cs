// Stand-in for UnityEngine.SceneManagement: one scene, the main one, built in code.
namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
        // Additive scenes are not built here, so unloading one completes at once.
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            AsyncOperation anOp = new AsyncOperation();
            anOp.Complete();
            return anOp;
        }
    }
}
