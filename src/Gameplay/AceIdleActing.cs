/*
 * Plays a "thinking" idle animation. While it is active, a coroutine pulses the head light between
 * the two ends of lightIntensityRange each frame and sways the head around its starting rotation.
 * StopThinkingIdle halts the coroutine and restores the light intensity and head rotation that
 * Start captured. The isThinking flag makes repeated play or stop calls no-ops.
 */
using System.Collections;
using UnityEngine;

namespace Gameplay
{
    public class AceIdleActing : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] 
        [Tooltip("艾斯的头部变换组件（用于旋转）")]
        private Transform headTransform;
        
        [SerializeField] 
        [Tooltip("艾斯的头灯（用于呼吸闪烁）")]
        private Light headLight;

        [Header("Settings")]
        [SerializeField] 
        [Tooltip("思考时的旋转速度")]
        private float rotationSpeed = 30f;
        
        [SerializeField] 
        [Tooltip("思考时的灯光强度变化范围")]
        private Vector2 lightIntensityRange = new Vector2(0.5f, 2f);

        private Coroutine actingCoroutine;
        private bool isThinking = false;
        /// <summary>
        /// Captured once in Start and written back by StopThinkingIdle. Values changed by other
        /// code later are overwritten on stop.
        /// </summary>
        private float defaultIntensity;
        private Quaternion defaultRotation;

        private void Start()
        {
            if (headLight != null)
            {
                defaultIntensity = headLight.intensity;
            }
            else
            {
                Debug.LogWarning("[AceIdleActing] Head Light is missing!");
            }

            if (headTransform != null)
            {
                defaultRotation = headTransform.localRotation;
            }
            else
            {
                Debug.LogWarning("[AceIdleActing] Head Transform is missing!");
            }
        }

        public void PlayThinkingIdle()
        {
            Debug.Log("[AceIdleActing] Start Thinking Animation...");
            // The start message is logged even when the call then returns because the animation is
            // already running.
            if (isThinking) return;
            
            isThinking = true;
            if (actingCoroutine != null)
                StopCoroutine(actingCoroutine);
            
            actingCoroutine = StartCoroutine(ThinkingRoutine());
        }

        public void StopThinkingIdle()
        {
            if (!isThinking) return;
            
            isThinking = false;
            if (actingCoroutine != null)
                StopCoroutine(actingCoroutine);

            // Restore defaults
            if (headLight != null)
            {
                headLight.intensity = defaultIntensity;
            }
            if (headTransform != null)
            {
                headTransform.localRotation = defaultRotation;
            }
        }

        private IEnumerator ThinkingRoutine()
        {
            float timer = 0f;
            
            // StopThinkingIdle also stops the coroutine directly. This condition ends the loop if
            // the flag is cleared any other way.
            while (isThinking)
            {
                timer += Time.deltaTime;

                // 1. Light Breathing (Flicker)
                if (headLight != null)
                {
                    // Use PingPong for smooth breathing
                    float t = Mathf.PingPong(timer * 4f, 1f);
                    headLight.intensity = Mathf.Lerp(lightIntensityRange.x, lightIntensityRange.y, t);
                }

                // 2. Head Rotation (Looking around logic)
                if (headTransform != null)
                {
                    // Slow irregular rotation
                    float yaw = Mathf.Sin(timer * rotationSpeed * 0.1f) * 15f; // Look left/right
                    float pitch = Mathf.Cos(timer * rotationSpeed * 0.15f) * 5f; // Tiny pitch change

                    // We add this to the default rotation to keep the base orientation
                    headTransform.localRotation = defaultRotation * Quaternion.Euler(pitch, yaw, 0f);
                }

                yield return null;
            }
        }
    }
}
