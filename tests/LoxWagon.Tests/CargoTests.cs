/*
 * Tests of wagon cargo. CargoTests plays command scripts on the cargo wagon and the Nomad Wagon
 * and checks the log: opening and closing by distance, writes that survive a save, load stages as
 * slots fill, and the Nomad chest's size and lid. CargoLeaseTests reaches WagonInventoryAccess's
 * private members by reflection, first calling its lease checks with plain values, then sending
 * write RPCs to a probe object and reading the acknowledgements it sends back.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace LoxWagon.Tests
{
    public class CargoTests
    {
        [Fact]
        public void CargoOpensByLeaseWritesBackAndClosesByDistanceToBody()
        {
            string log = new Game().Play(Game.Cargo("give Wood 100", "go -1.33 -10", "aim CargoAccess-1 6", "use", "go 0 0", "aim CargoAccess-1", "use",
                "put Wood 60", "close", "use", "put all", "grab all", "put Wood 10", "save", "use", "go 0 11.5", "put Wood 1", "go 0 16", "put Wood 1"));
            Assert.Contains("Move closer to open cargo", Game.After(log, "aim CargoAccess-1 6"));
            // Holds the outputs of every "use" in order; use[0] is the one made from 6 m away.
            var use = Game.Outputs(log, "use");
            Assert.Contains("[Message] Move closer to open cargo.", use[0]);
            Assert.Contains("[Inventory] Cargo Wagon (8 x 4) open: empty", use[1]);
            Assert.Contains("Moved 60 Wood", Game.After(log, "put Wood 60"));
            Assert.Contains("[Inventory] Cargo Wagon closed", Game.After(log, "close"));
            Assert.Contains("open: Wood x50, Wood x10", use[2]); // reopened from what the owner kept
            // Of the 100 Wood given, 60 are already in the cargo, so put all moves the remaining
            // 40.
            Assert.Contains("[Message] Stacked 40", Game.After(log, "put all"));
            Assert.Contains("Moved 100 all", Game.After(log, "grab all"));
            Assert.Contains("open: Wood x10", use[3]); // the player's own lease, saved with the world, is theirs again; the items survived the save
            Assert.Contains("Moved 1 Wood", Game.After(log, "put Wood 1")); // 5 m from the centre, near the body
            Assert.Contains("[Inventory] Cargo Wagon closed", Game.After(log, "go 0 16"));
            // The second "put Wood 1" runs after the walk to z 16 has closed the cargo, so it
            // moves nothing.
            Assert.Contains("Moved 0 Wood", Game.Outputs(log, "put Wood 1")[1]);
            Assert.DoesNotContain("[Error", log);
        }

        [Fact]
        public void FillingShowsEachLoadStageAndTheCanvasAt95Percent()
        {
            // 32 rounds of adding 50 Wood and showing the load, one round per cargo slot.
            var steps = Enumerable.Range(0, 32).SelectMany(_ => new[] { "put Wood 50", "show WagonVisibleCargo" });
            string log = new Game().Play(Game.Cargo(new[] { "give Wood 1600", "aim CargoAccess-1", "use" }.Concat(steps).Concat(new[] { "grab Wood 1600", "show WagonVisibleCargo" }).ToArray()));
            var shows = Game.Outputs(log, "show WagonVisibleCargo");
            // One show after each of the 32 puts, plus the one after grabbing everything.
            Assert.Equal(33, shows.Length);
            for (int slots = 1; slots <= 32; slots++)
            {
                var shown = shows[slots - 1].Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("CargoAt")).ToArray();
                // A stage is shown once the filled share reaches it; 7 slots give 21.875%, so
                // stages 1, 10 and 20; 30 slots give 93.75%, short of 95; 31 slots give 96.875%,
                // so all seven stages.
                Assert.Equal(new[] { 1, 10, 20, 40, 60, 80, 95 }.Where(p => slots * 100f / 32 >= p).Select(p => "CargoAt" + p + "Percent"), shown);
            }
            Assert.Contains("Barrel_Cargo", shows[0]); Assert.Contains("CargoContact0_Barrel", shows[0]);
            // Index 31 is the show after the 32nd put, with every slot filled.
            string full = shows[31];
            Assert.Equal(30, full.Split('\n').Count(l => l.Trim().StartsWith("CargoContact")));
            Assert.Contains("CSack_Cargo", full);
            Assert.Contains("FullLoadCanvas [LoxWagon_WhiteCanvas]", full);
            Assert.Contains("RugSurface0 [rug_fur", full);
            foreach (var (rope, n) in new[] { ("HempLashing", 4), ("RailWrap", 8) })
                Assert.Equal(n, full.Split('\n').Count(l => l.Trim().StartsWith(rope) && l.EndsWith("[LoxWagon_NativeRope]")));
            Assert.DoesNotContain("CargoAt", shows[32]);
        }

        [Fact]
        public void NomadChestIsSixByFourItsLidFollowsTheLeaseAndTheCartLoadStaysHidden()
        {
            // The Nomad chest is opened, filled, shown and closed; the lid is checked one second
            // after the close.
            string log = new Game().Play(Game.Nomad("give Wood 1600", "aim RearChestInventory", "use", "put Wood 1600", "show NomadChestOpen", "show Load", "close", "wait 1", "show NomadChestClosed"));
            Assert.Contains("[Inventory] Wagon Inventory (6 x 4) open: empty", Game.After(log, "use"));
            // A 6 × 4 chest has 24 slots; 1200 moved out of 1600 means 50 Wood per slot.
            Assert.Contains("Moved 1200 Wood", Game.After(log, "put Wood 1600"));
            Assert.Contains("open [chest_wood", Game.After(log, "show NomadChestOpen"));
            // The trimmed output is exactly the part's name, with no child lines printed beneath
            // it.
            Assert.Equal("Load", Game.After(log, "show Load").Trim());
            Assert.Contains("closed [chest_wood", Game.After(log, "show NomadChestClosed"));
        }
    }

    // The lease's rules, called on the plug-in in-process.
    [Collection("InProcess")]
    public class CargoLeaseTests
    {
        static readonly Type Access = InProcessWorld.Mod("WagonInventoryAccess");
        /// <summary>
        /// Looks up a private static method by name and calls it; a name that does not exist makes
        /// GetMethod return null, and the call then throws.
        /// </summary>
        static object Call(string name, params object[] args) => Access.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);

        [Fact]
        public void LeaseIsFreeToItsHolderOrWhenLapsedAndTakesHoldersNewerWrites()
        {
            // There is no holder (0), so the lease is free.
            Assert.True((bool)Call("Available", 0L, 5L, 0L, 10L));
            // The holder is the caller (5 and 5), so the lease is free.
            Assert.True((bool)Call("Available", 5L, 5L, 20L, 10L));
            // With a different holder, 20 against 10 refuses the lease while 10 against 10 grants
            // it, so equal values already count as lapsed.
            Assert.False((bool)Call("Available", 7L, 5L, 20L, 10L));
            Assert.True((bool)Call("Available", 7L, 5L, 10L, 10L));
            // A write is accepted only from the holder, with a matching token and a newer sequence
            // (2 to 3); an older write, another holder, no holder even when both ids are 0, or a
            // different token are all refused.
            Assert.True((bool)Call("AcceptWrite", 5L, 5L, "t", "t", 2, 3));
            Assert.False((bool)Call("AcceptWrite", 5L, 5L, "t", "t", 3, 2));
            Assert.False((bool)Call("AcceptWrite", 7L, 5L, "t", "t", 2, 3));
            Assert.False((bool)Call("AcceptWrite", 0L, 0L, "t", "t", 2, 3));
            Assert.False((bool)Call("AcceptWrite", 5L, 5L, "t", "u", 2, 3));
        }

        [Fact]
        public void OwnerAcknowledgesARepeatedCloseAndRefusesAStrangersWrite()
        {
            var wagon = new GameObject("LeaseProbe");
            ZNetView view = wagon.AddComponent<ZNetView>();
            wagon.AddComponent<Vagon>().m_container = wagon.AddComponent<Container>();
            Component access = wagon.AddComponent(Access);
            // Initialize is private, so it is called by reflection before any RPC is sent to the
            // probe.
            Access.GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(access, null);
            ZPackage ack = null;
            // Keeps the last acknowledgement package that is received.
            view.Register<ZPackage>("lw_inventory_ack", (sender, p) => ack = p);
            string token = new string('a', 32);
            ZDO zdo = view.GetZDO();
            (bool ok, bool close) Write(long editor, int sent)
            {
                // Each write resets the stored holder, token and sequence 3, then sends the token,
                // the given sequence, a close flag and an empty payload.
                zdo.Set("lw_inventory_editor", editor); zdo.Set("lw_inventory_token", token); zdo.Set("lw_inventory_sequence", 3);
                var p = new ZPackage(); p.Write(token); p.Write(sent); p.Write(true); p.Write(new byte[0]);
                view.InvokeRPC("lw_inventory_write", p);
                // The acknowledgement is read at once, so it must arrive before InvokeRPC returns;
                // it echoes the token, then an int that is skipped, then the accepted and closed
                // flags.
                Assert.Equal(token, ack.ReadString()); ack.ReadInt();
                return (ack.ReadBool(), ack.ReadBool());
            }
            try
            {
                long me = ZDOMan.GetSessionID();
                Assert.Equal((true, true), Write(0, 3)); // released already: the repeated close is acknowledged
                Assert.Equal((true, false), Write(me, 2)); // the holder's older write: acknowledged, kept
                Assert.Equal(me, zdo.GetLong("lw_inventory_editor"));
                Assert.Equal((false, false), Write(me + 1, 3)); // another peer holds it
                Assert.Equal((true, true), Write(me, 3)); // the holder's close releases it
                Assert.Equal(0L, zdo.GetLong("lw_inventory_editor"));
            }
            finally { ZDOMan.instance.DestroyZDO(zdo); UnityEngine.Object.DestroyImmediate(wagon); }
        }
    }
}
