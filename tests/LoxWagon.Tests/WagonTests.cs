/*
 * Tests of placing, hitching, human pulling, mass, a second peer and hover targets. They run
 * scripts in host processes and match the printed lines. Hitch collects each [E] action offered on
 * LoxHitch, in the order printed. WagonTestsInProcess works in the shared in-process world. Its
 * Place returns only the carts that a call creates, so other tests' wagons are left out. It
 * reaches collisions and rigidbody masses directly.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LoxWagon.Tests
{
    public class WagonTests
    {
        static string[] Hitch(string log) => Regex.Matches(log, @"You aim at LoxHitch: Wagon \| \[E\] (.*)").Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void PlacingTakesMaterialsAndSurvivesSave()
        {
            // The first "place cargo" has only 10 RoundLog. The full materials then bring it to
            // 40, and the wagon takes 30. That leaves the 10 the inventory shows.
            string log = new Game().Play(new[] { "give RoundLog 10", "place cargo" }.Concat(Game.Cargo("inv", "aim LoxHitch", "me", "save", "aim LoxHitch", "me")).ToArray());
            string refused = Game.After(log, "place cargo"); // nothing placed
            // Only the refusal's lines lie between this echo and the next command. The requirement
            // reads have/need, as in 10/30.
            Assert.Matches("without a network identity\n.*Missing requirement: .*Core wood 10/30, Iron nails 0/80.*\n$", refused);
            Assert.Contains("Placed Cargo Wagon at (0.00, 0.00, 6.00)", log);
            Assert.Contains("Inventory: Core wood x10 (", Game.After(log, "inv"));
            Assert.Contains("Activated wagon instance; network view valid: True", Game.After(log, "save"));
            // The first two Position lines come from the "me" before save and the one after it.
            var stood = Regex.Matches(log, @"Position \(.*?\)").Select(m => m.Value).ToArray();
            Assert.Equal(stood[0], stood[1]); // aimed from the same spot at the same hitch
        }

        [Fact]
        public void TamedLoxHitchesAndDetaches()
        {
            // Two sets of cargo materials cover two wagons, and the Wood and IronNails cover a
            // plain Cart. The first "use" is made near a wild lox. Then the lox is hitched, saved,
            // and detached again.
            string log = new Game().Play(Game.CargoMaterials.Concat(Game.CargoMaterials).Concat(new[] { "give Wood 20", "give IronNails 10", "place cargo", "go 0 -10.8", "place Cart", "go -26 -6",
                "place cargo", "aim LoxHitch", "use", "go 0 -1.5", "aim cart", "use", "aim LoxHitch", "use", "show cart", "show wagon", "save", "aim LoxHitch", "use", "aim LoxHitch" }).ToArray());
            // Game.After reads the first "use", which is its whole output.
            Assert.Equal("[Message] No tamed lox nearby.\n", Game.After(log, "use")); // beside the wild lox
            Assert.Matches(@"Hitch result: lox=\S+ attached=True connected=True", log);
            Assert.Contains("[rope]", Game.After(log, "show cart"));
            // The rope line holds three points, with the middle one at the hitched lox.
            Assert.Contains("[rope] (-1.65, 1.66, -0.48) (4.00, 1.00, 0.00) (1.65, 1.66, -0.48)", Game.After(log, "show wagon"));
            Assert.Contains("Hitch restored by owner", Game.After(log, "save"));
            // The hitch prompt is read four times: twice before hitching, once after save while
            // hitched, and once after the last detach.
            Assert.Equal(new[] { "Attach Lox", "Attach Lox", "Detach Lox", "Attach Lox" }, Hitch(log));
        }

        [Fact]
        public void HumanPullingAttachesThePlayer()
        {
            // AllowHumanPulling is on. The first "aim LoxHitch" passes 2.8, and the "use" after it
            // is rejected. The plain aim after that attaches the player.
            string log = Game.Configured("AllowHumanPulling = true").Play(Game.Cargo("aim LoxHitch 2.8", "use", "aim LoxHitch", "use", "wait 1", "aim LoxHitch"));
            string tooFar = Game.After(log, "use");
            Assert.Matches("Hitch CanAttach rejected:(.|\n)*The cart is in the wrong position", tooFar);
            Assert.Matches("Player hitch requested: .* target=Player ", log);
            Assert.Matches(@"Hitch after 1s: target=\S+ attached=True joint=True connectedBody=True", Game.After(log, "wait 1"));
            Assert.DoesNotContain("Candidate lox", log);
            // The prompt offers pulling twice before attaching, then Detach player.
            Assert.Equal(new[] { "Pull wagon", "Pull wagon", "Detach player" }, Hitch(log));
        }

        [Fact]
        public void MassIsClampedBasePlusScaledWeight()
        {
            // The config asks for 500 and 2, but both are clamped. The Nomad's base is 235 and the
            // Cargo's is 200, and the cargo factor is 1 for both.
            string log = Game.Configured("BaseChassisMass = 500\nCargoMassScale = 2").Play(Game.CargoMaterials.Concat(Game.Nomad("go 10 0", "place cargo",
                "give IronNails 100", "aim CargoAccess-1", "use", "put IronNails 100")).ToArray());
            Assert.Contains("inventoryWeight=0 baseMass=235 cargoFactor=1 totalMass=235", Game.After(log, "place nomad"));
            Assert.Contains("inventoryWeight=0 baseMass=200 cargoFactor=1 totalMass=200", Game.After(log, "place cargo"));
            // 100 iron nails weigh 50, so 200 + 1·50 = 250.
            Assert.Contains("inventoryWeight=50 baseMass=200 cargoFactor=1 totalMass=250", Game.After(log, "put IronNails 100"));
        }

        [Fact]
        public void SecondPeerTakesTheHitchedWagon()
        {
            // The wagon is hitched before "join" adds a second peer. "tip" then acts on this side
            // only.
            string log = new Game().Play(Game.Cargo("aim LoxHitch", "use", "join", "wait 1", "show wagon", "tip", "wait 0.5", "aim LoxHitch"));
            // Hitch authority goes to the lox's owner, so this side no longer owns the physics.
            Assert.Matches("Hitch authority handed to lox owner(.|\n)*physics owner=False", Game.After(log, "join"));
            // On this side the hitch stays attached but has no joint.
            Assert.Matches(@"Hitch after 1s: target=\S+ attached=True joint=False", Game.After(log, "wait 1"));
            Assert.Contains("[rope] (-1.65, 1.66, -0.48) (4.00, 1.00, 0.00)", Game.After(log, "show wagon")); // drawn to the ZDO's lox
            Assert.Equal(new[] { "Attach Lox", "Detach Lox" }, Hitch(log)); // tipped here only: the ZDO pose rights it
        }

        [Fact]
        public void HoverFindsTheWagonsTriggers()
        {
            string log = new Game().Play(Game.Cargo("aim wagon", "aim ShaftHitch_1_5", "aim RearSeat"));
            Assert.Contains("You aim at CargoAccess-1: Cargo Wagon ( Empty ) | [E] Open", Game.After(log, "aim wagon"));
            // The hitch name matches with or without a minus sign and with any digits, so the
            // check does not depend on which shaft hitch the aim lands on.
            Assert.Matches(@"You aim at ShaftHitch_-?1_\d+: Wagon \| \[E\] Attach Lox", Game.After(log, "aim ShaftHitch_1_5"));
            Assert.Matches(@"You aim at RearSeat: .*\[E\] Sit", Game.After(log, "aim RearSeat"));
        }
    }

    // What only the engine's part reaches: collisions and rigidbody masses.
    [Collection("InProcess")]
    public class WagonTestsInProcess
    {
        readonly InProcessWorld world;
        public WagonTestsInProcess(InProcessWorld world) => this.world = world;

        // The carts placed now, in order (the world is shared).
        GameObject[] Place(params string[] pieces)
        {
            var before = Object.FindObjectsOfType<Vagon>().ToList();
            // Cargo materials plus Wood and IronNails cover a cargo wagon and up to two plain
            // Carts.
            world.Play(Game.CargoMaterials.Concat(new[] { "give Wood 40", "give IronNails 20" }).Concat(pieces.Select(p => "place " + p)).ToArray());
            // Carts that were there before are left out. The new ones are sorted by their ZDO
            // uid's ID.
            return Object.FindObjectsOfType<Vagon>().Except(before).Select(v => v.gameObject).OrderBy(g => g.GetComponent<ZNetView>().GetZDO().m_uid.ID).ToArray();
        }

        [Fact]
        public void NoImpactDamageForWagonOrWhatHitsIt()
        {
            GameObject[] p = Place("cargo", "Cart", "Cart");
            GameObject wagon = p[0], cart = p[1], other = p[2];
            // This calls ImpactEffect's private OnCollisionEnter directly. The Collision carries
            // the target's first non-trigger collider and a relative velocity of (0, 0, 10).
            void Hit(ImpactEffect by, GameObject target) => typeof(ImpactEffect).GetMethod("OnCollisionEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(by, new object[] { new Collision(target.GetComponents<Collider>().First(c => !c.isTrigger), new Vector3(0, 0, 10)) });
            float Health(GameObject g) => g.GetComponent<WearNTear>().GetHealthPercentage();

            // The plain cart hits the wagon.
            Hit(cart.GetComponent<ImpactEffect>(), wagon);
            // An ImpactEffect set to damage itself is added to the wagon, and the wagon hits the
            // other cart.
            var own = wagon.AddComponent<ImpactEffect>();
            own.m_damageToSelf = true;
            Hit(own, other);
            Assert.Equal(new[] { 1f, 1f, 1f }, new[] { Health(wagon), Health(cart), Health(other) });
            // The same hit between two plain carts does damage, so the hit is strong enough.
            Hit(cart.GetComponent<ImpactEffect>(), other); // the game's damage, between plain carts
            Assert.True(Health(other) < 1f);
        }

        [Fact]
        public void MassIsSplitOverTheChassis()
        {
            GameObject wagon = Place("cargo")[0];
            wagon.GetComponent<Vagon>().m_container.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("IronNails"), 100);
            // Adding items directly prints nothing, so a 0.1 s wait lets the mass line appear. It
            // is matched by this wagon's uid. 65 + 0.3·50 = 80.
            Assert.EndsWith("inventoryWeight=50 baseMass=65 cargoFactor=0.3 totalMass=80", Regex.Match(world.Play("wait 0.1"), "Wagon mass wagon=" + wagon.GetComponent<ZNetView>().GetZDO().m_uid + ".*").Value);
            // These are shares of the 80 total: 40 for the body, 8 for the turntable, 9.6 for the
            // carrier and 5.6 for each wheel. They add up to 1.
            Assert.Equal(new[] { .5f, .1f, .12f, .07f, .07f, .07f, .07f }, wagon.GetComponentsInChildren<Rigidbody>().Select(b => Mathf.Round(b.mass / 80 * 1000) / 1000f)); // body, turntable, carrier, wheels
        }
    }
}
