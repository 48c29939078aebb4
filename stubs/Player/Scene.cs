// Stand-in for the Unity scene file: builds the scene's GameObjects in code, as the player would load them.
using UnityEngine;

namespace Fenverel.Player
{
    public static class Scene
    {
        /// <summary>Builds the scene. Until the app's own types compile, the scene holds only its camera.</summary>
        public static void Build()
        {
            var root = new GameObject("App");
            var cameraObject = new GameObject("Main Camera");
            cameraObject.transform.SetParent(root.transform);
            cameraObject.AddComponent<Camera>();
        }
    }
}
