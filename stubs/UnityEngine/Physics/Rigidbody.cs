// Stand-in for UnityEngine's Rigidbody: velocity, mass and flags that Physics.Simulate integrates (gravity,
// linear damping, resting on the ground); position reads and writes the Transform.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public float linearDamping { get; set; }

        public bool useGravity { get; set; } = true;

        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }
}
