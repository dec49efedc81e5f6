/*
 * Drives the controlled character and exposes the commands it can carry out: moving to a point, an
 * offset or a named object, grabbing, throwing, analyzing, overloading and scanning. Movement uses
 * one of two movers chosen by usePhysicsMovement: the AceSwimmer for physics swimming or the
 * NavMeshAgent. UpdateMovementMode enables one mover and disables the other, and Awake runs it
 * after fetching the components. MoveTo sets isBusy, and either the mover's completion or Stop
 * clears it. A grabbed object stays parented to handTransform and heldObject until Throw detaches
 * and releases it, so only one object is held at a time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Gameplay
{
    /// <summary>
    /// RequireComponent makes Unity add a NavMeshAgent, AceIdleActing and AceSwimmer, so the
    /// GetComponent calls in Awake find them. AcePerception, a Rigidbody and a Collider are
    /// optional and are null-checked wherever they are used.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    [RequireComponent(typeof(AceIdleActing))]
    [RequireComponent(typeof(AceSwimmer))]
    public class AceAgent : MonoBehaviour
    {
        /// <summary>
        /// Awake overwrites agent, actor, swimmer and perception with GetComponent results from
        /// this GameObject. handTransform, flashlight and faceController come only from the
        /// inspector.
        /// </summary>
        [Header("Components")]
        [SerializeField] private NavMeshAgent agent;
        [SerializeField] private AceIdleActing actor;
        /// <summary>
        /// PerformGrab parents the grabbed object here and zeroes its local position and rotation,
        /// so this transform's origin and axes define the held pose.
        /// </summary>
        [SerializeField] private Transform handTransform;
        [SerializeField] private AceSwimmer swimmer;
        [SerializeField] private AcePerception perception;
        [SerializeField] private Light flashlight;
        [SerializeField] private AceFaceController faceController;

        [Header("State")]
        [SerializeField] private InteractableObject heldObject;
        /// <summary>
        /// Set true when a move starts and false when that move completes or Stop runs. In physics
        /// mode only the swimmer's completion callback clears it.
        /// </summary>
        [SerializeField] private bool isBusy = false;
        /// <summary>
        /// Only the NavMesh path uses this. It lets a new move or Stop cancel the running
        /// MoveRoutine.
        /// </summary>
        private Coroutine moveCoroutine;

        /// <summary>
        /// The first AceAgent to wake registers here, and any later one destroys its GameObject.
        /// </summary>
        public static AceAgent Instance { get; private set; }

        [Header("Settings")]
        [SerializeField] private bool usePhysicsMovement = true;
        /// <summary>
        /// Fallback reach for Analyze and Grab when the object's own range is zero or negative, and
        /// the fixed reach for Overload.
        /// </summary>
        [SerializeField] private float interactRange = 2f;
        /// <summary>
        /// The throw direction is normalized before this multiplies it, so the vector passed to
        /// Release has this length for any nonzero direction.
        /// </summary>
        [SerializeField] private float throwForce = 10f;

        public bool IsLightOn => flashlight != null && flashlight.enabled;

        /// <summary>
        /// Same effect as SetFlashlight, but it also logs the change, or warns when no Light is
        /// assigned.
        /// </summary>
        public void SetLight(bool isOn)
        {
            if (flashlight != null)
            {
                flashlight.enabled = isOn;
                Debug.Log($"[AceAgent] Flashlight turned {(isOn ? "ON" : "OFF")}");
            }
            else
            {
                Debug.LogWarning("[AceAgent] Flashlight component missing!");
            }
        }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
            // Components are fetched even on a duplicate being destroyed, because Destroy takes
            // effect only at the end of the frame.
            agent = GetComponent<NavMeshAgent>();
            actor = GetComponent<AceIdleActing>();
            swimmer = GetComponent<AceSwimmer>();
            perception = GetComponent<AcePerception>();
            // Runs before the first move so that exactly one mover is active from the start.
            UpdateMovementMode();
        }

        // 当通过 Inspector 修改参数时实时生效
        private void OnValidate()
        {
            // Outside play mode nothing changes, so a toggle made in the editor applies at the
            // next Awake.
            if (Application.isPlaying)
            {
                UpdateMovementMode();
            }
        }

        /// <summary>
        /// Keeps the two movers exclusive. In NavMesh mode the Rigidbody is made kinematic so the
        /// physics engine does not move the body while the agent positions it. Missing components
        /// are skipped.
        /// </summary>
        private void UpdateMovementMode()
        {
            Rigidbody rb = GetComponent<Rigidbody>();
            if (usePhysicsMovement)
            {
                if (agent != null)
                    agent.enabled = false;
                if (swimmer != null)
                    swimmer.enabled = true;
                if (rb != null)
                    rb.isKinematic = false; // 肯定由物理引擎控制
            }
            else
            {
                if (agent != null)
                    agent.enabled = true;
                if (swimmer != null)
                    swimmer.enabled = false;
                if (rb != null)
                    rb.isKinematic = true;
            }
        }

        /// <summary>
        /// Clears isBusy, halts whichever mover is active, and resets the thinking face and idle
        /// animation. The move coroutine is only stopped in NavMesh mode, so a pending MoveRoutine
        /// callback there never fires.
        /// </summary>
        public void Stop()
        {
            isBusy = false;
            // 针对物理游泳模式：直接清空动力
            if (usePhysicsMovement && swimmer != null)
            {
                swimmer.StopSwimming();
            }
            // 针对 NavMesh 模式：重置寻路
            else if (agent != null && agent.isActiveAndEnabled)
            {
                agent.ResetPath();
                agent.isStopped = true;
                // Only the move stops; a pending collision restore after a throw still runs.
                if (moveCoroutine != null) StopCoroutine(moveCoroutine);
            }
            // This returns the face to Normal unless it currently shows Dead.
            SetThinkingState(false);
            if (actor != null)
            {
                actor.StopThinkingIdle();
            }
            Debug.Log("[AceAgent] Emergency Stop Executed.");
        }

        public void MoveTo(Vector3 targetPosition, System.Action onComplete = null)
        {
            isBusy = true;

            // SetDestination does not clear isStopped, so without this a NavMesh move issued after
            // Stop would not resume.
            if (agent != null && agent.isActiveAndEnabled && agent.isStopped)
            {
                agent.isStopped = false;
            }

            // 如果是物理模式，调用游泳驱动方法
            if (usePhysicsMovement && swimmer != null)
            {
                // The wrapper clears isBusy before the caller's onComplete runs, so the callback
                // can start another move.
                swimmer.SwimTo(targetPosition, () =>
                {
                    isBusy = false;
                    onComplete?.Invoke();
                });
            }
            else
            {
                // A new move replaces the old one without invoking its onComplete, as SwimTo does.
                if (moveCoroutine != null) StopCoroutine(moveCoroutine);
                moveCoroutine = StartCoroutine(MoveRoutine(targetPosition, onComplete));
            }
        }
        /// <summary>
        /// TransformPoint applies position, rotation and scale. For example, an offset of (0,0,2)
        /// on an agent at (10,0,0) facing +X with unit scale gives (12,0,0).
        /// </summary>
        public void MoveRelative(Vector3 localOffset, System.Action onComplete = null)
        {
            Vector3 worldTargetPosition = transform.TransformPoint(localOffset);
            Debug.Log($"[AceAgent] MoveRelative: Local {localOffset} -> World {worldTargetPosition}");
            MoveTo(worldTargetPosition, onComplete);
        }

        /// <summary>
        /// Same as SetLight but silent, with no warning when no Light is assigned.
        /// </summary>
        public void SetFlashlight(bool isOn)
        {
            if (flashlight != null)
            {
                flashlight.enabled = isOn;
            }
        }

        public void SetThinkingState(bool isThinking)
        {
            if (faceController != null)
            {
                faceController.SetThinking(isThinking);
            }
        }

        /// <summary>
        /// Reports false at once when no object name matches. Otherwise it reports true only after
        /// arriving, by wrapping MoveTo's callback.
        /// </summary>
        public void MoveToTarget(string targetName, float stopDistance, System.Action<bool> onComplete)
        {
            InteractableObject target = FindObjectByName(targetName);
            if (target == null)
            {
                Debug.LogWarning($"[AceAgent] MoveToTarget failed: '{targetName}' not found.");
                onComplete?.Invoke(false);
                return;
            }
            // 1. 计算到目标中心的方向
            Vector3 dirToTarget = (target.transform.position - transform.position).normalized;
            // Zero occurs when the agent sits exactly on the target's pivot. Falling back to
            // forward keeps the move point totalOffset away from the pivot.
            if (dirToTarget == Vector3.zero)
                dirToTarget = transform.forward;
            // 2. 获取目标物体的几何半径（用于防止撞入内部）
            float targetRadius = 0f;
            Collider col = target.GetComponent<Collider>();
            if (col != null)
            {
                // 取包围盒 XZ 平面的最大宽度作为半径
                targetRadius = Mathf.Max(col.bounds.extents.x, col.bounds.extents.z);
            }
            // 3. 计算目标点：物体中心 - (方向 * (停靠距离 + 物体半径))
            // 这里的 stopDistance 是在物体表面之外的空隙
            float totalOffset = stopDistance + targetRadius;
            // Example: agent at (0,0,0), target at (0,0,10), extents x=1 and z=0.5, stopDistance
            // 2. That gives radius 1, totalOffset 3, direction (0,0,1), and the move point
            // (0,0,7).
            Vector3 movePoint = target.transform.position - dirToTarget * totalOffset;
            Debug.Log($"[AceAgent] MoveToTarget '{target.name}' Radius:{targetRadius:F2}. StopDist:{stopDistance}->{totalOffset:F2}.");
            MoveTo(movePoint, () => {
                onComplete?.Invoke(true);
            });
        }

        /// <summary>
        /// Polls once per frame. The pathPending check keeps the loop from ending before the path
        /// exists, and the move completes once the remaining distance is within the agent's
        /// stoppingDistance.
        /// </summary>
        private IEnumerator MoveRoutine(Vector3 target, System.Action onComplete)
        {
            isBusy = true;
            agent.SetDestination(target);
            Debug.Log($"[AceAgent] Moving to {target}...");
            while (agent.pathPending || agent.remainingDistance > agent.stoppingDistance)
            {
                yield return null;
            }
            isBusy = false;
            Debug.Log($"[AceAgent] Movement complete.");
            onComplete?.Invoke();
        }

        /// <summary>
        /// Builds a snapshot with position and rotation, where rotation is Euler angles in degrees
        /// in the 0–360 range. Velocity comes from the Rigidbody in physics mode or from the
        /// enabled agent in NavMesh mode, and is zeros otherwise. The held object's name is given,
        /// or "None".
        /// </summary>
        public StructuredAgentState GetStructuredState()
        {
            var state = new StructuredAgentState
            {
                pos = new float[] { transform.position.x, transform.position.y, transform.position.z },
                rot = new float[] { transform.eulerAngles.x, transform.eulerAngles.y, transform.eulerAngles.z },
            };

            if (usePhysicsMovement)
            {
                Rigidbody rb = GetComponent<Rigidbody>();
                if (rb != null)
                {
                    Vector3 v = rb.linearVelocity;
                    state.velocity = new float[] { v.x, v.y, v.z };
                }
                else
                {
                    state.velocity = new float[] { 0, 0, 0 };
                }
            }
            else if (agent != null && agent.enabled)
            {
                Vector3 v = agent.velocity;
                state.velocity = new float[] { v.x, v.y, v.z };
            }
            else
            {
                state.velocity = new float[] { 0, 0, 0 };
            }

            state.held_object = heldObject != null ? heldObject.name : "None";
            return state;
        }

        /// <summary>
        /// Returns an empty string when there is no AcePerception or nothing was seen in its last
        /// scan.
        /// </summary>
        public string GetVisualContext()
        {
            if (perception != null)
            {
                return perception.GetVisualContext();
            }
            return "";
        }

        public string Scan(float radius)
        {
            if (perception != null)
            {
                return perception.ScanEnvironment(radius);
            }
            return "Perception sensors offline (AcePerception component missing).";
        }

        public string Analyze(InteractableObject target)
        {
            if (target == null) return "ERROR: TARGET_NULL";
            // A positive analyzeRange overrides interactRange. For example, with analyzeRange 0,
            // interactRange 2 and a distance of 2.5, the call returns TARGET_TOO_FAR.
            float maxRange = target.analyzeRange > 0 ? target.analyzeRange : interactRange;
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (distance > maxRange)
            {
                Debug.LogWarning($"[AceAgent] Target too far for analysis. Dist: {distance:F1}m > Range: {maxRange:F1}m");
                return $"ERROR: TARGET_TOO_FAR (Distance: {distance:F1}m)";
            }

            Debug.Log("[AceAgent] Scanning target...");
            return target.GetScanData();
        }

        /// <summary>
        /// False when already holding something or when an object in reach refuses; true when it
        /// is grabbed or the approach to it starts.
        /// </summary>
        public bool Grab(InteractableObject target)
        {
            if (heldObject != null)
            {
                Debug.LogWarning("[AceAgent] Already holding an object!");
                return false;
            }

            if (target == null)
            {
                return false;
            }

            // 确定严格抓取距离
            float maxRange = (target.grabRange > 0) ? target.grabRange : interactRange;
            float distance = Vector3.Distance(transform.position, target.transform.position);

            if (distance > maxRange)
            {
                // 实施逼近策略：移动至目标附近
                Debug.Log($"[AceAgent] Target too far ({distance:F1}m > {maxRange:F1}m). Moving to approach...");

                // 计算逼近目标点：从目标位置反向延伸 (0.8 * maxRange) 的距离
                Vector3 dirToSelf = (transform.position - target.transform.position).normalized;
                if (dirToSelf == Vector3.zero)
                    dirToSelf = -transform.forward;

                // The approach point lies on the agent's side of the target at 80% of the reach.
                // With maxRange 2 it sits 1.6 m from the target.
                Vector3 targetPos = target.transform.position + dirToSelf * (maxRange * 0.8f);

                // The callback runs after movement. If the object was destroyed or something was
                // grabbed meanwhile, nothing is grabbed.
                MoveTo(targetPos, () =>
                {
                    if (target == null || heldObject != null) return;
                    // 移动完成后的二次距离校验
                    float postMoveDist = Vector3.Distance(transform.position, target.transform.position);
                    // Allows 0.8 m of slack beyond the reach for imperfect arrival. With maxRange
                    // 2, the grab succeeds up to 2.8 m.
                    if (postMoveDist <= maxRange + 0.8f)
                    {
                        PerformGrab(target);
                    }
                    else
                    {
                        Debug.LogWarning($"[AceAgent] Failed to reach target for grab. Dist: {postMoveDist:F2}");
                    }
                });
                return true;
            }

            return PerformGrab(target);
        }

        /// <summary>
        /// The object's TryGrab decides whether the grab is accepted. Only on acceptance does the
        /// agent record it, parent it and snap it to the hand.
        /// </summary>
        private bool PerformGrab(InteractableObject target)
        {
            if (target.TryGrab())
            {
                heldObject = target;
                target.transform.SetParent(handTransform);

                // Snap to hand
                target.transform.localPosition = Vector3.zero;
                target.transform.localRotation = Quaternion.identity;

                Debug.Log($"[AceAgent] Grabbed {target.name}");
                return true;
            }
            else
            {
                Debug.LogWarning($"[AceAgent] Grab failed: {target.name} refused grab (TryGrab returned false).");
                return false;
            }
        }

        /// <summary>
        /// Detaches the held object, places it in front of the agent along the direction, and
        /// ignores agent-object collisions for one second before Release. A zero direction
        /// normalizes to zero, which places the object at the agent's position with a zero release
        /// vector.
        /// </summary>
        public void Throw(Vector3 direction)
        {
            if (heldObject == null) return;
            Debug.Log($"[AceAgent] Throwing {heldObject.name}");
            heldObject.transform.SetParent(null);
            Vector3 throwDir = direction.normalized;
            float spawnDist = 1.5f;
            RaycastHit hit;
            // Probes 1.6 m ahead so the object is not placed inside a wall. A hit at 1.0 m gives
            // 0.7 m, while a hit at 0.6 m clamps to the 0.5 m minimum.
            if (Physics.Raycast(transform.position, throwDir, out hit, 1.6f))
            {
                spawnDist = Mathf.Max(0.5f, hit.distance - 0.3f);
                Debug.Log($"[AceAgent] Throw obstructed by {hit.collider.name}. Adjusting spawn dist to {spawnDist:F2}m");
            }

            heldObject.transform.position = transform.position + throwDir * spawnDist;

            // --- 碰撞例外处理 ---

            Collider agentCollider = GetComponent<Collider>();
            Collider objCollider = heldObject.GetComponent<Collider>();

            // Without this, an object placed 0.5–1.5 m away could still touch the agent's collider
            // and be deflected as it leaves.
            if (agentCollider != null && objCollider != null)
            {
                // 抛出初期：忽略碰撞
                Physics.IgnoreCollision(agentCollider, objCollider, true);
                // 1 秒后恢复碰撞
                StartCoroutine(RestoreCollisionRoutine(agentCollider, objCollider, 1.0f));
            }

            heldObject.Release(throwDir * throwForce);
            heldObject = null;
        }

        /// <summary>
        /// Either collider may be destroyed during the delay, and Unity's null check on destroyed
        /// objects then skips the restore.
        /// </summary>
        private IEnumerator RestoreCollisionRoutine(Collider agentCollider, Collider objCollider, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (agentCollider != null && objCollider != null)
            {
                Physics.IgnoreCollision(agentCollider, objCollider, false);
            }
        }

        /// <summary>
        /// Only interactRange limits reach here, whatever the object's own ranges. Only objects
        /// carrying an OxygenTank respond.
        /// </summary>
        public string Overload(InteractableObject target)
        {
            if (target == null) return "ERROR: TARGET_NULL";

            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (distance > interactRange)
            {
                return $"ERROR: TARGET_TOO_FAR (Distance: {distance:F1}m)";
            }

            OxygenTank tank = target.GetComponent<OxygenTank>();
            if (tank != null)
            {
                tank.Explode();
                return "SUCCESS: Oxygen Tank overloaded and exploded.";
            }
            return "FAILURE: Target cannot be overloaded.";
        }

        /// <summary>
        /// Returns the first object whose ObjectName contains the keyword, ignoring case, so "tank"
        /// matches "Oxygen Tank". FindObjectsSortMode.None leaves the order unspecified, so with
        /// several matches the one returned can vary.
        /// </summary>
        public InteractableObject FindObjectByName(string nameKeyword)
        {
            Debug.Log($"[AceAgent] Searching for object with keyword: '{nameKeyword}'");
            InteractableObject[] allObjects = FindObjectsByType<InteractableObject>(FindObjectsSortMode.None);
            foreach (InteractableObject obj in allObjects)
            {
                if (obj.ObjectName.Contains(nameKeyword, System.StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log($"[AceAgent] Found matching object: {obj.ObjectName} ({obj.name})");
                    return obj;
                }
            }
            Debug.LogWarning($"[AceAgent] No object found with keyword: '{nameKeyword}'");
            return null;
        }
    }
}
