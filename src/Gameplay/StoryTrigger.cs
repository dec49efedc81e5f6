/*
 * Turns an invisible box volume into a story checkpoint, one-shot or repeatable. When Ace, or
 * anything tagged Player, enters it, the game flow manager is told to advance to the configured
 * stage.
 */
using UnityEngine;

namespace Gameplay
{
    [RequireComponent(typeof(BoxCollider))]
    public class StoryTrigger : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField, Tooltip("Ace 进入此区域后切换到的目标阶段")] private GameStage targetStage;
        [SerializeField, Tooltip("是否只触发一次")] private bool triggerOnce = true;
        
        private bool hasTriggered = false;

        private void Start()
        {
            var col = GetComponent<BoxCollider>();
            // Forced to a trigger at runtime so Ace passes through and OnTriggerEnter fires
            // instead of a collision. The mesh is hidden so the box can stay visible while placing
            // it in the editor.
            col.isTrigger = true;

            var renderer = GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.enabled = false; 
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (triggerOnce && hasTriggered) return;

            if (other.GetComponentInParent<AceAgent>() != null || other.CompareTag("Player"))
            {
                if (GameFlowManager.Instance != null)
                {
                    // Set only when the flow manager exists, so an entry with no manager present
                    // does not use up a one-shot trigger.
                    hasTriggered = true;
                    GameFlowManager.Instance.AdvanceStage(targetStage);
                }
            }
        }
        
        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.5f, 0f, 0.3f);
            // Drawing a unit cube in local space lets the object's own scale size the orange,
            // 30%-opaque box.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawCube(Vector3.zero, Vector3.one);
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
        }
    }
}
