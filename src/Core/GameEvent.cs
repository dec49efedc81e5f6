/*
 * Value type bundling an event's description, world position, radius, priority level and
 * timestamp.
 */
using UnityEngine;

namespace Core
{
    public enum EventPriority { Low, Normal, High, Critical }
    
    public struct GameEvent
    {
        public string Description;
        public Vector3 Position;
        public float Radius;
        public EventPriority Priority;
        public float Timestamp;
    }
}
