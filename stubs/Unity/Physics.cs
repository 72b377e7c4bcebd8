// Stand-in for Unity's physics queries (UnityEngine.Collider, SphereCollider, Ray, RaycastHit, Physics,
// LayerMask) and the components with no behaviour of their own here (AudioSource, AudioMixerGroup,
// Rigidbody): only the members that the mod, its example and its tests call. Every collider is a sphere
// around its object's position, on its object's layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public static class Physics
    {
        private static IEnumerable<SphereCollider> Colliders(int layerMask) => GameObject.Live
            .Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0)
            .SelectMany(o => o.GetComponents<SphereCollider>());

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask);

        /// <summary>
        /// The nearest collider of the mask that the ray enters within maxDistance (distance 0 when it
        /// starts inside one).
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float nearest = float.MaxValue;
            foreach (SphereCollider sphere in Colliders(layerMask))
            {
                Vector3 centre = sphere.transform.position;
                Vector3 offset = ray.origin - centre;
                float along = Vector3.Dot(offset, ray.direction);
                float discriminant = along * along - (Vector3.Dot(offset, offset) - sphere.radius * sphere.radius);
                if (discriminant < 0f || -along + (float)Math.Sqrt(discriminant) < 0f)
                {
                    continue;
                }

                float distance = Math.Max(0f, -along - (float)Math.Sqrt(discriminant));
                if (distance > maxDistance || distance >= nearest)
                {
                    continue;
                }

                nearest = distance;
                Vector3 point = ray.origin + ray.direction * distance;
                hitInfo = new RaycastHit { collider = sphere, point = point, normal = (point - centre).normalized };
            }

            return hitInfo.collider != null;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => Colliders(layerMask)
            .Where(c => Vector3.Distance(c.transform.position, position) <= radius + c.radius)
            .ToArray<Collider>();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask)
        {
            Vector3 segment = point1 - point0;
            float lengthSquared = Vector3.Dot(segment, segment);
            return Colliders(layerMask).Where(c =>
            {
                float along = lengthSquared > 0f
                    ? Math.Clamp(Vector3.Dot(c.transform.position - point0, segment) / lengthSquared, 0f, 1f)
                    : 0f;
                return Vector3.Distance(c.transform.position, point0 + segment * along) <= radius + c.radius;
            }).ToArray<Collider>();
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// The layers that the mod names; a layer's number is its place here.
        /// </summary>
        private static readonly string[] LayerNames =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "viewblock",
            "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox"
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(LayerNames, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public class AudioSource : Component
    {
        public float volume { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// The length of the one physics step over which AddForce acts, on a body of mass 1.
        /// </summary>
        private const float PhysicsStepSeconds = 0.02f;

        public Vector3 velocity { get; set; }

        public void AddForce(Vector3 force)
        {
            velocity += force * PhysicsStepSeconds;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
