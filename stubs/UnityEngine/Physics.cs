// Stand-in for the engine's physics types (UnityEngine); not the real engine. Nothing is simulated:
// the host side places bodies and delivers contacts through SendMessage, as the physics engine would.
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        /// <summary>The Rigidbody on this object or its nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public abstract Vector3 ClosestPoint(Vector3 position);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        /// <summary>The point itself when inside the sphere, else the nearest point on its surface.</summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.position + transform.rotation * center;
            Vector3 d = position - c;
            return d.magnitude <= radius ? position : c + d.normalized * radius;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public struct ContactPoint
    {
        public Vector3 point;
    }

    public class Collision
    {
        public Collider collider;
        public ContactPoint[] contacts = new ContactPoint[0];
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore)
            {
                s_ignored.Add((a, b));
                s_ignored.Add((b, a));
            }
            else
            {
                s_ignored.Remove((a, b));
                s_ignored.Remove((b, a));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignored.Contains((a, b));

        internal static void ClearIgnored() => s_ignored.Clear();
    }
}
