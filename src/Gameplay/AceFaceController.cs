/*
 * Shows the character's mood by swapping the face sprite for each AceEmotion and setting a glitch
 * float on the face material. After every change it rescales the transform so the sprite appears
 * faceWorldWidth wide. Start resolves the renderer and material and then shows Normal. SetThinking
 * switches between Thinking and Normal but leaves a Dead face in place.
 */
using UnityEngine;

namespace Gameplay
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class AceFaceController : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private SpriteRenderer faceRenderer;

        [Header("Emotions")]
        [SerializeField] private Sprite normalFace;
        [SerializeField] private Sprite happyFace;
        [SerializeField] private Sprite thinkingFace;
        [SerializeField] private Sprite scaredFace;
        [SerializeField] private Sprite glitchFace;
        [SerializeField] private Sprite deadFace;

        [Header("Settings")]
        [SerializeField] [Tooltip("期望的面部显示宽度 (单位: 米)")]
        private float faceWorldWidth = 0.3f;
        [Header("Glitch Settings")]
        [SerializeField] private Material faceMaterial;
        /// <summary>
        /// SetGlitchIntensity writes nothing when the material has no property with this name.
        /// </summary>
        [SerializeField] private string glitchProperty = "_GlitchIntensity";

        /// <summary>
        /// Recorded before the renderer check so the Dead guard in SetThinking works even without a
        /// renderer.
        /// </summary>
        private AceEmotion currentEmotion = AceEmotion.Normal;

        private void Start()
        {
            if (faceRenderer == null)
            {
                faceRenderer = GetComponent<SpriteRenderer>();
            }

            if (faceRenderer != null)
            {
                faceMaterial = faceRenderer.material;
            }

            SetEmotion(AceEmotion.Normal);
        }

        /// <summary>
        /// Sets the visual emotion of the AI avatar.
        /// </summary>
        public void SetEmotion(AceEmotion emotion)
        {
            currentEmotion = emotion;

            if (faceRenderer == null) return;

            // An emotion without a case leaves the sprite and glitch unchanged, but the scale is
            // still recomputed.
            switch (emotion)
            {
                case AceEmotion.Normal:
                    faceRenderer.sprite = normalFace;
                    SetGlitchIntensity(0f);
                    break;
                case AceEmotion.Happy:
                    faceRenderer.sprite = happyFace;
                    SetGlitchIntensity(0f);
                    break;
                case AceEmotion.Thinking:
                    faceRenderer.sprite = thinkingFace;
                    SetGlitchIntensity(0.1f); // Slight hologram flicker
                    break;
                case AceEmotion.Scared:
                    faceRenderer.sprite = scaredFace;
                    SetGlitchIntensity(0.3f);
                    break;
                case AceEmotion.Glitch:
                    faceRenderer.sprite = glitchFace;
                    SetGlitchIntensity(1.0f);
                    break;
                case AceEmotion.Dead:
                    faceRenderer.sprite = deadFace;
                    SetGlitchIntensity(0f);
                    break;
            }

            UpdateFaceScale();
        }

        private void UpdateFaceScale()
        {
            if (faceRenderer.sprite == null) return;
            // The sprite's pixel width divided by its pixels per unit gives its width in world
            // units. Example: 256 px at 100 ppu is 2.56 units, so a 0.3 m target width gives a
            // scale of about 0.117.
            float spriteWidth = faceRenderer.sprite.rect.width / faceRenderer.sprite.pixelsPerUnit;
            if (spriteWidth > 0)
            {
                float scale = faceWorldWidth / spriteWidth;
                // Only X and Y are scaled, keeping the sprite's proportions, and Z stays 1.
                transform.localScale = new Vector3(scale, scale, 1f);
            }
        }

        private void SetGlitchIntensity(float intensity)
        {
            if (faceMaterial != null && faceMaterial.HasProperty(glitchProperty))
            {
                faceMaterial.SetFloat(glitchProperty, intensity);
            }
        }

        /// <summary>
        /// Helper to quickly toggle thinking state from controllers.
        /// </summary>
        public void SetThinking(bool isThinking)
        {
            // Don't interrupt the dead state
            if (currentEmotion == AceEmotion.Dead) return;

            SetEmotion(isThinking ? AceEmotion.Thinking : AceEmotion.Normal);
        }
    }
}
