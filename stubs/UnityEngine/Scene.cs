// Stand-in of UnityEngine.SceneManagement: the mod imports the namespace (BadgerUI.cs) without using a type from it;
// the stand-in holds the one loaded scene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
    }
}
