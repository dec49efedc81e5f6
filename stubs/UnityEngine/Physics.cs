// Stand-in for the game engine's physics: rigid bodies integrated each frame, box and sphere
// colliders as world-space boxes, queries, contact messages, and moving bodies that push free bodies
// and stop at static and kinematic colliders. Queries do not hit trigger colliders (the project's
// "queries hit triggers" is off).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse }

    public enum RigidbodyConstraints { None }

    public class Rigidbody : Component
    {
        private static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
        private Vector3 accumulatedForce;

        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// constraints is stored but never read by Integrate, unlike Unity, where it freezes the
        /// chosen position and rotation axes.
        /// </summary>
        public RigidbodyConstraints constraints { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Impulse) linearVelocity += force / mass;
            else accumulatedForce += force;
        }

        /// <summary>A push away from the centre, falling off linearly to nothing at the radius.</summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius)
        {
            Vector3 offset = transform.position - explosionPosition;
            float distance = offset.magnitude;
            if (distance > explosionRadius) return;
            Vector3 direction = distance > 1e-4f ? offset / distance : Vector3.up;
            AddForce(direction * (explosionForce * (1f - distance / explosionRadius)));
        }

        /// <summary>Bodies never sleep here, so there is nothing to wake.</summary>
        public void WakeUp()
        {
        }

        internal void Integrate(float dt)
        {
            Vector3 v = linearVelocity + accumulatedForce / mass * dt;
            if (useGravity) v += Gravity * dt;
            accumulatedForce = Vector3.zero;
            linearVelocity = v / (1f + dt * linearDamping);
            angularVelocity /= 1f + dt * angularDamping;
            float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (turn > 1e-4f) transform.rotation = Quaternion.AngleAxis(turn, angularVelocity) * transform.rotation;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space box around the collider.</summary>
        public abstract Bounds bounds { get; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = transform.TransformPoint(corner);
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (r * 2f));
            }
        }
    }

    public class Collision
    {
        public GameObject gameObject { get; internal set; }
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        // Colliders closer than this are in contact.
        private const float ContactMargin = 0.01f;
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void Reset()
        {
            ignored.Clear();
            touching.Clear();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                ignored.Add((collider1, collider2));
                ignored.Add((collider2, collider1));
            }
            else
            {
                ignored.Remove((collider1, collider2));
                ignored.Remove((collider2, collider1));
            }
        }

        private static List<Collider> LiveColliders() => Engine.LiveComponents().OfType<Collider>().Where(c => c.Live).ToList();

        private static bool InMask(Collider c, int layerMask) => ((1 << c.gameObject.layer) & layerMask) != 0;

        /// <summary>
        /// Distance is measured to the collider's world-space box, so a sphere collider counts as
        /// its bounding box, unlike Unity, which tests the sphere itself; an unrotated box's
        /// corners lie about 1.73 radii from the centre.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0) =>
            LiveColliders()
                .Where(c => !c.isTrigger && InMask(c, layerMask))
                .Where(c => Vector3.Distance(c.bounds.ClosestPoint(position), position) <= radius)
                .ToArray();

        /// <summary>The nearest collider along the ray; a collider that holds the start is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = ~0)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            float nearest = maxDistance;
            bool found = false;
            foreach (Collider c in LiveColliders())
            {
                if (c.isTrigger || !InMask(c, layerMask)) continue;
                Bounds b = c.bounds;
                if (b.Contains(origin)) continue;
                // The ray meets the box from bounds, so a hit on a sphere collider reports the
                // distance to its bounding box, not to the sphere's surface as in Unity.
                if (RayHitsBox(origin, dir, b, out float distance) && distance <= nearest)
                {
                    nearest = distance;
                    hitInfo = new RaycastHit { distance = distance, collider = c };
                    found = true;
                }
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) =>
            Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end));

        private static bool RayHitsBox(Vector3 origin, Vector3 dir, Bounds box, out float distance)
        {
            float tMin = 0f, tMax = float.MaxValue;
            Vector3 min = box.min, max = box.max;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            distance = tMin;
            return tMin <= tMax;
        }

        private static bool Ignored(Collider a, Collider b) => ignored.Contains((a, b));

        /// <summary>
        /// One physics step: bodies move up to the first collider in the way; a free body there shares
        /// their velocity along the move by mass, anything else stops the mover. Then new contacts are reported.
        /// </summary>
        internal static void Simulate(float dt)
        {
            List<Collider> colliders = LiveColliders();
            var stepVelocity = new Dictionary<Rigidbody, Vector3>();
            foreach (Rigidbody body in Engine.LiveComponents().OfType<Rigidbody>().Where(b => b.gameObject.activeInHierarchy).ToList())
            {
                if (body.isKinematic) continue;
                body.Integrate(dt);
                stepVelocity[body] = body.linearVelocity;
                Vector3 move = body.linearVelocity * dt;
                if (move == Vector3.zero) continue;

                // Pairs that already overlap are left out of blockers, so overlapping colliders
                // pass through each other and are never pushed apart, unlike Unity, which
                // separates penetrating colliders.
                List<Collider> own = colliders.Where(c => !c.isTrigger && c.attachedRigidbody == body).ToList();
                List<(Collider mine, Collider other)> blockers = own
                    .SelectMany(mine => colliders.Where(other => !other.isTrigger && other.attachedRigidbody != body && !Ignored(mine, other)).Select(other => (mine, other)))
                    .Where(pair => !pair.mine.bounds.Intersects(pair.other.bounds, 0f))
                    .ToList();
                float allowed = Blocked(blockers, move, 1f) ? FreeFraction(blockers, move) : 1f;
                body.transform.position += move * allowed;
                if (allowed >= 1f) continue;
                List<Rigidbody> met = blockers.Where(pair => pair.mine.bounds.Intersects(pair.other.bounds, ContactMargin))
                    .Select(pair => pair.other.attachedRigidbody).Distinct().ToList();
                // A static collider or kinematic body zeroes the mover's whole velocity, sideways
                // part included, unlike Unity, whose contact response removes only the velocity
                // into the contact and then applies friction and bounciness.
                if (met.Any(other => other == null || other.isKinematic)) body.linearVelocity = Vector3.zero;
                else foreach (Rigidbody other in met) Push(body, other, move.normalized);
            }

            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    Rigidbody bodyA = a.attachedRigidbody, bodyB = b.attachedRigidbody;
                    // Kinematic bodies count as bodies here, so a kinematic body touching a static
                    // collider still gets OnCollisionEnter, unlike Unity, which sends collision
                    // messages only when a non-kinematic body takes part.
                    if ((bodyA == null && bodyB == null) || bodyA == bodyB || Ignored(a, b)) continue;
                    if (!a.bounds.Intersects(b.bounds, ContactMargin)) continue;
                    now.Add((a, b));
                    if (touching.Contains((a, b))) continue;
                    if (a.isTrigger || b.isTrigger)
                    {
                        Notify(a, "OnTriggerEnter", b);
                        Notify(b, "OnTriggerEnter", a);
                    }
                    else
                    {
                        Vector3 relative = Velocity(bodyA, stepVelocity) - Velocity(bodyB, stepVelocity);
                        Notify(a, "OnCollisionEnter", new Collision { gameObject = b.gameObject, collider = b, relativeVelocity = relative });
                        Notify(b, "OnCollisionEnter", new Collision { gameObject = a.gameObject, collider = a, relativeVelocity = relative });
                    }
                }
            }
            // Only enter messages exist: a pair that drops out of touching sends nothing, unlike
            // Unity, which also sends the Exit and Stay messages.
            touching = now;
        }

        // The two bodies leave the contact at one speed along the move, shared by their masses.
        private static void Push(Rigidbody mover, Rigidbody other, Vector3 direction)
        {
            float a = Vector3.Dot(mover.linearVelocity, direction), b = Vector3.Dot(other.linearVelocity, direction);
            if (b >= a) return;
            float shared = (mover.mass * a + other.mass * b) / (mover.mass + other.mass);
            mover.linearVelocity += direction * (shared - a);
            other.linearVelocity += direction * (shared - b);
        }

        private static Vector3 Velocity(Rigidbody body, Dictionary<Rigidbody, Vector3> stepVelocity) =>
            body != null && stepVelocity.TryGetValue(body, out Vector3 v) ? v : Vector3.zero;

        private static bool Blocked(List<(Collider mine, Collider other)> pairs, Vector3 move, float fraction)
        {
            foreach ((Collider mine, Collider other) in pairs)
            {
                Bounds moved = mine.bounds;
                moved.center += move * fraction;
                if (moved.Intersects(other.bounds, 0f)) return true;
            }
            return false;
        }

        // The largest part of the move that stays clear, found by halving.
        private static float FreeFraction(List<(Collider, Collider)> pairs, Vector3 move)
        {
            float free = 0f, blocked = 1f;
            for (int i = 0; i < 16; i++)
            {
                float mid = (free + blocked) * 0.5f;
                if (Blocked(pairs, move, mid)) blocked = mid;
                else free = mid;
            }
            return free;
        }

        // The message goes to the collider's game object and to its body's, if that is another one.
        private static void Notify(Collider receiver, string message, object argument)
        {
            Engine.SendToObject(receiver.gameObject, message, argument);
            Rigidbody body = receiver.attachedRigidbody;
            if (body != null && body.gameObject != receiver.gameObject) Engine.SendToObject(body.gameObject, message, argument);
        }
    }
}

namespace UnityEngine.AI
{
    /// <summary>Moves straight toward its destination; there is no navigation mesh.</summary>
    public class NavMeshAgent : Behaviour
    {
        private Vector3 destination;
        private bool hasPath;

        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        /// <summary>
        /// Fixed to false because the destination is taken at once; Unity can report true while it
        /// is still computing a path.
        /// </summary>
        public bool pathPending => false;
        public Vector3 velocity { get; private set; }

        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent.");
                return false;
            }
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        internal static void MoveAgents(float dt)
        {
            foreach (NavMeshAgent agent in Engine.LiveComponents().OfType<NavMeshAgent>().ToList())
            {
                if (!agent.isActiveAndEnabled || !agent.hasPath || agent.isStopped)
                {
                    agent.velocity = Vector3.zero;
                    continue;
                }
                Vector3 before = agent.transform.position;
                Vector3 toTarget = agent.destination - before;
                float step = agent.speed * dt;
                // stoppingDistance is never read, so the agent stops exactly on the destination
                // and moves at full speed from the first frame, unlike Unity's agent, which
                // accelerates and stops within stoppingDistance.
                agent.transform.position = toTarget.magnitude <= step ? agent.destination : before + toTarget.normalized * step;
                agent.velocity = (agent.transform.position - before) / dt;
            }
        }
    }
}
