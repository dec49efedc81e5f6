/*
 * Checks the world around Ace. It covers story zones that advance the stage, the ending, and stage
 * alerts that fire once and halt Ace. It follows the Titan as it wakes, rises, stalks, is revealed
 * by light, chases, catches Ace and is lured by a decoy. It also covers the camera director
 * handing control between Ace and other scripts, the abyss fog and ambient settings, the whale's
 * roaming, and public methods called directly. Timings are game seconds stepped by TrenchGame, so
 * positions are checked against ranges that allow for the frame steps.
 */
using System;
using System.IO;
using Core;
using Gameplay;
using Mask.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    public class WorldTests
    {
        private static Transform Titan => TrenchGame.Find<TitanController>().transform;

        private static bool Shown(string name) => TrenchGame.Find(name) != null;

        [Fact]
        public void StoryZoneAdvancesTheStageAndTheEndingWins()
        {
            using var game = new TrenchGame().Started();
            // 15 m forward reaches the Mission1 zone, which sets the stage and posts its alert as
            // an [ACE] line.
            game.Type("move forward 15");
            Assert.True(game.Until(() => GameFlowManager.Instance.CurrentStage == GameStage.Mission1_Mimic));
            Assert.Contains("[ACE]</b></color>: [系统转录] 警告：检测到高威胁生物信号", game.Log);
            game.Seconds(0.5f);
            float z = TrenchGame.Ace.transform.position.z;
            game.Seconds(2f);
            // From 0.5 s after the alert Ace no longer moves: z changes by at most 0.01 and never
            // passes 13.5.
            Assert.InRange(TrenchGame.Ace.transform.position.z, z - 0.01f, Math.Min(z + 0.01f, 13.5f));

            // Reaching z = 68 triggers the ending within 0.1 s, which disables Ace and shows the
            // win text.
            TrenchGame.Teleport(new Vector3(0, 1, 68));
            game.Seconds(0.1f);
            Assert.Equal(GameStage.Ending, GameFlowManager.Instance.CurrentStage);
            Assert.Contains("MISSION ACCOMPLISHED: 成功找到救援", game.Log);
            Assert.Contains("ASCENDING...", game.Log);
            Assert.False(TrenchGame.Ace.enabled);
            Assert.Equal("成功找到救援", TrenchGame.Find<TMPro.TextMeshProUGUI>("Win Text").text);
            game.Seconds(3.8f);
            Assert.False(Shown("Start Button"));
            game.Seconds(0.3f);
            // The menu returns between 3.9 and 4.2 s after the ending.
            Assert.True(Shown("Start Button"));
        }

        [Fact]
        public void StagesAlertOnceEachAndStopAce()
        {
            using var game = new TrenchGame().Started();
            bool arrived = false;
            TrenchGame.Ace.MoveTo(new Vector3(0, 1, 8), () => arrived = true);
            game.Seconds(0.5f);
            GameFlowManager.Instance.AdvanceStage(GameStage.Mission2_Stealth);
            // Advancing to the same stage twice still alerts only once.
            GameFlowManager.Instance.AdvanceStage(GameStage.Mission2_Stealth);
            // Splitting on the alert phrase gives one more piece than there are matches; dropping
            // the first piece leaves one per match, so Single means exactly one.
            Assert.Single(game.Log.Split("保持静默")[1..]);
            game.Seconds(5f);
            // The stage change stopped the move begun before it, so its callback never runs.
            Assert.False(arrived);

            GameFlowManager.Instance.AdvanceStage(GameStage.Mission3_Blockade);
            Assert.Contains("[系统转录] 警告：路径受阻。检测到重型障碍物。清除需要爆破手段。", game.Log);
            // A blockade alert does not end the mission.
            Assert.DoesNotContain("MISSION ACCOMPLISHED", game.Log);
        }

        [Fact]
        public void LightOnTheTitanRevealsItAndItsCatchEndsTheGame()
        {
            using var game = new TrenchGame().Started();
            var camouflage = TrenchGame.Find("camouflage");
            game.Say("set_light on");
            // The flashlight reveals the Titan within 1 s, swapping its camouflage for its true
            // form.
            Assert.True(game.Until(() => Shown("true form"), 1f));
            Assert.False(camouflage.activeSelf);

            // Once revealed, the Titan catches Ace within 20 s; the catch ends the run with the
            // alarm on and Ace disabled.
            Assert.True(game.Until(() => game.Log.Contains("CRITICAL FAILURE: REMOTE UNIT DESTROYED"), 20f));
            Assert.True(Vector3.Distance(Titan.position, TrenchGame.Ace.transform.position) < 2f);
            Assert.Contains("SIGNAL LOST...", game.Log);
            Assert.True(TrenchGame.Find<AudioSource>("alarm speaker").isPlaying);
            Assert.False(TrenchGame.Ace.enabled);
            game.Seconds(1.9f);
            Assert.False(Shown("Start Button"));
            game.Seconds(0.2f);
            // The menu returns between 1.9 and 2.1 s after the catch.
            Assert.True(Shown("Start Button"));
        }

        [Fact]
        public void LightReachesATitanThatHasAColliderOfItsOwn()
        {
            // A collider on the Titan's own object must not keep the light from revealing it.
            using var game = new TrenchGame(inspector: () => TrenchGame.Find<TitanController>().gameObject.AddComponent<BoxCollider>().size = new Vector3(3, 3, 3)).Started();
            game.Say("set_light on");
            Assert.True(game.Until(() => Shown("true form"), 1f));
        }

        [Fact]
        public void TitanWakesInTheDarkRisesAndStalksUnrevealedUntilUnmasked()
        {
            using var game = new TrenchGame().Started();
            // Ace coming near the Titan in the dark wakes it; one second there is enough, and Ace
            // is then sent back to the start.
            TrenchGame.Teleport(new Vector3(6, 1, 34));
            game.Seconds(1f);
            TrenchGame.Teleport(new Vector3(0, 1, 0));
            Assert.InRange(Titan.position.y, 0.9f, 1.1f);
            game.Seconds(6f);
            // Six seconds later the Titan has risen from about 1 m to just under 6 m.
            Assert.InRange(Titan.position.y, 5.95f, 6f);
            float z = Titan.position.z;
            game.Seconds(2f);
            // Stalking unrevealed, the Titan closes along -z by 3 to 4.1 m in 2 s, which is about
            // 1.5 to 2 m per second.
            Assert.InRange(z - Titan.position.z, 3f, 4.1f);
            Assert.False(Shown("true form"));

            TrenchGame.Find<TitanController>().Unmask();
            Assert.True(Shown("true form"));
            Assert.True(TrenchGame.Find<AudioSource>("alarm speaker").isPlaying);
            z = Titan.position.z;
            game.Seconds(1f);
            // Unmasked, it covers 7 to 8.1 m in a single second and sets off the alarm.
            Assert.InRange(z - Titan.position.z, 7f, 8.1f);
        }

        [Fact]
        public void TitanUnmaskedOnTheFloorRisesBeforeAttacking()
        {
            using var game = new TrenchGame().Started();
            TrenchGame.Find<TitanController>().Unmask();
            Assert.True(Shown("true form"));
            game.Seconds(3f);
            // Unmasked on the floor, the Titan first rises: after 3 s it is still at z = 36 and
            // about 3 m up, and only later moves toward Ace.
            Assert.Equal(36f, Titan.position.z, 3);
            Assert.InRange(Titan.position.y, 2.9f, 3.1f);
            game.Seconds(4f);
            Assert.True(Titan.position.z < 36f);
        }

        [Fact]
        public void HardHitDecoyLuresAStalkingTitanButNotAnAttackingOne()
        {
            using var game = new TrenchGame().Started();
            var titan = TrenchGame.Find<TitanController>();
            TrenchGame.Teleport(new Vector3(6, 1, 34));
            game.Seconds(0.1f);
            TrenchGame.Teleport(new Vector3(0, 1, 0));
            // Waking it, then waiting 6.5 s, leaves the Titan risen and stalking.
            game.Seconds(6.5f);

            var waves = TrenchGame.Find<ParticleSystem>("sound waves");
            game.Say("grab sonar decoy");
            Assert.True(game.Until(() => TrenchGame.Find("sonar decoy").transform.parent != null));
            game.Say("throw left");
            // A hard throw sets the decoy off within 3 s and carries it past x = -9.
            Assert.True(game.Until(() => waves.isPlaying, 3f));
            Vector3 decoy = TrenchGame.Find("sonar decoy").transform.position;
            Assert.True(decoy.x < -9f);

            Vector3 before = titan.transform.position;
            game.Seconds(1f);
            Vector3 heading = (titan.transform.position - before).normalized;
            Vector3 toDecoy = new Vector3(decoy.x - before.x, 0, decoy.z - before.z).normalized;
            // The direction to the decoy is flattened, so a dot above 0.999 means the Titan swims
            // level and straight at the decoy.
            Assert.True(Vector3.Dot(heading, toDecoy) > 0.999f);
            game.Seconds(10f);
            // The decoy's sound stops within the next 10 s.
            Assert.False(waves.isPlaying);

            titan.Unmask();
            titan.LureTo(decoy);
            before = titan.transform.position;
            game.Seconds(0.5f);
            Vector3 toAce = (TrenchGame.Ace.transform.position - before).normalized;
            // Once unmasked, the Titan ignores a lure and keeps heading for Ace.
            Assert.True(Vector3.Dot((titan.transform.position - before).normalized, toAce) > 0.99f);
        }

        [Fact]
        public void CameraFollowsAceWhenFarAndGivesControlBack()
        {
            var whale = default(WhaleMovement);
            using var game = new TrenchGame(inspector: () =>
            {
                whale = TrenchGame.Find<WhaleMovement>();
                // Lists the whale as a script the camera director disables while the camera
                // follows Ace.
                Serialized.Set(TrenchGame.Find<CameraDirector>(), "scriptsToDisable", new MonoBehaviour[] { whale });
            }).Started();
            Transform cam = Camera.main.transform;

            game.Say("move forward 8");
            game.Seconds(3f);
            Assert.False(whale.enabled);
            // Far from the start, the camera sits within 0.3 of Ace's position plus (0, 1.5, -3),
            // and the whale is disabled.
            Assert.True(Vector3.Distance(cam.position, TrenchGame.Ace.transform.position + new Vector3(0, 1.5f, -3f)) < 0.3f);

            game.Say("move backward 8");
            Assert.True(whale.enabled);
            Vector3 left = cam.position;
            game.Seconds(1f);
            // Back near the start, the whale is enabled again and the camera is left where it was.
            Assert.Equal(left, cam.position);
        }

        [Fact]
        public void AbyssAtmosphereIsApplied()
        {
            // The settings are spoiled first, so the assertions show that loading the scene,
            // without starting the game, applied them.
            RenderSettings.fog = false;
            RenderSettings.fogColor = Color.white;
            using var game = new TrenchGame();
            Assert.True(RenderSettings.fog);
            Assert.Equal(0.05f, RenderSettings.fogDensity);
            Assert.Equal(0.1f, RenderSettings.fogColor.b);
            Assert.Equal(AmbientMode.Flat, RenderSettings.ambientMode);
            Assert.Equal(0.08f, RenderSettings.ambientLight.b);
            Assert.Equal(CameraClearFlags.SolidColor, Camera.main.clearFlags);
            Assert.Equal(RenderSettings.fogColor, Camera.main.backgroundColor);
        }

        [Fact]
        public void WhaleRoamsAtItsHeightWithinItsRadiusAndIdles()
        {
            using var game = new TrenchGame();
            Transform whale = TrenchGame.Find<WhaleMovement>().transform;
            Vector3 start = whale.position, last = start;
            float farthest = 0f, still = 0f, longestStill = 0f;
            for (int frame = 0; frame < 6000; frame++)
            {
                Engine.Step();
                // The whale's height stays exactly 12 on every frame.
                Assert.Equal(12f, whale.position.y);
                farthest = Math.Max(farthest, new Vector3(whale.position.x - start.x, 0, whale.position.z - start.z).magnitude);
                still = whale.position == last ? still + Engine.FrameStep : 0f;
                longestStill = Math.Max(longestStill, still);
                last = whale.position;
            }
            // Targets lie within the 15 m radius; turning slowly, it may swing a little past one.
            Assert.InRange(farthest, 5f, 20f);
            // At some point in the run the whale stood still for at least 1.9 s at a stretch, a
            // pause between targets.
            Assert.True(longestStill >= 1.9f);
        }

        [Fact]
        public void WhaleReachesATargetBesideItInsteadOfCirclingIt()
        {
            // With returnToCenterChance at 1, each new target is the centre; started 3 m off, the
            // whale must come within 1 m in 20 s rather than circling.
            using var game = new TrenchGame(inspector: () => Serialized.Set(TrenchGame.Find<WhaleMovement>(), "returnToCenterChance", 1f));
            Transform whale = TrenchGame.Find<WhaleMovement>().transform;
            Vector3 center = whale.position;
            whale.position = center + new Vector3(3, 0, 0);
            Assert.True(game.Until(() => Vector3.Distance(whale.position, center) <= 1f, 20f));
        }

        [Fact]
        public void ScriptingCallsAndContextMenuActionsWork()
        {
            using var game = new TrenchGame().Started();
            bool arrived = false;
            TrenchGame.Ace.MoveTo(new Vector3(0, 1, 8), () => arrived = true);
            game.Seconds(0.5f);
            TrenchGame.Ace.Stop();
            game.Seconds(3f);
            Assert.False(arrived);
            // Stop cancels the pending move before arrival: the callback never runs, and Ace stays
            // short of z = 3.
            Assert.True(TrenchGame.Ace.transform.position.z < 3f);

            TrenchGame.Ace.SetFlashlight(true);
            Assert.True(TrenchGame.Find<Light>("flashlight").enabled);
            Assert.Contains("[VISUAL SENSORS (Nearby Objects)]", TrenchGame.Ace.Scan(20f));

            var decoy = TrenchGame.Find<InteractableObject>("sonar decoy");
            // The brief puts the name in brackets, then the distance and direction as passed.
            Assert.Equal("[sonar decoy], Dist: 3.2m, Dir: Ahead", decoy.GetBrief(3.2f, "Ahead"));
            int analyzed = 0;
            decoy.onAnalyzed.AddListener(() => analyzed++);
            Assert.StartsWith("TARGET: sonar decoy", decoy.GetDetailedReport());
            // Each detailed report raises onAnalyzed once.
            Assert.Equal(1, analyzed);

            var log = new StringWriter();
            TextWriter console = Console.Error;
            // The overload messages go to the error stream, which is captured by swapping
            // Console.Error and restored before the asserts.
            Console.SetError(log);
            decoy.ApplyOverload();
            TrenchGame.Find<InteractableObject>("oxygen tank").ApplyOverload();
            Console.SetError(console);
            Assert.Contains("[InteractableObject] Overloading sonar decoy...", log.ToString());
            Assert.Contains("[InteractableObject] oxygen tank is not conductive.", log.ToString());

            RenderSettings.fog = false;
            TrenchGame.Find<EnvironmentManager>().ApplyAbyssSettings();
            Assert.True(RenderSettings.fog);
            // Activate starts the decoy's sound waves directly, without a throw.
            TrenchGame.Find<Decoy>().Activate();
            Assert.True(TrenchGame.Find<ParticleSystem>("sound waves").isPlaying);
            TrenchGame.Find<OxygenTank>().Explode();
            game.Seconds(0.1f);
            // Explode removes the tank and the rock within 0.1 s.
            Assert.False(Shown("oxygen tank") || Shown("blockade rock"));
        }
    }
}
