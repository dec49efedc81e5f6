/*
 * Checks the menu and the terminal. It covers starting the game and toggling with Escape, the
 * timed intro lines, and sending a typed line. It checks that the reply is shown without its
 * thought while the face and head light mark the wait. It also checks SIGNAL LOST on an HTTP error
 * or a stopped server, and the slash commands handled locally without the chat.
 */
using System.Linq;
using Gameplay;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TerminalTests
    {
        [Fact]
        public void MenuStartsTheGameAndEscapeTogglesIt()
        {
            // Not started yet: only the menu exists until Start is clicked.
            using var game = new TrenchGame();
            Assert.NotNull(TrenchGame.Find("Start Button"));
            Assert.Null(TrenchGame.Find("Main Canvas"));

            game.Click("Start Button");
            game.Seconds(0.1f);
            Assert.Null(TrenchGame.Find("Start Button"));
            Assert.Contains("INITIALIZING NEURAL LINK", game.Log);
            // About 2.2 s after the click the link-restored line shows, but the last intro line
            // only appears by the 5.2 s mark.
            game.Seconds(2.1f);
            Assert.Contains("神经连接已恢复", game.Log);
            Assert.DoesNotContain("是否现在出发", game.Log);
            game.Seconds(3f);
            Assert.Contains("是否现在出发", game.Log);

            // Escape returns to the menu, and a second press brings the terminal canvas back.
            UnityEngine.InputSystem.Keyboard.current.escapeKey.Press();
            game.Seconds(0.1f);
            Assert.NotNull(TrenchGame.Find("Start Button"));
            Assert.Null(TrenchGame.Find("Main Canvas"));
            UnityEngine.InputSystem.Keyboard.current.escapeKey.Press();
            game.Seconds(0.1f);
            Assert.NotNull(TrenchGame.Find("Main Canvas"));
        }

        [Fact]
        public void LineIsSentAndTheReplyShownWithoutItsThought()
        {
            using var game = new TrenchGame().Started();
            var face = TrenchGame.Find<SpriteRenderer>("face");
            var headLight = TrenchGame.Find<Light>("head light");
            Sprite normal = face.sprite;

            game.Type("hello ace");
            // While the reply is awaited, the face sprite and head light change; both return to
            // normal once the reply arrives.
            Assert.NotEqual(normal, face.sprite);
            Assert.NotEqual(1f, headLight.intensity);
            Assert.True(game.Until(() => game.Log.Contains("[ACE]</b></color>: Copy, Commander: \"hello ace\"")));
            Assert.Contains("[COMMANDER]</b></color>: hello ace", game.Log);
            Assert.Contains("TRANSMITTING DATA...", game.Log);
            Assert.DoesNotContain("<thought>", game.Log);
            Assert.Equal(normal, face.sprite);
            Assert.Equal(1f, headLight.intensity);

            int length = game.Log.Length;
            // A whitespace-only line adds nothing to the log.
            game.Type("   ");
            game.Seconds(1f);
            Assert.Equal(length, game.Log.Length);
        }

        [Fact]
        public void FailedRequestOrStoppedServerShowsSignalLost()
        {
            // Swapping the path makes TrenchGame's own server answer 404, and its body text is
            // shown.
            using var game = new TrenchGame(s => s.ApiUrl = s.ApiUrl.Replace("chat/completions", "nothing")).Started();
            string reply = game.Say("hello");
            Assert.Contains("[ERROR]</b></color>: SIGNAL LOST: Error: HTTP/1.1 404", reply);
            Assert.Contains("No route for POST /v1/nothing", reply);

            // With the server stopped, the next request cannot connect at all.
            game.Server.Dispose();
            Assert.Contains("[ERROR]</b></color>: SIGNAL LOST: Error: Cannot connect to destination host", game.Say("hello"));
        }

        [Fact]
        public void LocalCommandsRunTheAlarmAndSayOrAreUnknown()
        {
            using var game = new TrenchGame().Started();
            var light = TrenchGame.Find<Light>("interior light");
            var audio = TrenchGame.Find<AudioSource>("alarm speaker");

            game.Type("/alarm");
            Assert.Contains("TESTING ALARM SYSTEMS...", game.Log);
            game.Seconds(0.3f);
            Color first = light.color;
            game.Seconds(0.2f);
            // 0.5 s into the alarm the light has no green, and its red has changed since 0.3 s, so
            // the light pulses.
            Assert.Equal(0f, light.color.g);
            Assert.NotEqual(first.r, light.color.r);
            Assert.True(audio.isPlaying && audio.loop);

            game.Type("/reset");
            Assert.Contains("RESETTING SYSTEMS...", game.Log);
            game.Seconds(0.2f);
            Assert.False(audio.isPlaying);
            Assert.Equal(1f, light.intensity);
            // Reset restores the interior light's intensity and its blue of 0.8, checked to three
            // decimals.
            Assert.Equal(0.8f, light.color.b, 3);

            // /say sends its text to the chat like a typed line.
            Assert.Contains("Copy, Commander: \"Status Report\"", game.Say("/say Status Report"));
            game.Type("/dance");
            Assert.Contains("UNKNOWN COMMAND: /dance", game.Log);
        }
    }
}
