// Stand-in for the Unity engine (UnityEngine.Collider, BoxCollider, SphereCollider, Collider2D,
// Rigidbody, Collision, ForceMode): headless, written from the scripts' calls. No physics is
// simulated: the components hold their settings, and forces are only recorded.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
    }

    public class Collider2D : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        // Sum of the forces added so far.
        public Vector3 addedForce { get; private set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => addedForce += force;
    }

    public class Collision
    {
        public Rigidbody rigidbody { get; set; }
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public GameObject gameObject => collider != null ? collider.gameObject : rigidbody?.gameObject;
    }
}
