/*
 * Keeps one shared instance that records gameplay events, each with a position, radius, priority
 * and timestamp. ReportEvent sends every event to subscribers at once and also queues it, and
 * GetRecentEvents hands the queued events to a poller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Core
{
    public class GameEventManager : MonoBehaviour
    {
        public static GameEventManager Instance { get; private set; }
        private Queue<GameEvent> eventQueue = new Queue<GameEvent>();

        private void Awake()
        {
            // The first instance to wake keeps the static reference, and any later one destroys
            // its whole GameObject.
            if (Instance == null) Instance = this;
            else Destroy(gameObject);
        }

        public event Action<GameEvent> OnEventOccurred;

        public void ReportEvent(string description, Vector3 position, float radius = 50f, EventPriority priority = EventPriority.Normal)
        {
            var evt = new GameEvent
            {
                Description = description,
                Position = position,
                Radius = radius,
                Priority = priority,
                Timestamp = Time.time
            };
            
            eventQueue.Enqueue(evt);
            OnEventOccurred?.Invoke(evt);
            Debug.Log($"[GameEvent] {description} at {position} (Priority: {priority})");
        }
        
        // Polling method if needed, or event subscription
        public List<GameEvent> GetRecentEvents()
        {
            var list = new List<GameEvent>(eventQueue);
            // Clearing after the copy makes polling consume events, so each is returned once and
            // two pollers would split them. Events keep accumulating until someone polls.
            eventQueue.Clear();
            return list;
        }
    }
}
