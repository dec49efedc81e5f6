/*
 * A lure that activates on a call, from the context menu or on a hard non-player collision. On
 * activation it plays its effect and sends every TitanController within attractionRadius toward
 * its position. Further activations are ignored until activeDuration has passed; then the effect
 * stops and the decoy can fire again.
 */
using UnityEngine;

namespace Gameplay
{
    public class Decoy : MonoBehaviour
    {
        [SerializeField] private float activeDuration = 10f;
        [SerializeField] private float attractionRadius = 50f;
        [SerializeField] private ParticleSystem soundWaveEffect;

        private bool isActive = false;

        [ContextMenu("Activate")]
        public void Activate()
        {
            if (isActive) return;
            
            isActive = true;
            Debug.Log($"[Decoy] {name} ACTIVATED! Emitting sound...");

            if (soundWaveEffect != null)
            {
                soundWaveEffect.Play();
            }

            // Find Titans and lure them
            var titans = FindObjectsByType<TitanController>(FindObjectsSortMode.None);
            foreach (var titan in titans)
            {
                // Range is checked only at the moment of activation. Titans that come within range
                // later are not lured.
                if (Vector3.Distance(transform.position, titan.transform.position) < attractionRadius)
                {
                    titan.LureTo(transform.position);
                    Debug.Log($"[Decoy] Luring Titan: {titan.name}");
                }
            }

            // Ends the active state and stops the effect; the object stays and can be activated
            // again.
            StartCoroutine(DeactivateRoutine());
        }

        private System.Collections.IEnumerator DeactivateRoutine()
        {
            yield return new WaitForSeconds(activeDuration);
            Debug.Log($"[Decoy] {name} battery depleted.");
            isActive = false;
            if (soundWaveEffect != null) soundWaveEffect.Stop();
        }
        
        // Activate on a hard collision with anything but the player
        private void OnCollisionEnter(Collision collision)
        {
             // A relative speed above 2 m/s counts as hard. Hits on Player-tagged objects never
             // activate it.
             if (collision.relativeVelocity.magnitude > 2f && !collision.gameObject.CompareTag("Player"))
             {
                 Activate();
             }
        }
    }
}
