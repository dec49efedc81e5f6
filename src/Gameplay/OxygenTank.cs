/*
 * An explosive tank that arms one second after Start. Once armed, it blows up on a hard collision,
 * on any contact with a BlockadeRock, or on entering a rock's trigger collider. Explode damages
 * each BlockadeRock found on or above the colliders in its blast sphere, pushes nearby rigidbodies
 * away, spawns the optional effect and destroys the tank. The exploded flag makes later calls
 * return at once.
 */
using UnityEngine;

namespace Gameplay
{
    [RequireComponent(typeof(Collider))]
    [RequireComponent(typeof(Rigidbody))]
    public class OxygenTank : MonoBehaviour
    {
        [Header("Explosion Settings")]
        [SerializeField] private float explosionRadius = 10f;
        [SerializeField] private float explosionForce = 1000f;
        [SerializeField] private float damage = 150f;
        [SerializeField] private GameObject explosionEffect;
        
        private float creationTime;
        private bool exploded;
        private const float ARMING_DELAY = 1.0f;

        private void Start()
        {
            // Spawn time for the arming window. A tank started at 12.0 s ignores contacts until
            // 13.0 s; calling Explode directly is not gated.
            creationTime = Time.time;
        }

        [ContextMenu("Explode")]
        public void Explode()
        {
            // Destroy is deferred, so further contacts in the same step must not explode it again.
            if (exploded) return;
            exploded = true;
            Debug.Log($"[OxygenTank] {name} EXPLODED!");

            if (explosionEffect != null)
            {
                Instantiate(explosionEffect, transform.position, Quaternion.identity);
            }

            // Each overlapping collider is handled separately, so a rock with several colliders in
            // range takes damage once per collider. The tank's own collider is among the results.
            Collider[] colliders = Physics.OverlapSphere(transform.position, explosionRadius);
            foreach (Collider nearby in colliders)
            {
                // Damage Rocks (Check self or parent)
                var rock = nearby.GetComponent<BlockadeRock>();
                if (rock == null) rock = nearby.GetComponentInParent<BlockadeRock>();
                
                if (rock != null)
                {
                    rock.TakeDamage(damage);
                }

                // Add Force to others
                Rigidbody rb = nearby.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // AddExplosionForce falls off with distance from the tank and applies nothing
                    // beyond explosionRadius.
                    rb.AddExplosionForce(explosionForce, transform.position, explosionRadius);
                }
            }

            // Destroy takes effect at the end of the frame, which is why the exploded flag is
            // needed.
            Destroy(gameObject);
        }
        
        private void OnCollisionEnter(Collision collision)
        {
            // Ignore impacts during instantiation/arming
            if (Time.time < creationTime + ARMING_DELAY) return;

            Debug.Log($"[OxygenTank] Collided with {collision.gameObject.name} (Tag: {collision.gameObject.tag}). RelVel: {collision.relativeVelocity.magnitude:F1}");
            
            // Explode on hard impact
            bool hitRock = collision.gameObject.GetComponent<BlockadeRock>() != null;
            // Rock contact does not depend on speed, so even a gentle touch on a rock explodes an
            // armed tank.
            if (hitRock == false) hitRock = collision.gameObject.GetComponentInParent<BlockadeRock>() != null;

            if (collision.relativeVelocity.magnitude > 2f || hitRock)
            {
                Debug.Log($"[OxygenTank] Hard impact detected (Speed: {collision.relativeVelocity.magnitude:F1}). Exploding!");
                Explode();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Ignore triggers during arming
            if (Time.time < creationTime + ARMING_DELAY) return;

             // Check for Rock (self or parent)
             var rock = other.GetComponent<BlockadeRock>();
             if (rock == null) rock = other.GetComponentInParent<BlockadeRock>();

             // Only rock colliders that are themselves triggers count here. Ordinary rock contacts
             // go through OnCollisionEnter instead.
             if (other.isTrigger && rock != null)
             {
                  Debug.Log($"[OxygenTank] Trigger collision with BlockadeRock detected. Exploding!");
                  Explode();
             }
        }
    }
}
