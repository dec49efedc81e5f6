/*
 * Compares the player–Ace distance each LateUpdate. When the player falls too far behind, it takes
 * over the main camera and glides it to a viewpoint behind Ace, releasing it once the player
 * closes in. Two thresholds form a hysteresis band, so the mode does not flicker around a single
 * distance. The viewpoint is either a world-space offset and rotation captured from the anchor at
 * Start, or the anchor's live pose. Listed scripts are switched off while the camera is taken over
 * and back on when it is released.
 */
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// 基于距离的动态相机导演系统。
    /// 当 Ace 追随时：默认第三人称视角。
    /// 当 Ace 落后超过阈值时：相机平滑切换到 Ace 身后 (Escort Mode)。
    /// </summary>
    public class CameraDirector : MonoBehaviour
    {
        [Header("Targets")]
        [SerializeField] 
        [Tooltip("玩家眼部位置 (FPS/TPS 相机源点)")]
        private Transform playerEye;
        
        [SerializeField] 
        [Tooltip("Ace 身后的虚拟锚点")]
        private Transform aceCameraAnchor; // Create an empty child on Ace back for this
        
        [SerializeField] 
        [Tooltip("Ace 根物体 (用于计算距离)")]
        private Transform aceRoot;
        
        [SerializeField] 
        [Tooltip("玩家根物体 (用于计算距离)")]
        private Transform playerRoot;

        [Header("Settings")]
        [SerializeField] 
        [Tooltip("触发跟随的距离阈值 (米)")]
        private float triggerDistance = 10f;
        
        [SerializeField] 
        [Tooltip("恢复控制的距离阈值 (米)")]
        private float revertDistance = 8f;
        
        [SerializeField] 
        [Tooltip("相机平滑移动时间")]
        private float smoothTime = 0.5f;

        [Header("Fixed Mode Settings")]
        [SerializeField]
        [Tooltip("是否使用固定的世界偏移和旋转 (上帝视角/固定机位)")]
        private bool useFixedWorldOrientation = true;

        [Header("Conflict Resolution")]
        [SerializeField]
        [Tooltip("当接管相机时需要禁用的脚本 (如 FPSController, MouseLook)")]
        private MonoBehaviour[] scriptsToDisable;

        private Camera mainCam;
        /// <summary>
        /// SmoothDamp's velocity state, carried across frames and never reset when the mode
        /// changes.
        /// </summary>
        private Vector3 currentVelocity;
        private bool isFollowingAce = false;
        private Vector3 fixedWorldOffset;
        private Quaternion fixedWorldRotation;
        
        private void Start()
        {
            // The camera is looked up once. If none is tagged main, the component disables itself
            // and does nothing further.
            mainCam = Camera.main;
            if (mainCam == null) 
            {
                Debug.LogError("[CameraDirector] No MainCamera found!");
                enabled = false;
                return;
            }

            // 如果设置了 Anchor，记录其“设计时”的相对关系
            if (aceCameraAnchor != null)
            {
                // 计算 Anchor 相对于 Ace 根节点的偏移 (世界空间)
                // 这样即使 Ace 移动/旋转，只要我们把这个偏移应用到新位置，相机就会跟随
                if (aceRoot != null)
                {
                    // The offset is captured once from the scene layout and stays in world space,
                    // so later turns by Ace do not rotate it.
                    fixedWorldOffset = aceCameraAnchor.position - aceRoot.position;
                }
                else
                {
                    // This branch measures from this object instead. LateUpdate does nothing while
                    // aceRoot is null.
                    fixedWorldOffset = aceCameraAnchor.position - transform.position;
                }
                
                // 记录初始绝对旋转
                fixedWorldRotation = aceCameraAnchor.rotation;
            }
        }

        private void LateUpdate()
        {
            // Both roots are required to measure distance. Without them the mode never changes.
            if (aceRoot == null || playerRoot == null) return;

            float dist = Vector3.Distance(playerRoot.position, aceRoot.position);

            // State Machine
            if (!isFollowingAce && dist > triggerDistance)
            {
                SetFollowMode(true);
            }
            else if (isFollowingAce && dist < revertDistance)
            {
                SetFollowMode(false);
            }

            // Update Camera Position
            if (isFollowingAce && aceCameraAnchor != null)
            {
                Vector3 targetPos;
                Quaternion targetRot;

                if (useFixedWorldOrientation)
                {
                    // 固定世界偏移：不管 Ace 转多少，永远挂在它背后偏上方的位置 (类似 Chase Cam)
                    targetPos = aceRoot.position + fixedWorldOffset;
                    targetRot = fixedWorldRotation; 
                }
                else
                {
                    // 跟随锚点 (在局部空间会转动)
                    targetPos = aceCameraAnchor.position;
                    targetRot = aceCameraAnchor.rotation;
                }

                // SmoothDamp eases the camera in, reaching the target in roughly smoothTime
                // seconds (0.5 by default).
                mainCam.transform.position = Vector3.SmoothDamp(mainCam.transform.position, targetPos, ref currentVelocity, smoothTime);
                
                // 平滑旋转
                mainCam.transform.rotation = Quaternion.Slerp(mainCam.transform.rotation, targetRot, Time.deltaTime * 5f);
            }
        }

        private void SetFollowMode(bool followAce)
        {
            isFollowingAce = followAce;
            
            Debug.Log(followAce ? "[Director] Player too far. Switching to Ace cam." : "[Director] Player caught up. Returning control.");
            
            if (scriptsToDisable != null)
            {
                foreach (var script in scriptsToDisable)
                {
                    // Null array slots are skipped. Each script is enabled exactly when the camera
                    // is not following Ace.
                    if (script != null) script.enabled = !followAce;
                }
            }
        }
    }
}
