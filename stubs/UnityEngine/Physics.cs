/*
 * Stand-in for the Unity engine's physics: box colliders and the one raycast that the game makes,
 * which finds the nearest hit on an enabled, non-trigger box of an active GameObject whose layer
 * is in the mask.
 */
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        /// <summary>
        /// The instance id of the collider hit.
        /// </summary>
        int m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => Object.FindById(m_Collider) as Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider.GetInstanceID(); this.point = point; this.normal = normal; this.distance = distance;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Each box is tested in its own transform's frame; a ray that starts inside a box does not
        /// hit it.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            direction = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (var box in Object.All.OfType<BoxCollider>().ToArray())
            {
                if (!box.enabled || box.isTrigger || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var toLocal = box.transform.worldToLocalMatrix;
                Vector3 localOrigin = toLocal.MultiplyPoint3x4(origin), localDirection = toLocal.MultiplyVector(direction);
                var shape = new Bounds(box.center, box.size);
                // Along an unnormalised local direction the ray parameter is still world distance.
                var local = new Ray(localOrigin, localDirection);
                float scale = localDirection.magnitude;
                if (scale < 1e-9f || !shape.IntersectRay(local, out float entry) || entry <= 0f) continue;
                float distance = entry / scale;
                if (distance > best) continue;
                Vector3 hitLocal = localOrigin + localDirection * distance, offset = hitLocal - shape.center, normal = Vector3.zero;
                int axis = 0;
                for (int i = 1; i < 3; i++) if (Mathf.Abs(offset[i] / shape.extents[i]) > Mathf.Abs(offset[axis] / shape.extents[axis])) axis = i;
                normal[axis] = offset[axis] < 0f ? -1f : 1f;
                best = distance;
                found = true;
                hitInfo = new RaycastHit(box, origin + direction * distance, box.transform.localToWorldMatrix.MultiplyVector(normal).normalized, distance);
            }
            return found;
        }
    }
}
