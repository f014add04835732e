namespace UnityEngine
{
    public class Collider : Component {}
    public class BoxCollider : Collider {}
    public class SphereCollider : Collider {}
    public class CapsuleCollider : Collider {}
    public class MeshCollider : Collider {}
    public static class Physics {}
    public struct PhysicsScene {}
    public struct RaycastHit {}
    public class Rigidbody : Component {}
    public class Collision {}
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
