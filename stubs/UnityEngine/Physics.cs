// Stand-in for the Unity engine's physics (UnityEngine): colliders, rigidbodies, joints and
// queries. No dynamics: bodies keep what is set on them; queries are computed from the shapes.
namespace UnityEngine
{
    public partial class Collider : Component {}
    public partial class Collision {}
    public partial class ConfigurableJoint : Component {}
    public partial class Rigidbody : Component {}
    public partial struct RaycastHit {}
    public static partial class Physics { internal static void Step(float dt) {} }
}
