/*
 * Drives a disguised monster that waits as scenery, senses Ace by distance or by being lit, rises
 * to a fixed height, then either creeps after Ace in disguise or charges in its true form. Update
 * runs one state per frame, from Idle through Awakening to Stalk or Attack, and recomputes
 * distance and light exposure every frame. Whether the true form is showing when the rise ends
 * picks Stalk or Attack. Unmask and LureTo let other code expose the Titan or divert its stalking.
 * Reaching Ace in Attack requests game over and disables the component.
 */
using UnityEngine;

namespace Gameplay
{
    public class TitanController : MonoBehaviour
    {
        private enum State { Idle, Awakening, Stalk, Attack }
        
        [Header("Models")]
        [SerializeField, Tooltip("伪装模型 (如岩石/珊瑚)")] 
        private GameObject camouflageModel;
        
        [SerializeField, Tooltip("真身模型 (怪物本体)")] 
        private GameObject trueFormModel;

        [SerializeField] private State currentState = State.Idle; // Can be assigned in inspector if needed
        /// <summary>
        /// Found once in Start from AceAgent. If it stays null, Update does nothing for the rest of
        /// the component's life.
        /// </summary>
        private Transform playerTransform;
        private Light playerLight;
        private Rigidbody rb;
        /// <summary>
        /// Only read in Stalk, so a lure set while Idle or Awakening waits until stalking begins.
        /// </summary>
        private Vector3? lureTarget; // 诱饵位置 (到达后清除)

        [Header("Settings")]
        [SerializeField, Tooltip("感知半径 (开灯时)")] private float detectionRadius = 15f;
        [SerializeField, Tooltip("潜行感知半径 (关灯时)")] private float stealthDetectionRadius = 3f;
        /// <summary>
        /// Compared with the dot product of Ace's facing and the direction to the Titan. The
        /// default 0.8 is a cone of about 37 degrees each side, and lower values widen it.
        /// </summary>
        [SerializeField, Tooltip("光照敏感度 (0-1, 越小越敏感)")] private float lightSensitivityThreshold = 0.8f;
        [SerializeField, Tooltip("攻击速度")] private float attackSpeed = 8f;
        [SerializeField, Tooltip("潜行速度")] private float stalkSpeed = 2f;

        [Header("Awakening Settings")]
        [SerializeField, Tooltip("苏醒时的目标高度 (Y轴)")] private float awakenTargetY = 6f;
        [SerializeField, Tooltip("苏醒上升速度")] private float awakenRiseSpeed = 1f;

        [SerializeField, Tooltip("击杀距离")] private float killDistance = 2f;

        [Header("Debug")]
        [SerializeField] private bool debugMode = true;

        private void Start()
        {
            rb = GetComponent<Rigidbody>();
            
            // Auto-find player
            if (AceAgent.Instance != null)
            {
                playerTransform = AceAgent.Instance.transform;
                playerLight = AceAgent.Instance.GetComponentInChildren<Light>();
            }

            // Initialize Visuals
            if (camouflageModel != null) camouflageModel.SetActive(true);
            if (trueFormModel != null) trueFormModel.SetActive(false);

            // Initial State
            currentState = State.Idle;
        }

        private void Update()
        {
            if (playerTransform == null) return;

            float dist = Vector3.Distance(transform.position, playerTransform.position);
            bool inLight = CheckLightExposure();

            switch (currentState)
            {
                case State.Idle:
                    float currentRadius = inLight ? detectionRadius : stealthDetectionRadius;
                    // Being lit wakes the Titan at any distance. In darkness it wakes only within
                    // stealthDetectionRadius: with the default 3, a Titan 2 units away wakes still
                    // disguised, while one 5 units away stays dormant.
                    if (dist < currentRadius || inLight)
                    {
                        if (debugMode && !inLight) 
                            Debug.Log($"[Titan] {name} sensed movement in DARKNESS! (Dist: {dist:F1} < {currentRadius})");
                        
                        EnterAwakeningState();
                        if (inLight) ShowTrueForm(); 
                    }
                    break;

                case State.Awakening:
                    // Moves straight up without overshooting. From Y=0 with the defaults, the rise
                    // to 6 takes six seconds.
                    float newY = Mathf.MoveTowards(transform.position.y, awakenTargetY, awakenRiseSpeed * Time.deltaTime);
                    transform.position = new Vector3(transform.position.x, newY, transform.position.z);
                    
                    if (inLight) ShowTrueForm();

                    if (Mathf.Abs(transform.position.y - awakenTargetY) < 0.05f)
                    {
                        // The true form shows only if Ace lit the Titan before the rise finished,
                        // which makes it charge. Otherwise it stalks in disguise.
                        if (IsTrueFormActive()) 
                        {
                            EnterAttackState();
                        }
                        else
                        {
                            EnterStalkState();
                        }
                    }
                    break;

                case State.Stalk:
                    if (inLight)
                    {
                        Unmask();
                    }
                    else
                    {
                        // A lured Titan stalks toward the decoy until it reaches it, then back to Ace.
                        MoveTowards(lureTarget ?? playerTransform.position, stalkSpeed, true);
                        // Arrival is judged on the horizontal plane only, since stalking never
                        // changes Y.
                        if (lureTarget.HasValue && new Vector3(lureTarget.Value.x - transform.position.x, 0f, lureTarget.Value.z - transform.position.z).magnitude < 1f)
                        {
                            lureTarget = null;
                        }
                        
                        // dist was measured before this frame's move, so coming within 3 units
                        // exposes the Titan even in darkness.
                        if (dist < 3f) 
                        {
                            Unmask();
                        }
                    }
                    break;

                case State.Attack:
                    // Unlike stalking, the charge moves in full 3D, so the Titan leaves its perch
                    // height to reach Ace.
                    MoveTowards(playerTransform.position, attackSpeed, false);
                    
                    if (dist < killDistance)
                    {
                        KillPlayer();
                    }
                    break;
            }
        }

        private void KillPlayer()
        {
            if (debugMode) Debug.Log($"[Titan] {name} CAUGHT PLAYER! Initiating Kill Sequence.");
            
            if (GameFlowManager.Instance != null)
            {
                GameFlowManager.Instance.TriggerGameOver("REMOTE UNIT DESTROYED");
            }
            
            // Disabling the component stops Update, so the game over request is made once.
            this.enabled = false; 
        }

        private void EnterAwakeningState()
        {
            // The guard keeps the log from repeating while the Titan is already rising.
            if (currentState == State.Awakening) return;
            
            currentState = State.Awakening;
            
            // Kinematic so physics does not fight the position written directly every frame.
            if (rb != null) rb.isKinematic = true; 
            if (debugMode) Debug.Log($"[Titan] {name} Awakened! Rising to Y={awakenTargetY}...");
        }

        private void EnterStalkState()
        {
            if (currentState == State.Stalk) return;
            currentState = State.Stalk;
             if (debugMode) Debug.Log($"[Titan] {name} Rise Complete. Switching to Stalk Mode.");
        }

        private void EnterAttackState()
        {
            if (currentState == State.Attack) return;
            
            currentState = State.Attack;
            ShowTrueForm();
            if (debugMode) Debug.Log($"[Titan] {name} Awakening Complete. TARGET ACQUIRED (Attack Mode).");
        }

        private void ShowTrueForm()
        {
            if (camouflageModel != null) camouflageModel.SetActive(false);
            if (trueFormModel != null) trueFormModel.SetActive(true);
        }

        private bool IsTrueFormActive()
        {
            return trueFormModel != null && trueFormModel.activeSelf;
        }

        private void MoveTowards(Vector3 target, float speed, bool ignoreY)
        {
            Vector3 direction = (
                ignoreY 
                ? new Vector3(target.x, transform.position.y, target.z) 
                : target
            ) - transform.position;
            
            // When the Titan is already at the target, the vector is too short to normalize and
            // becomes zero, so it neither moves nor turns.
            direction.Normalize();

            transform.position += direction * speed * Time.deltaTime;
            
            if (direction != Vector3.zero)
            {
                // Slerp by 5·deltaTime turns the Titan gradually toward its heading instead of
                // snapping.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 5f);
            }
        }

        private bool CheckLightExposure()
        {
            // Priority: Unified Lantern System
            if (AceAgent.Instance != null && !AceAgent.Instance.IsLightOn)
            {
                return false; // Ace has lights out
            }

            // Fallback for non-AceAgent lights
            if (playerLight == null || !playerLight.enabled) return false;

            Vector3 dirToTitan = (transform.position - playerTransform.position).normalized;
            // With the default 0.8, a Titan 45 degrees off Ace's facing gives about 0.71 and is
            // not lit.
            if (Vector3.Dot(playerTransform.forward, dirToTitan) > lightSensitivityThreshold)
            {
                 // Any other collider on the line blocks sight; the Titan's own (or a child's) is
                 // where the line ends, so hitting it means the light reaches the Titan.
                 RaycastHit hit;
                 if (!Physics.Linecast(playerTransform.position, transform.position, out hit) || hit.transform.IsChildOf(transform))
                 {
                     return true;
                 }
            }
            return false; 
        }

        /// <summary>
        /// Ignored in Attack; otherwise the Titan's stalking movement heads for targetPos instead of
        /// Ace until it gets there.
        /// </summary>
        public void LureTo(Vector3 targetPos)
        {
            // Attack状态不可诱导
            if (currentState == State.Attack) return;
            lureTarget = targetPos;

            Debug.Log($"[Titan] {name} 听到了声音，正在转向诱饵...");
        }

        [ContextMenu("Unmask")]
        public void Unmask()
        {
            // 已经在攻击状态，无法再暴露（逻辑上被发现）
            if (currentState == State.Attack) return;

            ShowTrueForm();
            if (CockpitManager.Instance != null)
            {
                CockpitManager.Instance.TriggerDamageEffect();
            }

            // 如果怪物还在空中苏醒过程中，强制它继续保持高度并进入Awakening状态，不能直接追逐
            if (Mathf.Abs(transform.position.y - awakenTargetY) > 0.1f)
            {
                // 怪物正在空中，先强制回到苏醒高度 (Perch)
                if (currentState != State.Awakening)
                {
                    // Because the true form now shows, the resumed rise ends in Attack rather than
                    // Stalk.
                    EnterAwakeningState();
                }
                
                if (debugMode) Debug.Log($"[Titan] {name} Unmasked at low altitude! Rising to Y={awakenTargetY} before chasing.");
            }
            else
            {
                // At perch height it charges at once. A Titan that has just finished rising is
                // within 0.05, which falls inside this 0.1 tolerance.
                EnterAttackState();
            }
        }
    }
}
