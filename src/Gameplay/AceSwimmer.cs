/*
 * Moves a gravity-free, heavily damped Rigidbody toward a world point in a coroutine. Each frame
 * it turns the body by slerping its transform and pushes it with a capped force. SwimTo replaces
 * any running swim, so only one target is pursued at a time. The routine ends on reaching
 * stopDistance or after 30 seconds, zeroes both velocities, then runs the caller's callback.
 * StopSwimming halts the routine and the motion without running that callback.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Gameplay
{
    [RequireComponent(typeof(Rigidbody))]
    public class AceSwimmer : MonoBehaviour
    {
        [Header("Swimming Physics")]
        [SerializeField] private float thrustForce = 20f;
        [SerializeField] private float torqueForce = 5f;
        [SerializeField] private float maxSpeed = 5f;
        [SerializeField] private float stopDistance = 1f;
        [SerializeField] private float drag = 2f;

        private Rigidbody rb;
        private Coroutine swimCoroutine;

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            // 重力模式：关闭重力，开启高阻力模拟水中运动
            rb.useGravity = false;
            // One drag value feeds both linear and angular damping, which stands in for water
            // resistance while gravity is off.
            rb.linearDamping = drag;
            rb.angularDamping = drag;
            
            // 暂时不做约束，靠转向逻辑自己把头摆正。
            rb.constraints = RigidbodyConstraints.None; 
        }

        /// <summary>
        /// Swim to a target position.
        /// </summary>
        public void SwimTo(Vector3 target, Action onComplete)
        {
            // The replaced routine's onComplete is dropped and never invoked.
            if (swimCoroutine != null) StopCoroutine(swimCoroutine);
            swimCoroutine = StartCoroutine(SwimRoutine(target, onComplete));
        }

        public void StopSwimming()
        {
            // Cancels the current routine without invoking its onComplete. Velocities are cleared
            // so the body does not coast on.
            if (swimCoroutine != null) StopCoroutine(swimCoroutine);
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        private IEnumerator SwimRoutine(Vector3 target, Action onComplete)
        {
            Debug.Log($"[AceSwimmer] START Swim to {target}. Current Pos: {transform.position}. Dist: {Vector3.Distance(transform.position, target)}");

            // Force wake up if sleeping
            if (rb.isKinematic) 
            {
                rb.isKinematic = false; // 必须强制开启物理模拟
            }
            rb.WakeUp(); // Ensure physics is active

            float startTime = Time.time;

            // Arrival is tested before any force is applied. A target already within stopDistance
            // therefore completes at once, inside the SwimTo call, because StartCoroutine runs the
            // routine up to its first yield.
            while (Vector3.Distance(transform.position, target) > stopDistance)
            {
                // Timeout safety (30s)
                if (Time.time - startTime > 30f) 
                {
                    Debug.LogWarning("[AceSwimmer] Swim timeout!");
                    // A timeout falls through to the same arrival code below, so velocities are
                    // zeroed and onComplete still runs although the target was not reached.
                    break; 
                }

                // Debug Line draws in Scene view, but also visible in Game view with Gizmos
                Debug.DrawLine(transform.position, target, Color.cyan); 

                Vector3 direction = (target - transform.position).normalized;
                float dist = Vector3.Distance(transform.position, target);
                
                // 1. Turn Logic
                if (direction != Vector3.zero)
                {
                    Quaternion lookRot = Quaternion.LookRotation(direction);
                    // Rotation is set on the transform, not applied as torque. The factor
                    // deltaTime * torqueForce (about 0.083 at 60 fps with the default 5) closes
                    // that fraction of the remaining angle each frame.
                    transform.rotation = Quaternion.Slerp(transform.rotation, lookRot, Time.deltaTime * torqueForce);
                }

                // 2. Thrust Logic (Damping as it gets closer to avoid oscillation)
                // 距离越近，推力越小，并不会完全归零，确保能推过去
                float thrustFactor = Mathf.Clamp01(dist / 5f); // 5米内开始减速
                // Example: at dist 10, 10/5 clamps to 1 (full thrust). At 2.5 it gives 0.5. At 0.5
                // it gives 0.1, which is raised to the 0.2 floor.
                thrustFactor = Mathf.Max(thrustFactor, 0.2f); // 保持至少 20% 推力
                
                // 3. Drag / Speed Cap
                if (rb.linearVelocity.magnitude < maxSpeed * thrustFactor)
                {
                    rb.AddForce(direction * thrustForce * thrustFactor, ForceMode.Force);
                }

                // 每 60 帧打印一次状态
               if (Time.frameCount % 60 == 0)
               {
                   Debug.Log($"[AceSwimmer] Dist: {dist:F2}, Velocity: {rb.linearVelocity.magnitude:F2}");
               }

                yield return null;
            }

            // Arrived
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            
            Debug.Log($"[AceSwimmer] Arrived at {target}. Final Pos: {transform.position}");
            onComplete?.Invoke();
        }
    }
}
