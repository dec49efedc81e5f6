/*
 * A singleton that switches the cockpit between a steady normal light and an alarm state. In the
 * alarm, a sound loops and the interior light pulses toward alarmColor. TriggerDamageEffect starts
 * the alarm and ignores repeats until ResetSystems clears the flag, stops the sound and pulse, and
 * restores the normal light. The pulse routine runs only while isAlarmActive stays set.
 */
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// 驾驶舱沉浸交互控制器
    /// - 管理警报灯效果
    /// </summary>
    public class CockpitManager : MonoBehaviour
    {
        public static CockpitManager Instance { get; private set; }

        [Header("Components")]
        [SerializeField] 
        [Tooltip("驾驶舱内部照明灯")]
        private Light interiorLight;
        
        [SerializeField] 
        [Tooltip("警报音效源")]
        private AudioSource alarmAudio;

        [Header("Settings")]
        [SerializeField] 
        [Tooltip("正常灯光颜色")]
        private Color normalColor = new Color(1f, 0.95f, 0.8f);
        
        [SerializeField] 
        [Tooltip("警报灯光颜色")]
        private Color alarmColor = Color.red;
        
        [SerializeField] 
        [Tooltip("灯光闪烁频率")]
        private float flickerSpeed = 2f;

        private bool isAlarmActive = false;
        private Coroutine alarmCoroutine;

        private void Awake()
        {
            // A second instance queues its whole GameObject for destruction. The light setup below
            // still runs in this Awake.
            if (Instance == null) Instance = this;
            else Destroy(gameObject);

            if (interiorLight != null)
            {
                interiorLight.color = normalColor;
                interiorLight.intensity = 1f;
            }
        }

        public void TriggerDamageEffect()
        {
            // Repeated damage while the alarm runs neither restarts the sound nor restarts the
            // pulse.
            if (isAlarmActive) return;
            
            isAlarmActive = true;
            Debug.Log("[Cockpit] ALARM TRIGGERED!");
            
            if (alarmAudio != null && !alarmAudio.isPlaying)
            {
                alarmAudio.loop = true;
                alarmAudio.Play();
            }

            if (alarmCoroutine != null) StopCoroutine(alarmCoroutine);
            alarmCoroutine = StartCoroutine(AlarmRoutine());
        }

        public void ResetSystems()
        {
            // Clearing the flag also makes AlarmRoutine exit on its next check.
            isAlarmActive = false;
            Debug.Log("[Cockpit] Systems Normalized.");
            
            if (alarmAudio != null) alarmAudio.Stop();
            if (alarmCoroutine != null) StopCoroutine(alarmCoroutine);

            if (interiorLight != null)
            {
                interiorLight.color = normalColor;
                interiorLight.intensity = 1f;
            }
        }

        private System.Collections.IEnumerator AlarmRoutine()
        {
            while (isAlarmActive)
            {
                if (interiorLight != null)
                {
                    // Pulse red
                    float t = Mathf.PingPong(Time.time * flickerSpeed, 1f);
                    interiorLight.color = Color.Lerp(Color.black, alarmColor, t);
                    // Intensity follows the same t, from 0.5 at dark to 2.0 at full alarm color.
                    interiorLight.intensity = Mathf.Lerp(0.5f, 2.0f, t);
                }
                yield return null;
            }
        }
    }
}
