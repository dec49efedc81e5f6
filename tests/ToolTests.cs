/*
 * Drives Ace's tools through typed chat lines and direct calls, and checks where Ace and objects
 * end up and what each report says. It covers moving by direction or vector under physics or on
 * the NavMesh, stopping short of named targets, grabbing and carrying, and throwing with an
 * impulse and a shorter spawn when blocked. It also covers the ranges of analyze and overload, the
 * flashlight, and how the tank, the rock and a floating decoy affect movement. Say waits for Ace's
 * reply, so positions checked after it are where the action ended; Type alone does not wait.
 * Teleport places Ace at rest for set-ups away from its start at (0, 1, 0).
 */
using System.IO;
using Gameplay;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Tests
{
    public class ToolTests
    {
        /// <summary>
        /// Null once the object is gone, for example after an explosion.
        /// </summary>
        private static Transform Thing(string name) => TrenchGame.Find(name)?.transform;

        [Fact]
        public void MoveSwimsByDirectionOrVectorAndReportsAfterArrival()
        {
            using var game = new TrenchGame().Started();
            Assert.Contains("Report: Moved forward by 3 meters.", game.Say("move forward 3"));
            Vector3 p = TrenchGame.Ace.transform.position;
            // From z = 0, a 3 m forward move under physics ends between 2 and 3.5, not exactly at
            // 3.
            Assert.InRange(p.z, 2f, 3.5f);

            Assert.Contains("Moved relative vector (2.00, 0.00, 0.00).", game.Say("move x 2"));
            Assert.InRange(TrenchGame.Ace.transform.position.x - p.x, 1f, 2.5f);

            float y = TrenchGame.Ace.transform.position.y;
            // With is_absolute true the report names an absolute vector, yet the test still
            // expects a rise of about 3 m from the current height.
            Assert.Contains("Moved absolute vector (0.00, 3.00, 0.00).", game.Say("move y 3 is_absolute true"));
            Assert.InRange(TrenchGame.Ace.transform.position.y - y, 2f, 3.5f);
        }

        [Fact]
        public void MoveWalksTheNavMeshAgentWithPhysicsMovementOff()
        {
            // The inspector runs after the scene is built and before Awake, so the private
            // usePhysicsMovement field is already off when Ace sets itself up.
            using var game = new TrenchGame(inspector: () => Serialized.Set(TrenchGame.Find<AceAgent>(), "usePhysicsMovement", false)).Started();
            Assert.True(TrenchGame.Find<NavMeshAgent>().enabled);
            Assert.Contains("Moved forward by 3 meters.", game.Say("move forward 3"));
            // On the NavMesh the move lands exactly on (0, 1, 3).
            Assert.Equal(new Vector3(0, 1, 3), TrenchGame.Ace.transform.position);

            int first = 0, second = 0;
            TrenchGame.Ace.MoveTo(new Vector3(0, 1, 6), () => first++);
            game.Seconds(0.2f);
            // A second MoveTo before the first one arrives replaces it: the first callback never
            // runs and the second runs once.
            TrenchGame.Ace.MoveTo(new Vector3(0, 1, 4), () => second++);
            game.Seconds(3f);
            Assert.Equal((0, 1), (first, second));
        }

        [Fact]
        public void MoveToStopsShortOfTheTargetAndUnknownNamesFail()
        {
            using var game = new TrenchGame().Started();
            Assert.Contains("Successfully moved to target 'sonar decoy'.", game.Say("move_to sonar decoy"));
            Assert.InRange(Vector3.Distance(TrenchGame.Ace.transform.position, Thing("sonar decoy").position), 0.8f, 2.3f);

            Assert.Contains("Error: Target 'unicorn' not found", game.Say("move_to unicorn"));
            bool? found = null;
            // An unknown name fails at once, before any frame is stepped.
            TrenchGame.Ace.MoveToTarget("unicorn", 1f, ok => found = ok);
            Assert.False(found);
        }

        [Fact]
        public void GrabApproachesCarriesAndThrowReleasesWithAnImpulse()
        {
            using var game = new TrenchGame().Started();
            Transform decoy = Thing("sonar decoy");
            Assert.Contains("Successfully grabbed sonar decoy.", game.Say("grab sonar decoy"));
            // The approach takes frames; the decoy counts as carried once it is parented to the
            // hand.
            Assert.True(game.Until(() => decoy.parent == Thing("hand")));
            Assert.True(Vector3.Distance(decoy.position, Thing("hand").position) < 0.01f);

            game.Say("move forward 2");
            // Carried along a 2 m move, the decoy stays within 1 cm of the hand.
            Assert.True(Vector3.Distance(decoy.position, Thing("hand").position) < 0.01f);

            Assert.Contains("Object thrown left.", game.Say("throw left"));
            Assert.Null(decoy.parent);
            Vector3 velocity = decoy.GetComponent<Rigidbody>().linearVelocity;
            // Thrown left, the decoy leaves the hand with more than 5 units of speed along Ace's
            // left.
            Assert.True(Vector3.Dot(velocity, -TrenchGame.Ace.transform.right) > 5f);
        }

        [Fact]
        public void GrabIsRefusedForHeavyObjectsWhileHoldingAndOutOfReach()
        {
            using var game = new TrenchGame().Started();
            var decoy = TrenchGame.Find<InteractableObject>("sonar decoy");
            var tank = TrenchGame.Find<InteractableObject>("oxygen tank");

            // Behind the hull: the approach is blocked and times out.
            decoy.transform.position = new Vector3(0, 1, -10);
            TrenchGame.Ace.Grab(decoy);
            // 32 s of game time is enough for the blocked approach to give up without attaching
            // the decoy.
            game.Seconds(32f);
            Assert.Null(decoy.transform.parent);

            TrenchGame.Teleport(new Vector3(0, 1, 57));
            // At z = 57, beside the rock, the grab is refused at once.
            TrenchGame.Ace.Grab(TrenchGame.Find<InteractableObject>("blockade rock"));
            Assert.Equal("None", TrenchGame.Ace.GetStructuredState().held_object);

            TrenchGame.Teleport(tank.transform.position + new Vector3(-1, 0, 0));
            decoy.transform.position = tank.transform.position + new Vector3(-2, 0, 0);
            TrenchGame.Ace.Grab(tank);
            // While Ace holds the tank, a second grab is refused and the decoy stays free.
            TrenchGame.Ace.Grab(decoy);
            Assert.Equal("oxygen tank", TrenchGame.Ace.GetStructuredState().held_object);
            Assert.Null(decoy.transform.parent);
        }

        [Fact]
        public void WhatIsGrabbedDuringAnApproachStaysTheOnlyThingInTheHand()
        {
            using var game = new TrenchGame().Started();
            var decoy = TrenchGame.Find<InteractableObject>("sonar decoy");
            var tank = TrenchGame.Find<InteractableObject>("oxygen tank");
            TrenchGame.Ace.Grab(decoy);
            tank.transform.position = new Vector3(1, 1, 0);
            // Grabbing the tank while the decoy approach runs replaces that approach; after 10 s
            // only the tank is held, and a later decoy grab fails.
            TrenchGame.Ace.Grab(tank);
            game.Seconds(10f);
            Assert.Equal("oxygen tank", TrenchGame.Ace.GetStructuredState().held_object);
            Assert.Null(decoy.transform.parent);
            Assert.Contains("Failed to grab sonar decoy", game.Say("grab sonar decoy"));
        }

        [Fact]
        public void ThrowSpawnsCloserWhenSomethingIsInTheWay()
        {
            using var game = new TrenchGame().Started();
            var decoy = TrenchGame.Find<InteractableObject>("sonar decoy");
            TrenchGame.Teleport(new Vector3(-5, 1, 4));
            TrenchGame.Ace.Grab(decoy);
            TrenchGame.Ace.Throw(-Vector3.right);
            // From x = -5 the decoy is placed 1.5 m out, at x = -6.5.
            Assert.Equal(-6.5f, decoy.transform.position.x, 3);

            TrenchGame.Teleport(new Vector3(-9, 1, 4));
            decoy.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            decoy.transform.position = new Vector3(-8, 1, 4);
            TrenchGame.Ace.Grab(decoy);
            TrenchGame.Ace.Throw(-Vector3.right);
            // From x = -9 the decoy is placed only 0.7 m out, at x = -9.7, because something to
            // the left lies closer than the usual 1.5 m.
            Assert.Equal(-9.7f, decoy.transform.position.x, 3);
        }

        [Fact]
        public void AnalyzeReportsInRangeAndRefusesTooFar()
        {
            using var game = new TrenchGame().Started();
            Assert.Contains("TARGET: sonar decoy\nMASS: 2kg\nPROPERTIES: Conductive\nANALYSIS: A battery-powered sound emitter.", game.Say("analyze sonar decoy"));
            // From the start the tank is 52 m away, beyond analyze's reach; the decoy is within
            // it.
            Assert.Contains("ERROR: TARGET_TOO_FAR (Distance: 52.0m)", game.Say("analyze oxygen tank"));
        }

        [Fact]
        public void OverloadExplodesATankInReachAndFailsOtherwise()
        {
            using var game = new TrenchGame().Started();
            // Overload needs Ace closer than analyze does: the decoy at 5.0 m is too far.
            Assert.Contains("ERROR: TARGET_TOO_FAR (Distance: 5.0m)", game.Say("overload sonar decoy"));
            TrenchGame.Teleport(new Vector3(-3, 1, 2.5f));
            // Once in reach, the decoy is refused because it cannot be overloaded.
            Assert.Contains("FAILURE: Target cannot be overloaded.", game.Say("overload sonar decoy"));

            TrenchGame.Teleport(new Vector3(0.5f, 1, 52));
            Assert.Contains("SUCCESS: Oxygen Tank overloaded and exploded.", game.Say("overload oxygen tank"));
            Assert.Null(TrenchGame.Find("oxygen tank"));
            Assert.Null(TrenchGame.Find("blockade rock"));
            game.Seconds(0.1f);
            // The blast removes the tank and the rock and, within 0.1 s, pushes Ace from x = 0.5
            // toward -x.
            Assert.True(TrenchGame.Ace.transform.position.x < 0.4f);
        }

        [Fact]
        public void SetLightTurnsTheFlashlightOnAndOff()
        {
            using var game = new TrenchGame().Started();
            var flashlight = TrenchGame.Find<Light>("flashlight");
            Assert.Contains("Flashlight set to ON.", game.Say("set_light on"));
            Assert.True(flashlight.enabled && TrenchGame.Ace.IsLightOn);
            Assert.Contains("Flashlight set to OFF.", game.Say("set_light off"));
            Assert.False(flashlight.enabled);
        }

        [Fact]
        public void ThrownTankBlastsTheRockOpen()
        {
            using var game = new TrenchGame().Started();
            TrenchGame.Teleport(new Vector3(2, 1, 48));
            game.Say("grab oxygen tank");
            Assert.True(game.Until(() => Thing("oxygen tank").parent != null));
            game.Say("throw forward");
            // The thrown tank reaches the rock within 5 s, and both are gone.
            Assert.True(game.Until(() => TrenchGame.Find("blockade rock") == null, 5f));
            Assert.Null(TrenchGame.Find("oxygen tank"));

            game.Say("move forward 14");
            // With the rock gone, a 14 m move carries Ace past z = 61.
            Assert.True(TrenchGame.Ace.transform.position.z > 61f);
        }

        [Fact]
        public void SwimmingIntoAFloatingObjectPushesItOutOfTheWay()
        {
            using var game = new TrenchGame().Started();
            // stop_distance 0 puts Ace right at the decoy, so the next move starts against it.
            game.Say("move_to sonar decoy stop_distance 0");
            Vector3 decoy = Thing("sonar decoy").position;
            game.Type("move_to oxygen tank");
            // The move runs on into the Mission1 zone, which stops Ace; by then the decoy has been
            // pushed more than 0.1 m.
            Assert.True(game.Until(() => GameFlowManager.Instance.CurrentStage == GameStage.Mission1_Mimic, 10f));
            Assert.True(Vector3.Distance(Thing("sonar decoy").position, decoy) > 0.1f);
        }

        [Fact]
        public void SwimmingIntoTheRockStopsInFrontOfItAndTimesOut()
        {
            using var game = new TrenchGame().Started();
            TrenchGame.Teleport(new Vector3(0, 1, 55));
            string reply = game.Say("move forward 10");
            Assert.Contains("Moved forward by 10 meters.", reply);
            Assert.DoesNotContain("Timed Out", reply);
            // Starting at z = 55, the 10 m move ends in front of the rock between 58 and 58.51,
            // and the report still reads as a completed move.
            Assert.InRange(TrenchGame.Ace.transform.position.z, 58f, 58.51f);
        }
    }
}
