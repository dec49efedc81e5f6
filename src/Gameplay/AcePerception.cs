/*
 * Builds the character's view of nearby objects. Every scanInterval seconds, Update collects
 * colliders within defaultScanRadius, maps them to InteractableObject, and keeps those inside the
 * field of view and not blocked by obstacles. The structured data it caches is unique per id.
 * GetVisualContext serializes that cache to JSON under a header, and ScanEnvironment adds a notice
 * for an empty result. Callers always get the last periodic scan rather than a fresh one.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gameplay
{
    public class AcePerception : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float defaultScanRadius = 20f;
        /// <summary>
        /// Full cone angle. CheckVisibility compares against half of it, so 120 allows 60° either
        /// side of the eyes' forward axis.
        /// </summary>
        [SerializeField] private float fovAngle = 120f; // Field of View for 'visual' recon
        [SerializeField] private LayerMask perceptionLayer = ~0; // Layer that holds sensed objects
        /// <summary>
        /// Zero disables the line-of-sight test, so anything inside the cone counts as visible.
        /// </summary>
        [SerializeField] private LayerMask obstacleLayer;

        [Header("Runtime")]
        [SerializeField] private float scanInterval = 0.2f; // High frequency for real-time perception
        private float nextScanTime;
        private List<StructuredObjectData> cachedPerceptionList = new List<StructuredObjectData>();

        [SerializeField] private Transform eyesTransform; // Optional: if head has a specific sensor position

        private void Awake()
        {
            // If no eyes configured, use self transform (center of mass/visual core)
            if (eyesTransform == null) eyesTransform = transform;
        }

        private void Update()
        {
            if (Time.time >= nextScanTime)
            {
                PerformScan();
                // The next scan is scheduled from the current time. At 60 fps with 0.2 s, a scan
                // runs every 12 or 13 frames.
                nextScanTime = Time.time + scanInterval;
            }
        }
        private void PerformScan()
        {
            cachedPerceptionList.Clear();

            // 1. Gather all raw candidates within physical range
            Collider[] hits = Physics.OverlapSphere(transform.position, defaultScanRadius, perceptionLayer);

            foreach (var hitCollider in hits)
            {
                // Skips every collider sharing this object's root, such as the character's own
                // parts.
                if (hitCollider.transform == transform || hitCollider.transform.root == transform.root) continue;
                InteractableObject interactable = hitCollider.GetComponent<InteractableObject>();
                // Covers colliders on child objects of an interactable.
                if (interactable == null) interactable = hitCollider.GetComponentInParent<InteractableObject>();

                if (interactable != null)
                {
                    if (CheckVisibility(interactable))
                    {
                        var data = interactable.GetStructuredInfo(transform.position);
                        // One object can own several colliders, so entries already in the list
                        // with the same id are dropped.
                        if (!cachedPerceptionList.Exists(x => x.id == data.id))
                        {
                            cachedPerceptionList.Add(data);
                        }
                    }
                }
            }
        }

        public string GetVisualContext(float radius = -1f)
        {
            // An empty cache gives an empty string, which ScanEnvironment treats as "nothing
            // detected".
            if (cachedPerceptionList.Count == 0) return "";

            // DIRECT JSON FEED
            string jsonFragment = JsonConvert.SerializeObject(cachedPerceptionList, Newtonsoft.Json.Formatting.None);
            return $"\n[VISUAL SENSORS (Nearby Objects)]:\n{jsonFragment}\n";
        }

        /// <summary>
        /// Returns the visual context of the objects currently seen,
        /// or a notice when nothing was detected.
        /// </summary>
        public string ScanEnvironment(float radius = -1f)
        {
            string context = GetVisualContext(radius);
            if (string.IsNullOrEmpty(context))
            {
                return "Scan complete. No significant signatures detected.";
            }
            
            return context;
        }
        /// <summary>
        /// Aims at the target's pivot rather than its collider. A wide object whose pivot is
        /// outside the cone is rejected even if part of it is inside.
        /// </summary>
        private bool CheckVisibility(InteractableObject target)
        {
            Vector3 dirToTarget = (target.transform.position - eyesTransform.position).normalized;
            float distToTarget = Vector3.Distance(eyesTransform.position, target.transform.position);

            // 1. Check Field of View (Angle)
            if (Vector3.Angle(eyesTransform.forward, dirToTarget) > fovAngle / 2f) return false;

            // 2. Check Line of Sight (Obstruction Raycast)
            if (obstacleLayer != 0)
            {
                RaycastHit hit;
                // The ray stops at the pivot distance, so obstacles beyond the target do not block
                // it. A hit on the target or any of its children still counts as visible.
                if (Physics.Raycast(eyesTransform.position, dirToTarget, out hit, distToTarget, obstacleLayer))
                {
                     // Check if we hit the target itself (or a child of it) or something in between
                     if (hit.collider.gameObject != target.gameObject && !hit.transform.IsChildOf(target.transform))
                     {
                         return false; // Blocked
                     }
                }
            }

            return true;
        }

        /// <summary>
        /// Classifies the target's horizontal bearing relative to the facing direction. dot above
        /// 0.8 (within about 37°) gives Ahead, and below −0.8 gives Behind. Otherwise the sign of
        /// the cross product's Y picks right or left, and dot beyond ±0.3 (about 72.5°) adds
        /// Forward or Back. Example: a target 45° to the right has dot ≈0.71 and positive cross,
        /// giving "Forward-Right".
        /// </summary>
        private string GetDirectionDescription(Vector3 targetPos)
        {
            Vector3 dirToTarget = (targetPos - transform.position).normalized;
            Vector3 horizontalForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Vector3 horizontalTarget = Vector3.ProjectOnPlane(dirToTarget, Vector3.up).normalized;

            // A target straight above or below, or a facing pointing straight up or down, has no
            // usable horizontal direction, so only height decides.
            if (horizontalForward.sqrMagnitude < 0.01f || horizontalTarget.sqrMagnitude < 0.01f)
            {
                if (targetPos.y > transform.position.y) return "Above";
                return "Below";
            }

            float dot = Vector3.Dot(horizontalForward, horizontalTarget);
            float cross = Vector3.Cross(horizontalForward, horizontalTarget).y;

            if (dot > 0.8f) return "Ahead";
            if (dot < -0.8f) return "Behind";

            if (cross > 0)
            {
                if (dot > 0.3f) return "Forward-Right";
                else if (dot < -0.3f) return "Back-Right";
                return "Right";
            }
            else
            {
                if (dot > 0.3f) return "Forward-Left";
                else if (dot < -0.3f) return "Back-Left";
                return "Left";
            }
        }
    }
}
