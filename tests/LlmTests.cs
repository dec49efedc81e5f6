/*
 * Drives the agent's chat exchanges end to end and checks both what is sent and what comes back.
 * It covers the system message's persona, self status, nearby objects and drained events, the cap
 * on history, and perception by range, facing and line of sight. It also covers the tool and
 * target guard, correction of the endpoint address, removal of the thought block, the limit on
 * tool rounds, and orders typed while a move is still pending. Tests that inspect or script the
 * traffic point ApiUrl at a ScriptedServer, whose Requests list holds each request body in arrival
 * order; the other tests talk to TrenchGame's own server.
 */
using System;
using System.Linq;
using ChatServer;
using Core;
using Gameplay;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LlmTests
    {
        /// <summary>
        /// Keeps every request and answers each one with the Body that Replies.Answer builds from
        /// the request's JSON text; the first test relies on "set_light on" producing a tool round
        /// through it.
        /// </summary>
        private static ScriptedServer Recording() => new ScriptedServer(request => Replies.Answer(request.ToString()).Body);

        /// <summary>
        /// The system message is the first entry of messages, so its content is where persona,
        /// status, sensors and events are looked for.
        /// </summary>
        private static string System(JObject request) => (string)request["messages"][0]["content"];

        [Fact]
        public void RequestsCarryPersonaStatusSensorsAndEvents()
        {
            using var server = Recording();
            // The URL is set in the settings callback, before the scene is built, so the agent
            // posts to the recording server rather than TrenchGame's own one.
            using var game = new TrenchGame(s => s.ApiUrl = server.Url).Started();
            // Reported before the first line is typed, so the event is still pending when the
            // first system message is built.
            GameEventManager.Instance.ReportEvent("Hull breach", Vector3.zero);

            game.Say("set_light on");
            string first = System(server.Requests[0]);
            Assert.Contains("名字叫Ace", first);
            Assert.Contains("[SELF STATUS]:\n{\"pos\":[0.0,1.0,0.0]", first);
            Assert.Contains("\"held_object\":\"None\"", first);
            Assert.Contains("[VISUAL SENSORS (Nearby Objects)]", first);
            Assert.Contains("\"name\":\"sonar decoy\"", first);
            // The oxygen tank lies about 52 m away, outside the 20 m scan, so it must not appear
            // among the nearby objects.
            Assert.DoesNotContain("oxygen tank", first);
            Assert.Contains("[SENSORS: RECENT EVENTS DETECTED]\n- Hull breach (Priority: Normal)", first);
            // The tool round rebuilds the system message: the events were drained.
            Assert.Equal("tool", (string)server.Requests[1]["messages"].Last["role"]);
            Assert.DoesNotContain("Hull breach", System(server.Requests[1]));

            for (int i = 0; i < 10; i++) game.Say("hello " + i);
            JArray messages = (JArray)server.Requests.Last()["messages"];
            // The ten hello lines alone add at least 19 history entries beyond the earlier tool
            // round, so 21 entries with hello 9 last means the system message plus 20 history
            // entries: the longer history was cut down.
            Assert.Equal(21, messages.Count);
            Assert.Equal("hello 9", (string)messages.Last["content"]);
        }

        [Fact]
        public void PerceptionSeesWhatIsAheadInRangeAndInSight()
        {
            using var game = new TrenchGame().Started();
            Assert.Contains("sonar decoy", TrenchGame.Ace.Scan(20f));
            Assert.DoesNotContain("oxygen tank", TrenchGame.Ace.Scan(20f));

            // Turned to face -z, Ace has the decoy at its start position behind it, so the decoy
            // drops out of the scan; frames run before each new scan.
            TrenchGame.Ace.transform.rotation = Quaternion.Euler(0, 180, 0);
            game.Seconds(0.3f);
            Assert.Equal("Scan complete. No significant signatures detected.", TrenchGame.Ace.Scan(20f));

            // Behind the submarine hull, out of sight.
            TrenchGame.Find("sonar decoy").transform.position = new Vector3(0, 1, -10);
            game.Seconds(0.3f);
            Assert.DoesNotContain("sonar decoy", TrenchGame.Ace.Scan(20f));
            // At z = -2 the decoy is ahead of the turned Ace and on its side of the hull, so at z
            // = -10 only line of sight kept it hidden.
            TrenchGame.Find("sonar decoy").transform.position = new Vector3(0, 1, -2);
            game.Seconds(0.3f);
            Assert.Contains("sonar decoy", TrenchGame.Ace.Scan(20f));
        }

        [Fact]
        public void UnknownTargetIsReportedAndTheAnswerReachesTheTerminal()
        {
            using var game = new TrenchGame().Started();
            string reply = game.Say("grab unicorn");
            // The guard's error goes back as the tool result, so it arrives inside an [ACE] reply
            // rather than as [ERROR]; the suggestion list names the three interactable objects.
            Assert.Contains("[ACE]</b></color>: Report: Error: Target 'unicorn' not found or out of range. Did you mean one of these? [sonar decoy, oxygen tank, blockade rock]", reply);
        }

        [Fact]
        public void SafetyGuardChecksToolsAndTargets()
        {
            using var game = new TrenchGame().Started();
            var guard = TrenchGame.Find<ToolSafetyGuard>();
            Assert.Null(guard.ValidateTool("set_light"));
            Assert.Equal("Error: Tool 'fly' does not exist. Available tools: move, move_to, grab, analyze, throw, overload, set_light.", guard.ValidateTool("fly"));
            // Tool names match case-sensitively: Move is not move.
            Assert.StartsWith("Error: Tool 'Move' does not exist.", guard.ValidateTool("Move"));
            Assert.Equal("Tool name cannot be empty.", guard.ValidateTool(""));

            // Target matching ignores case and accepts a phrase that contains an object's name.
            Assert.Null(guard.ValidateTarget("TANK"));
            Assert.Null(guard.ValidateTarget("the big oxygen tank over there"));
            // A null target gets the empty-name message, which has no Error prefix.
            Assert.Equal("Target name cannot be empty.", guard.ValidateTarget(null));
            Assert.Equal("Error: Target 'whale' not found or out of range. Did you mean one of these? [sonar decoy, oxygen tank, blockade rock]", guard.ValidateTarget("whale"));
        }

        [Theory]
        [InlineData("/v1/completions")]
        [InlineData("/volces.com/api")]
        [InlineData("/volces.com/api/v3")]
        [InlineData("/volces.com/api/v3/completions")]
        public void ApiAddressIsCorrectedToChatCompletions(string path)
        {
            // Each case swaps the default path for a wrong one; the reply still arrives, so every
            // one of these addresses is rewritten to the chat completions path before posting.
            using var game = new TrenchGame(s => s.ApiUrl = s.ApiUrl.Replace("/v1/chat/completions", path)).Started();
            Assert.Contains("Copy, Commander: \"hello\"", game.Say("hello"));
        }

        [Fact]
        public void OnlyTheFirstThoughtIsRemoved()
        {
            using var server = new ScriptedServer(_ => ScriptedServer.Reply("<thought>plan</thought>Hi<thought>more</thought>"));
            using var game = new TrenchGame(s => s.ApiUrl = server.Url).Started();
            // The first thought block and its tags are removed; the second stays in the text.
            Assert.Contains("[ACE]</b></color>: Hi<thought>more</thought>", game.Say("hello"));
        }

        [Fact]
        public void ToolRoundsStopAfterFive()
        {
            using var server = new ScriptedServer(_ => ScriptedServer.Reply("", ScriptedServer.Call("set_light", "{\"is_on\":true}")));
            using var game = new TrenchGame(s => s.ApiUrl = server.Url).Started();
            Assert.Contains("SIGNAL LOST: Too many tool calls. Stopping execution.", game.Say("light"));
            // Every answer asks for another set_light call, so the count is the first request plus
            // five tool rounds, after which the agent gives up with SIGNAL LOST.
            Assert.Equal(6, server.Requests.Count);
        }

        [Fact]
        public void LongTalkWithToolCallsKeepsWorking()
        {
            using var game = new TrenchGame().Started();
            // Lines with two tool calls each build up a history full of tool messages, and the
            // later plain and analyze lines must still work on top of it.
            string[] lines = { "set_light on", "hello", "set_light on set_light off", "set_light on set_light off", "set_light on set_light off", "hello", "analyze sonar decoy" };
            foreach (string line in lines)
            {
                string reply = game.Say(line);
                Assert.DoesNotContain("SIGNAL LOST", reply);
            }
        }

        [Fact]
        public void OrderTypedWhileAMoveWaitsLeavesLaterOrdersWorking()
        {
            using var game = new TrenchGame().Started();
            // The Mission1 zone stops Ace, so the move's report waits out its 40 s.
            game.Type("move forward 14");
            Assert.True(game.Until(() => game.Log.Contains("高威胁生物信号")));
            Assert.DoesNotContain("SIGNAL LOST", game.Say("analyze sonar decoy"));
            // The limit is 60 s of game time so that the move's 40 s timeout can pass; afterwards
            // both plain talk and tool calls still work.
            Assert.True(game.Until(() => game.Log.Contains("(Action Timed Out)"), 60f));

            Assert.Contains("Copy, Commander: \"hello\"", game.Say("hello"));
            Assert.Contains("Flashlight set to ON", game.Say("set_light on"));
        }
    }
}
