/*
 * Describes a scene object to Ace. It provides a serializable snapshot of the object's pose, size,
 * distance and property tags, text reports for briefs and scans, and grab, release and overload
 * actions gated by its property list. Scanning fires the onAnalyzed event. Grabbing makes the body
 * kinematic and turns the collider into a trigger; Release restores both and throws the object
 * with an impulse. isHeld records the grabbed state between those two calls.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;

namespace Gameplay
{
    [System.Serializable]
    public class StructuredObjectData
    {
        public string id;
        public string name;
        /// <summary>
        /// Vectors are stored as three-element arrays in x, y, z order. rot holds Euler angles in
        /// degrees.
        /// </summary>
        public float[] pos;
        public float[] rot;
        /// <summary>
        /// The world-space axis-aligned size, or 1,1,1 when the object has no collider.
        /// </summary>
        public float[] bounds;
        public float dist;
        public string[] tags;
    }

    /// <summary>
    /// 可交互物体组件
    /// 用于 Ace 的抓取、分析和扫描功能
    /// </summary>
    public class InteractableObject : MonoBehaviour
    {
        [Header("Basic Info")]
        [SerializeField] 
        [Tooltip("物体名称 (用于 LLM 识别)")]
        private string objectName = "Unknown Object";
        
        [SerializeField, TextArea(3, 5)] 
        [Tooltip("物体描述 (用于扫描结果)")]
        private string description = "A generic object.";

        [Header("Physics Properties")]
        [SerializeField] 
        [Tooltip("物体重量 (kg)")]
        private float weight = 1.0f;
        
        [SerializeField] 
        [Tooltip("交互属性列表")]
        private List<InteractableProperty> properties = new List<InteractableProperty>();

        [Header("Perception")]
        [SerializeField, Tooltip("信号强度/体积")]
        public float signatureSize = 1.0f;

        [SerializeField, Tooltip("是否需要光照才能被看见")]
        public bool requiresLight = true;

        [Header("Interaction Ranges")]
        [SerializeField, Tooltip("Ace 可以抓取此物体的最大距离 (默认 3m)")]
        public float grabRange = 3.0f;

        [SerializeField, Tooltip("Ace 可以分析此物体的最大距离 (默认 15m)")]
        public float analyzeRange = 15.0f;

        [Header("State")]
        [SerializeField] 
        [Tooltip("当前是否被持有")]
        private bool isHeld = false;

        [Header("Events")]
        [Tooltip("当物体被 Ace 分析(Analyze)时触发")]
        public UnityEngine.Events.UnityEvent onAnalyzed;
        
        private Rigidbody rb;
        
        // Properly expose name
        public string ObjectName => objectName; 

        private void OnDrawGizmosSelected()
        {
            // Grab Range (Green)
            Gizmos.color = new Color(0, 1, 0, 0.3f);
            Gizmos.DrawWireSphere(transform.position, grabRange);

            // Analyze Range (Blue)
            Gizmos.color = new Color(0, 0, 1, 0.3f);
            Gizmos.DrawWireSphere(transform.position, analyzeRange);
        }

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            // Default name fallback
            if (objectName == "Unknown Object") objectName = gameObject.name;
        }

        /// <summary>
        /// 获取结构化数据 (用于 LLM Prompt)
        /// </summary>
        public StructuredObjectData GetStructuredInfo(Vector3 observerPos)
        {
            var data = new StructuredObjectData();
            // id is the GameObject name. It can differ from name once objectName is set in the
            // Inspector.
            data.id = gameObject.name;
            data.name = objectName;
            
            // Pos/Rot
            data.pos = new float[] { transform.position.x, transform.position.y, transform.position.z };
            // eulerAngles reports each angle in the 0–360 range, so a small negative tilt of -10
            // appears as 350.
            data.rot = new float[] { transform.eulerAngles.x, transform.eulerAngles.y, transform.eulerAngles.z };
            
            // Bounds
            var col = GetComponent<Collider>();
            if (col != null)
            {
                // 获取世界空间下的包围盒尺寸
                data.bounds = new float[] { col.bounds.size.x, col.bounds.size.y, col.bounds.size.z };
            }
            else
            {
                // 默认给一个小尺寸
                data.bounds = new float[] { 1f, 1f, 1f };
            }
            
            // Distance
            data.dist = Vector3.Distance(transform.position, observerPos);
            
            // Tags
            List<string> tags = new List<string>();
            foreach (var prop in properties)
            {
                // Each property is tagged by its ToString text. An empty property list gives an
                // empty array, not null.
                tags.Add(prop.ToString());
            }
            data.tags = tags.ToArray();
            
            return data;
        }

        /// <summary>
        /// 获取简要信息 (用于水母类被动侦查)
        /// </summary>
        public string GetBrief(float distance, string direction)
        {
            return $"[{objectName}], Dist: {distance:F1}m, Dir: {direction}";
        }

        /// <summary>
        /// 获取详细报告 (用于主动分析)
        /// </summary>
        public string GetDetailedReport()
        {
            // Delegates to GetScanData, so a detailed report also fires onAnalyzed.
            return GetScanData();
        }

        /// <summary>
        /// 获取扫描分析数据 (用于 Ace 的 Scan 命令)
        /// </summary>
        public string GetScanData()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"TARGET: {objectName}");
            sb.AppendLine($"MASS: {weight}kg");
            sb.Append("PROPERTIES: ");
            
            if (properties.Count > 0)
            {
                // The properties are joined with commas. With no properties the line reads NONE
                // instead.
                sb.AppendLine(string.Join(", ", properties));
            }
            else
            {
                sb.AppendLine("NONE");
            }
            
            sb.AppendLine($"ANALYSIS: {description}");
            
            // Trigger Event
            onAnalyzed?.Invoke();

            return sb.ToString();
        }

        /// <summary>
        /// 被抓取
        /// </summary>
        public bool TryGrab()
        {
            // Only Heavy blocks grabbing. Any other combination of properties is accepted.
            if (properties.Contains(InteractableProperty.Heavy))
            {
                Debug.Log($"[InteractableObject] {objectName} is too heavy to grab.");
                return false;
            }

            // Allow "Weak" or "Normal" to be grabbed
            isHeld = true;
            if (rb != null)
            {
                // A kinematic body is not moved by physics, so forces and collisions stop acting
                // on it while held.
                rb.isKinematic = true;
            }
            
            // 禁用碰撞以避免和 Ace 打架
            var col = GetComponent<Collider>();
            // Making the collider a trigger stops solid contacts while held; Release turns it back
            // into a solid collider.
            if (col != null) col.isTrigger = true; 
            
            return true;
        }

        /// <summary>
        /// 松手释放
        /// </summary>
        public void Release(Vector3 force)
        {
            isHeld = false;
            
            var col = GetComponent<Collider>();
            if (col != null) col.isTrigger = false;

            if (rb != null)
            {
                rb.isKinematic = false;
                // The impulse is applied after the body becomes dynamic again and changes its
                // velocity by force divided by mass. Without a Rigidbody the force is ignored.
                rb.AddForce(force, ForceMode.Impulse);
            }

            // 处理易碎品逻辑
            if (properties.Contains(InteractableProperty.Fragile) && force.magnitude > 2f)
            {
                Debug.Log($"[InteractableObject] {objectName} might break on impact!");
            }
        }

        public void ApplyOverload()
        {
            // Both branches only log. Conductive decides which message is written.
            if (properties.Contains(InteractableProperty.Conductive))
            {
                Debug.Log($"[InteractableObject] Overloading {objectName}...");
            }
            else
            {
                Debug.Log($"[InteractableObject] {objectName} is not conductive.");
            }
        }
    }
}
