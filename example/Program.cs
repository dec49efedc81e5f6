using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Runs the trench scene paced to the wall clock. Each console line is typed into the
    /// terminal; [start] clicks the menu's start button and [esc] presses Escape. New terminal
    /// text and the menu and win screens are printed as they show.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = new Settings
            {
                ApiUrl = Option(args, "--api-url", "ACE_API_URL") ?? new Settings().ApiUrl,
                ApiKey = Option(args, "--api-key", "ACE_API_KEY") ?? new Settings().ApiKey,
                Model = Option(args, "--model", "ACE_MODEL") ?? new Settings().Model,
            };
            Engine.RegisterScene(TrenchScene.Name, () => TrenchScene.Build(settings));
            SceneManager.LoadScene(TrenchScene.Name);
            Engine.Step(); // the scene loads at the end of this frame

            var lines = new ConcurrentQueue<string>();
            bool inputEnded = false, interrupted = false;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
                inputEnded = true;
            }) { IsBackground = true }.Start();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                interrupted = true;
            };

            var screen = new ConsoleScreen();
            var clock = Stopwatch.StartNew();
            while (!interrupted && !(inputEnded && lines.IsEmpty))
            {
                Engine.Step();
                screen.Print();
                if (lines.TryDequeue(out string line)) Enter(line.Trim());
                int wait = (int)(Time.time * 1000 - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        private static string Option(string[] args, string name, string variable)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(variable);
        }

        private static void Enter(string line)
        {
            if (line == "[esc]")
            {
                Keyboard.current.escapeKey.Press();
            }
            else if (line == "[start]")
            {
                Button start = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == "Start Button");
                if (start != null) start.onClick.Invoke();
                else Console.WriteLine("(the menu is not on screen: [esc] shows it)");
            }
            else
            {
                TMP_InputField field = Object.FindObjectOfType<TMP_InputField>();
                if (field == null)
                {
                    Console.WriteLine("(the terminal is not on screen: [start] starts the game)");
                    return;
                }
                field.text = line;
                field.onSubmit.Invoke(line);
            }
        }

        /// <summary>Prints what the game shows: new terminal text, and the menu and win screens when they appear.</summary>
        private class ConsoleScreen
        {
            private TextMeshProUGUI log;
            private int printed;
            private bool menuShown;
            private bool winShown;

            public void Print()
            {
                TextMeshProUGUI[] texts = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None);
                // The log is kept while the terminal is hidden, so text added just before is still printed.
                if (log == null) (log, printed) = (texts.FirstOrDefault(t => t.name == "Log"), 0);
                if (log != null)
                {
                    if (log.text.Length < printed) printed = 0;
                    Console.Write(Regex.Replace(log.text.Substring(printed), "<[^>]*>", ""));
                    printed = log.text.Length;
                }

                bool menu = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Any(b => b.name == "Start Button");
                if (menu && !menuShown) Console.WriteLine("=== MENU ===  [start] starts a new game, [esc] closes the menu");
                menuShown = menu;

                TextMeshProUGUI win = texts.FirstOrDefault(t => t.name == "Win Text");
                if (win != null && !winShown) Console.WriteLine($"=== YOU WIN === {win.text}");
                winShown = win != null;
            }
        }
    }
}
