using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// 塌方岩石 - 堵住出路的障碍物，需要爆破清除
    /// One oxygen tank explosion (150 damage) breaks a rock of default health.
    /// </summary>
    public class BlockadeRock : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField, Tooltip("岩石耐久度")] private float health = 100f;

        public void TakeDamage(float amount)
        {
            health -= amount;
            Debug.Log($"[BlockadeRock] {name} took {amount} damage. Health: {health}");

            if (health <= 0f)
            {
                Debug.Log($"[BlockadeRock] {name} destroyed! The way is clear.");
                Destroy(gameObject);
            }
        }
    }
}
