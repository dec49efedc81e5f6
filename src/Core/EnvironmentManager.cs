/*
 * Pushes the serialized fog, ambient and background settings into Unity's global RenderSettings
 * and onto the main camera, so the scene reads as a dark, fog-filled void. The values are applied
 * once in Start, again whenever they are edited in the Inspector during play, and on demand from
 * the component's context menu.
 */
using UnityEngine;

namespace Core
{
    /// <summary>
    /// Manages the environment atmosphere (Fog, Ambient Light).
    /// Acts as a Runtime Environment Profile Manager.
    /// </summary>
    public class EnvironmentManager : MonoBehaviour
    {
        [Header("Abyss Fog Settings")]
        [SerializeField] private bool enableFog = true;
        [SerializeField] private Color fogColor = Color.black;
        [SerializeField] private FogMode fogMode = FogMode.ExponentialSquared;
        /// <summary>
        /// Density only affects the Exponential and ExponentialSquared modes. Linear fog uses start
        /// and end distances, which this component never sets.
        /// </summary>
        [SerializeField, Range(0f, 0.1f)] private float fogDensity = 0.05f;

        [Header("Ambient Light")]
        [SerializeField] private Color ambientColor = Color.black;

        private void Start()
        {
            ApplyAbyssSettings();
        }

        private void OnValidate()
        {
            // Outside play mode, Inspector edits leave RenderSettings untouched until play starts
            // or the context menu is used.
            if (Application.isPlaying)
            {
                ApplyAbyssSettings();
            }
        }

        [ContextMenu("Apply Settings Now")]
        public void ApplyAbyssSettings()
        {
            RenderSettings.fog = enableFog;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogMode = fogMode;
            RenderSettings.fogDensity = fogDensity;

            // Ambient Light setup
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ambientColor;
            RenderSettings.ambientSkyColor = ambientColor;
            RenderSettings.ambientEquatorColor = ambientColor;
            RenderSettings.ambientGroundColor = ambientColor;
            
            // Clear skybox to prevent noise in the deep
            RenderSettings.skybox = null; 
            
            // Camera clear color matching fog
            Camera cam = Camera.main;
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                // Painting the background with the fog color lets geometry that fades into fog
                // blend into the empty backdrop without a visible edge.
                cam.backgroundColor = fogColor;
            }

            Debug.Log("[EnvironmentManager] Abyss atmosphere applied.");
        }
    }
}
