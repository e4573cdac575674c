// Stand-in for Unity's UnityEngine.SceneManagement: the game imports the namespace but calls none of its members.
namespace UnityEngine.SceneManagement
{
    /// <summary>Scene loading: the stand-in runs the one default scene, and the game loads no other.</summary>
    public static class SceneManager
    {
    }
}
