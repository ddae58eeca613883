/*
 * Hands out spawn positions and rotations from a set of transforms, either in turn or at random.
 * It can also nudge the chosen position sideways until a sphere check finds no blocker. Awake
 * publishes the component as the static Instance and, when no points are assigned, fills them from
 * its own child transforms.
 */
namespace Riptide.Demos.Steam.PlayerHosted
{
    using System.Linq;
    using UnityEngine;

    public class ServerSpawnPoints : MonoBehaviour
    {
        public static ServerSpawnPoints Instance { get; private set; }

        [Tooltip("Assign points under this parent; if empty, uses children automatically.")]
        public Transform[] points;

        [Tooltip("How to pick next spawn point.")]
        public Mode pickMode = Mode.RoundRobin;

        // --- Optional overlap sanity check ---
        [Header("Collision check (optional)")]
        [Tooltip("Try to avoid overlapping other colliders at spawn.")]
        public bool checkOverlap = true;
        public float checkRadius = 0.5f;
        public LayerMask overlapMask = ~0;   // set to your Blockers layer(s)
        public int maxJitterTries = 6;
        public float jitterRadius = 0.75f;

        private int _nextIndex = 0;

        void Awake()
        {
            Instance = this;

            if (points == null || points.Length == 0)
            {
                // GetComponentsInChildren includes the root and inactive children, so the root is
                // filtered out. With no children the array stays empty and the fallback pose is
                // used.
                points = GetComponentsInChildren<Transform>(true)
                    .Where(t => t != transform)
                    .ToArray();
            }
        }

        public bool TryGetSpawnPose(out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;

            if (points == null || points.Length == 0)
            {
                // fallback to some default if no points assigned
                pos = new Vector3(0, 1, 0);
                rot = Quaternion.identity;
                return true;
            }

            Transform pick;
            if (pickMode == Mode.Random)
            {
                pick = points[Random.Range(0, points.Length)];
            }
            else
            {
                // Modulo keeps the counter in range; with three points, calls pick indices 0, 1,
                // 2, 0 and so on.
                pick = points[_nextIndex % points.Length];
                _nextIndex++;
            }

            pos = pick.position;
            rot = pick.rotation;

            if (checkOverlap)
            {
                // Try a few small jitters to avoid blockers.
                for (int tries = 0; tries < maxJitterTries; tries++)
                {
                    if (!Physics.CheckSphere(pos, checkRadius, overlapMask, QueryTriggerInteraction.Ignore))
                        return true; // spot is free

                    // Each jitter moves a full jitterRadius from the previous position in a random
                    // horizontal direction, so the offsets accumulate. If every try is blocked,
                    // the last moved position is still returned with true.
                    Vector2 jitter = Random.insideUnitCircle.normalized * jitterRadius;
                    pos = pos + new Vector3(jitter.x, 0, jitter.y);
                }
                // Give up after maxJitterTries
            }

            return true;
        }

        public enum Mode { RoundRobin, Random }
    }
}
