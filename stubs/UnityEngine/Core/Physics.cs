// Stand-in for the Unity engine (UnityEngine.RaycastHit): headless, written from the scripts' calls
// (UICamera.lastHit.point / .collider). Nothing is ray-cast here; the input stand-in fills it in.
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Collider collider { get; set; }
    }
}
