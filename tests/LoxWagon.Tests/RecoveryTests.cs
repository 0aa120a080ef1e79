/*
 * Tests for righting a tipped wagon, in two styles. RecoveryTests runs a fresh host process for
 * each game through Game.Play and reads the printed messages. Its Play puts the Cargo materials
 * first, so every script can place a cargo wagon wherever it has moved to. InProcessRecoveryTests
 * share the one InProcessWorld booted in this process. Each test places its wagon at its own x,
 * and Dispose drains the water and removes that wagon, so the next test starts dry with the player
 * at the origin. Said returns only the log text that one action printed.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LoxWagon.Tests
{
    public class RecoveryTests
    {
        /// <summary>
        /// Only the materials go first, not "place cargo", so a script can move the player before
        /// placing.
        /// </summary>
        static string Play(Game game, params string[] commands) => game.Play(Game.CargoMaterials.Concat(commands).ToArray());
        /// <summary>
        /// Game.After reads a command's first run; this reads its final run, because Outputs splits
        /// the log at every "\n&gt; " echo.
        /// </summary>
        static string Last(string log, string command) => Game.Outputs(log, command).Last();

        [Fact]
        public void TippedWagonOffersRightingAndIsRightedOnceUnhitched()
        {
            // The lox is hitched and then the wagon is tipped 60. The first "use alt" comes while
            // it is still hitched, and "use" then unhitches. The second "use alt" comes a second
            // later, and "save" checks that the righted pose lasts.
            string log = Play(new Game(), "place cargo", "aim LoxHitch", "use", "tip 60", "aim RearSeat", "aim LoxHitch", "go -5 6", "aim wagon", "use alt", "use", "wait 1", "use alt", "save", "aim wagon");
            // While the wagon is tipped and hitched, both the seat and the hitch offer righting.
            foreach (string part in new[] { "aim RearSeat", "aim LoxHitch" }) Assert.Contains("Right wagon", Last(log, part));
            // This is the first "aim wagon", made while tipped and hitched, so Detach sits beside
            // Right wagon.
            Assert.Contains("[E] Detach | [Shift + E] Right wagon", Game.After(log, "aim wagon"));
            Assert.Contains("Cargo Wagon ( Empty ) | [E] Open", Last(log, "aim wagon"));
            // The first "use alt" is refused because the lox is still attached.
            Assert.Contains("[Message] Detach the wagon before righting it.", Game.After(log, "use alt"));
            Assert.Contains("Hitch interaction: attached=True", Last(log, "use"));
            // The last "use alt" comes one second after unhitching, and it succeeds.
            Assert.Contains("[Message] Wagon righted.", Last(log, "use alt"));
        }

        [Fact]
        public void LoxUnderOrBesideTheWagonBlocksRighting()
        {
            // The lox at (4, 0, 0): under the rear of a wagon placed from (4, -3), by the shafts of one from (4, -2).
            foreach (var (z, message) in new[] { ("-3", "No safe, solid footing here."), ("-2", "Not enough clear space to right the wagon.") })
            {
                // Each case uses a new game, so the two placements never meet. Only the spot the
                // wagon is placed from changes, and it sets where the lox ends up against the
                // wagon.
                string log = Play(new Game(), "go 4 -4", "go 4 " + z, "place cargo", "go -1 4", "tip", "aim wagon", "use alt");
                Assert.Contains("[Message] " + message, Game.After(log, "use alt"));
            }
        }

        [Fact]
        public void SleepingPassengerInTheNomadWagonBlocksRighting()
        {
            // The player boards at night and goes to bed before the wagon is tipped. Righting is
            // refused, and "me" shows the player still asleep.
            string log = new Game().Play(Game.Nomad("night", "aim RearBoarding", "use", "aim TravelBedAccess", "fire", "use", "wait 1", "tip", "aim TravelBedContact", "use alt", "me"));
            Assert.Contains("[Message] Wagon passengers must dismount first.", Game.After(log, "use alt"));
            Assert.Contains("in bed, sleeping", Game.After(log, "me"));
        }

        [Fact]
        public void WaterLiftsTheWagonUnlessFloatingIsOff()
        {
            // The same script runs twice, once with the defaults and once with FloatOnWater turned
            // off.
            string[] steps = { "place cargo", "go -5 6", "tip", "water 3", "wait 1", "aim wagon", "use alt" };
            string log = Play(new Game(), steps);
            // With floating on, the water keeps the tipped wagon moving, so righting waits.
            Assert.Contains("[Message] Wait for the wagon to stop moving.", Game.After(log, "use alt"));

            log = Play(Game.Configured("FloatOnWater = false\n"), steps);
            Assert.Contains("[Message] Wagon righted.", Game.After(log, "use alt"));
        }
    }

    // What only the engine does: velocities, moving, a handed-over owner, a rock.
    [Collection("InProcess")]
    public class InProcessRecoveryTests : System.IDisposable
    {
        readonly InProcessWorld world;
        GameObject wagon;
        public InProcessRecoveryTests(InProcessWorld w) => world = w;
        static Player Me => Player.m_localPlayer;

        // A Cargo Wagon at (x, 0, 0), away from others; removed after.
        void PlaceAt(float x) => wagon = world.PlaceAt(x, Game.Cargo());

        /// <summary>
        /// A level of -10000 is the dry case in the water test below. Resetting it and removing the
        /// wagon leaves the shared world as the next test expects.
        /// </summary>
        public void Dispose()
        {
            WorldControls.SetWaterLevel(-10000f);
            world.Remove(wagon);
        }

        /// <summary>
        /// The log length before the action marks where the action's text starts.
        /// </summary>
        string Said(System.Action a) { int at = world.Log.Length; a(); return world.Log.Substring(at); }

        [Fact]
        public void EngineSideRefusalsAndTheRightedPoseInTheZdo()
        {
            PlaceAt(300);
            ZNetView net = wagon.GetComponent<ZNetView>();
            ZDO zdo = net.GetZDO();
            // The RPC goes straight to a wagon that is still upright, as a request would that
            // arrives after righting.
            Assert.Contains("Wagon is already upright.", Said(() => net.InvokeRPC("lw_right_wagon", Me.GetZDOID()))); // a late request

            world.Play("go 295 0", "tip", "aim wagon");
            // The box runs from -2.5 to 2.5 on y.
            var rock = new GameObject("rock").AddComponent<BoxCollider>();
            rock.center = new Vector3(301.45f, 0, 2); // under a corner, 2.5 m high
            rock.size = new Vector3(.4f, 5, .4f);
            // Physics queries see the new collider now, without waiting for a frame to pass.
            Physics.SyncTransforms();
            Assert.Contains("Ground is too uneven to right the wagon here.", world.Play("use alt"));
            // The rock is gone at once, so the next attempts meet flat ground.
            Object.DestroyImmediate(rock.gameObject);

            world.Play("wait 1.1");
            // Ownership goes to a made-up remote peer for one frame and then comes back. That
            // alone makes the next attempt report that physics is not ready.
            zdo.SetOwner(ZNet.instance.AddRemotePeer()); // owned elsewhere for a frame
            Engine.Frame();
            zdo.SetOwner(ZDOMan.GetSessionID());
            // Interact with alt set is the same as "use alt" on the hovered part.
            Assert.Contains("Wagon physics is not ready. Try again shortly.", Said(() => Me.Interact(Me.GetHoverObject(), false, true)));

            world.Play("wait 1.1");
            Assert.Contains("Wagon righted.", Said(() => Me.Interact(Me.GetHoverObject(), false, true)));
            // A dot product over .999 allows at most about 2.6 degrees of tilt. The pose is
            // checked in the ZDO, in the transform and in every rigidbody.
            Assert.True(Vector3.Dot(zdo.GetRotation() * Vector3.up, Vector3.up) > .999f);
            Assert.Equal(wagon.transform.position, zdo.GetPosition());
            Assert.All(wagon.GetComponentsInChildren<Rigidbody>(), b => Assert.True(Vector3.Dot(b.transform.up, Vector3.up) > .999f, b.name));
        }

        [Fact]
        public void WaterLiftsAndDragsEachPartByItsDepth()
        {
            PlaceAt(400);
            Rigidbody[] bodies = wagon.GetComponentsInChildren<Rigidbody>();
            // Each Engine.Frame call here advances 0.02 s.
            float g = 9.81f, dt = .02f;
            // Depth counts from 1.65 m up: 0.25 m is half, 0.5 m full.
            foreach (var (level, depth) in new[] { (-10000f, 0f), (1.9f, .5f), (2.15f, 1f) })
            {
                // Level 1.9 is 0.25 m above 1.65 (depth .5), and 2.15 is 0.5 m above it (depth 1).
                WorldControls.SetWaterLevel(level);
                // Every round starts from a velocity of (1, 0, 0), so each result shows one
                // frame's lift and drag.
                foreach (Rigidbody b in bodies) b.linearVelocity = Vector3.right;
                Engine.Frame(dt);
                float up = g * depth * dt;
                foreach (Rigidbody b in bodies)
                {
                    // Lift is g·depth·dt, less a drag of lift·2·depth·dt. At depth 1: 0.1962 −
                    // 0.0078 = 0.1884. At depth 0, y stays 0.
                    Assert.Equal(up - up * 2 * depth * dt, b.linearVelocity.y, 4);
                    // Drag on x is .65·depth·dt. At depth .5: 1 − 0.0065 = 0.9935.
                    Assert.Equal(1 - .65f * depth * dt, b.linearVelocity.x, 4);
                }
            }
        }

        [Fact]
        public void EachVisualWheelTurnsByTheDistanceItsMountMoved()
        {
            PlaceAt(500);
            // Only names of VisualWheel followed by a single digit match.
            Transform[] wheels = wagon.GetComponentsInChildren<Transform>().Where(t => Regex.IsMatch(t.name, @"^VisualWheel\d$")).ToArray();
            Quaternion[] start = wheels.Select(w => w.localRotation).ToArray();
            // The move is spread over 25 frames, so the wheels can follow it frame by frame.
            void Move(Vector3 step) { for (int i = 0; i < 25; i++) { wagon.transform.position += step / 25; Engine.Frame(); } }
            // Quaternion.Angle is unsigned, and the check rounds to one decimal place.
            void Turned(float degrees) { for (int i = 0; i < 4; i++) Assert.Equal(degrees, Quaternion.Angle(start[i], wheels[i].localRotation), 1); }

            Assert.Equal(4, wheels.Length);
            Move(wagon.transform.forward * .5f);
            Turned(28.65f); // 0.5 m: 0.5 rad
            Move(wagon.transform.right * .5f);
            Turned(28.65f); // sliding does not roll them
            // Rolling back the same 0.5 m undoes the turn.
            Move(-wagon.transform.forward * .5f);
            Turned(0);
        }
    }
}
