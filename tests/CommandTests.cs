using Gameplay;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CommandTests
    {
        [Fact]
        public void AlarmPulsesTheCockpitRedAndResetRestoresIt()
        {
            using var game = new TrenchGame().Started();
            var light = TrenchGame.Find<Light>("interior light");
            var audio = TrenchGame.Find<AudioSource>("alarm speaker");

            game.Type("/alarm");
            Assert.Contains("TESTING ALARM SYSTEMS...", game.Log);
            game.Seconds(0.3f);
            Color first = light.color;
            game.Seconds(0.2f);
            Assert.Equal(0f, light.color.g);
            Assert.NotEqual(first.r, light.color.r);
            Assert.True(audio.isPlaying && audio.loop);

            game.Type("/reset");
            Assert.Contains("RESETTING SYSTEMS...", game.Log);
            game.Seconds(0.2f);
            Assert.False(audio.isPlaying);
            Assert.Equal(1f, light.intensity);
            Assert.Equal(0.8f, light.color.b, 3);
        }
    }
}
