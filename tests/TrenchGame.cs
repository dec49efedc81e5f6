using System;
using System.Linq;
using System.Threading;
using ChatServer;
using Gameplay;
using Example;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in is one world per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The example's scene with the chat stand-in on a free loopback port, stepped frame by frame.</summary>
    public sealed class TrenchGame : IDisposable
    {
        public readonly CompletionsServer Server = CompletionsServer.Start();

        /// <summary>Builds the scene; the inspector may change serialized fields before Awake.</summary>
        public TrenchGame(Action<Settings> settings = null, Action inspector = null)
        {
            Engine.Reset();
            MainMenuController.ShouldAutoStart = false;
            var chosen = new Settings { ApiUrl = Server.Url };
            settings?.Invoke(chosen);
            Engine.RegisterScene(TrenchScene.Name, () =>
            {
                TrenchScene.Build(chosen);
                inspector?.Invoke();
            });
            SceneManager.LoadScene(TrenchScene.Name);
            Engine.Step();
            Engine.Step();
        }

        /// <summary>Clicks start and waits for the intro lines, as a player does.</summary>
        public TrenchGame Started()
        {
            Click("Start Button");
            Assert.True(Until(() => Log.Contains("是否现在出发")));
            return this;
        }

        public static T Find<T>(string name = null) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => name == null || c.name == name);

        public static GameObject Find(string name) => Find<Transform>(name)?.gameObject;

        public static AceAgent Ace => AceAgent.Instance;

        /// <summary>Places Ace, at rest, as the scene could have placed it.</summary>
        public static void Teleport(Vector3 position)
        {
            Ace.transform.position = position;
            Ace.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        }

        private TextMeshProUGUI log;

        /// <summary>The terminal's text, also while the terminal is hidden.</summary>
        public string Log => (log == null ? log = Find<TextMeshProUGUI>("Log") : log)?.text ?? "";

        public void Click(string button) => Find<Button>(button).onClick.Invoke();

        public void Type(string line)
        {
            var field = Find<TMP_InputField>();
            field.text = line;
            field.onSubmit.Invoke(line);
        }

        /// <summary>Types a line and waits for the reply that ends the exchange.</summary>
        public string Say(string line, float seconds = 60f)
        {
            int before = Log.Length;
            Type(line);
            Assert.True(Until(() => Log.Substring(before).Contains("[ACE]") || Log.Substring(before).Contains("[ERROR]"), seconds), "no reply to " + line);
            return Log.Substring(before);
        }

        public void Seconds(float seconds)
        {
            for (float t = 0; t < seconds; t += Engine.FrameStep) Engine.Step();
        }

        /// <summary>Steps frames, leaving the chat stand-in time to answer, until the condition holds or the game time runs out.</summary>
        public bool Until(Func<bool> condition, float seconds = 30f)
        {
            for (float t = 0; t < seconds; t += Engine.FrameStep)
            {
                if (condition()) return true;
                Engine.Step();
                Thread.Sleep(1);
            }
            return condition();
        }

        public void Dispose() => Server.Dispose();
    }
}
