// Stand-in for Unity's engine (UnityEngine), not Unity's code: colliders taken as spheres around
// their transforms, overlap and ray tests against them, the main camera, and plain render types.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;

        /// <summary>
        /// Unity gives radius only to SphereCollider; here every collider has one and is a sphere
        /// around its transform.
        /// </summary>
        public float radius = 0.5f;
    }

    public class Rigidbody : Component
    {
    }

    public class Renderer : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;

        public Material sharedMaterial;
    }

    public class Material : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This stub takes any enabled camera as main, while Unity's Camera.main needs the
        /// MainCamera tag.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        private static Collider[] Live() => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Live().Where(c => Vector3.Distance(c.transform.position, position) <= radius + c.radius).ToArray();
        }

        /// <summary>
        /// The nearest collider whose surface the ray enters within maxDistance; a collider that
        /// holds the origin is not hit.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            foreach (Collider c in Live())
            {
                Vector3 toCenter = c.transform.position - ray.origin;
                float along = Vector3.Dot(toCenter, ray.direction);
                float gap = c.radius * c.radius - (toCenter.sqrMagnitude - along * along);
                float distance = along - (float)Math.Sqrt(Math.Max(gap, 0f));
                if (gap >= 0f && toCenter.magnitude > c.radius && distance >= 0f && distance <= maxDistance &&
                    (hitInfo.collider == null || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { collider = c, distance = distance };
                }
            }
            return hitInfo.collider != null;
        }
    }
}
