/*
 * Checks tool and target names before they are used, returning an error message string, or null
 * when the name passes. Start makes sure three tools are in the allowed list, then caches the
 * lowercased names of all InteractableObject instances found in the scene. ValidateTarget matches
 * against that cache, so RefreshValidTargets must run again after interactables appear or
 * disappear.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Gameplay; // 引用 InteractableObject

namespace Core
{
    public class ToolSafetyGuard : MonoBehaviour
    {
        [Header("Configuration")]
        [SerializeField] [Tooltip("允许调用的工具列表")]
        private List<string> allowedTools = new List<string> 
        { 
            "move", "move_to", "grab", "analyze", "throw", "overload", "set_light" 
        };

        [SerializeField] [Tooltip("场景中所有可交互对象的缓存")]
        private List<string> validTargets = new List<string>();

        private void Start()
        {
            // 自动注册新工具
            string[] newTools = { "throw", "overload", "set_light" };
            foreach (var t in newTools)
            {
                // Skips names already present, so a serialized list that already holds them gains
                // no duplicates.
                if (!allowedTools.Contains(t)) allowedTools.Add(t);
            }

            RefreshValidTargets();
        }

        public void RefreshValidTargets()
        {
            // 动态查找场上所有 InteractableObject 的名称
            var interactables = FindObjectsByType<InteractableObject>(FindObjectsSortMode.None);
            validTargets = interactables.Select(obj => obj.ObjectName.ToLower()).ToList();

            Debug.Log($"[SafetyGuard] Refreshed {validTargets.Count} valid targets.");
        }

        public string ValidateTool(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return "Tool name cannot be empty.";
            
            // Tool lookup is exact and case-sensitive, unlike target matching.
            if (!allowedTools.Contains(toolName))
            {
                return $"Error: Tool '{toolName}' does not exist. Available tools: {string.Join(", ", allowedTools)}.";
            }
            return null;
        }

        public string ValidateTarget(string targetName)
        {
            if (string.IsNullOrEmpty(targetName)) return "Target name cannot be empty.";

            // 模糊匹配检查
            string lowerTarget = targetName.ToLower();
            // Matching ignores case and accepts a substring in either direction: with the cached
            // name 'red crate', both 'crate' and 'big red crate box' pass.
            bool found = validTargets.Any(t => t.Contains(lowerTarget) || lowerTarget.Contains(t));

            if (!found)
            {
                string suggestion = GetSuggestion(lowerTarget);
                return $"Error: Target '{targetName}' not found or out of range. {suggestion}";
            }
            return null;
        }

        private string GetSuggestion(string invalidTarget)
        {
            // 简单的建议逻辑：返回所有可用目标
            if (validTargets.Count == 0) return "No interactable objects detected nearby.";
            // The suggestion ignores the invalid name and lists every cached target.
            return $"Did you mean one of these? [{string.Join(", ", validTargets)}]";
        }
    }
}
