/*
 * Moves the whale around its starting point on a horizontal plane by alternating between two
 * states: swimming toward a target and idling. Start records the spawn position, and every target
 * is taken relative to it. Update sends each frame either to the idle countdown or to the movement
 * step. Reaching a target starts a random pause, and when the pause ends a new target is chosen.
 * The whale's height stays fixed at its starting Y throughout.
 */
using UnityEngine;

namespace Mask.Gameplay
{
    /// <summary>
    /// 巨鲸随机在一定范围内悠闲游动的组件
    /// </summary>
    public class WhaleMovement : MonoBehaviour
    {
        [Header("Movement Settings")]
        [Tooltip("巡游半径")]
        [SerializeField] private float roamRadius = 50f;

        [Tooltip("移动速度")]
        [SerializeField] private float moveSpeed = 5f;

        [Tooltip("转身速度")]
        [SerializeField] private float turnSpeed = 1f;

        [Tooltip("到达目标点的判断距离")]
        [SerializeField] private float reachThreshold = 1f;

        [Header("Behavior Settings")]
        [Tooltip("返回中心点的概率 (0-1)")]
        [Range(0f, 1f)]
        [SerializeField] private float returnToCenterChance = 0.3f;

        [Tooltip("到达目标后的停留时间范围 (秒)")]
        [SerializeField] private Vector2 idleTimeRange = new Vector2(2f, 5f);

        /// <summary>
        /// Set once in Start and used as the roam centre, the return target and the fixed height
        /// for the whole lifetime.
        /// </summary>
        private Vector3 _initialPosition;
        private Vector3 _currentTarget;
        private bool _isIdle;
        private float _idleTimer;

        private void Start()
        {
            _initialPosition = transform.position;
            PickNewTarget();
        }

        private void Update()
        {
            if (_isIdle)
            {
                HandleIdle();
                return;
            }

            HandleMovement();
        }

        private void HandleMovement()
        {
            // 只有在二维平面(XZ)上的距离达到阈值就视作到达
            float distanceOnPlane = Vector3.Distance(
                new Vector3(transform.position.x, 0, transform.position.z),
                new Vector3(_currentTarget.x, 0, _currentTarget.z)
            );

            if (distanceOnPlane <= reachThreshold)
            {
                StartIdle();
                return;
            }

            // 计算朝向 (限制在水平面，避免上下俯仰导致位置飞走)
            Vector3 direction = (_currentTarget - transform.position).normalized;
            // After y is zeroed the vector is no longer unit length. LookRotation does not need a
            // unit vector, and the speed factor below normalizes it again.
            direction.y = 0; 
            
            // The vector is zero when the target lies straight above or below the whale.
            // LookRotation needs a nonzero direction, so turning is skipped in that case.
            if (direction != Vector3.zero)
            {
                Quaternion targetRotation = Quaternion.LookRotation(direction);
                // The fraction turnSpeed * deltaTime closes part of the remaining angle each
                // frame, which gives an eased turn. At turnSpeed 1 and 60 fps, each frame covers
                // about 1/60 of the gap.
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, turnSpeed * Time.deltaTime);
            }

            // 向前移动
            // Speed scales with how squarely the whale faces the target (none while it faces
            // away), so its turning circle shrinks near the target instead of orbiting it.
            transform.Translate(Vector3.forward * moveSpeed * Mathf.Max(0f, Vector3.Dot(transform.forward, direction.normalized)) * Time.deltaTime);
            
            // 强制锁定 Y 轴位置 (防止意外下沉或上飘)
            Vector3 lockedPos = transform.position;
            // The forward translate can carry the whale up or down when it is pitched, so the
            // height is reset after every move.
            lockedPos.y = _initialPosition.y;
            transform.position = lockedPos;
        }

        private void HandleIdle()
        {
            _idleTimer -= Time.deltaTime;
            if (_idleTimer <= 0)
            {
                _isIdle = false;
                PickNewTarget();
            }
        }

        private void StartIdle()
        {
            _isIdle = true;
            // The pause length is drawn each time it starts. With the default range it lasts 2 to
            // 5 seconds.
            _idleTimer = Random.Range(idleTimeRange.x, idleTimeRange.y);
        }

        private void PickNewTarget()
        {
            // Random.value lies in 0..1, so the default 0.3 sends roughly 30% of picks back to the
            // centre.
            if (Random.value < returnToCenterChance)
            {
                _currentTarget = _initialPosition;
            }
            else
            {
                // 在圆形范围内随机挑选水平坐标，Y轴完全锁定初始值
                Vector2 randomInUnitCircle = Random.insideUnitCircle * roamRadius;
                _currentTarget = _initialPosition + new Vector3(randomInUnitCircle.x, 0, randomInUnitCircle.y);
            }
            
            Debug.Log($"[Whale] New Target: {_currentTarget} (Return to center: {_currentTarget == _initialPosition})");
        }

        // 在编辑器中绘制巡游范围
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.cyan;
            // Before play starts, _initialPosition has not been set, so the current transform
            // position is used as the centre instead.
            Gizmos.DrawWireSphere(Application.isPlaying ? _initialPosition : transform.position, roamRadius);
            
            if (Application.isPlaying)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawLine(transform.position, _currentTarget);
                Gizmos.DrawSphere(_currentTarget, 1f);
            }
        }
    }
}
