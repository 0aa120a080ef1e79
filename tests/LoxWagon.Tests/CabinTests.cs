using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LoxWagon.Tests
{
    // The Nomad Wagon's cabin, used through the host's commands.
    public class CabinTests
    {
        internal static readonly string[] Build = { "give FineWood 120", "give RoundLog 80", "give IronNails 160", "give BarrelRings 8", "give LoxPelt 24", "give LinenThread 24", "place nomad" };
        static string Nomad(params string[] commands) => new Game().Play(Build.Concat(commands).ToArray());
        static string[] Said(string log, string start = "[Message] ") => log.Split('\n').Where(l => l.StartsWith(start)).Select(l => l.Substring(start.Length).Trim()).ToArray();
        const string Board = "aim RearBoarding", Bed = "aim TravelBedAccess", Cover = "aim RearRollCoverToggle";

        [Fact]
        public void BedSleepsTheNightThroughTheOwnerAndTippingStandsTheSleeperUp()
        {
            string log = Nomad(Bed, "night", "fire", Bed, "use", "wait 2", "me", "wait 3", "tip", "me");
            Assert.Contains("Bed | [E] Sleep | [Shift + E] Lie Down", Game.After(log, Bed));
            Assert.Contains("Expedition bed used; sleep=True", log);
            Assert.Contains("attached to SleepAnchor, in bed, sleeping", Game.After(log, "wait 2"));
            Assert.Contains("Good morning", log);
            Assert.Contains("standing", Game.After(log, "tip"));
        }

        [Fact]
        public void BedChecksGiveTheirOwnMessages()
        {
            string log = Nomad(new[] { "give RoundLog 160", Bed, "use", "aim RearChestInventory", "use", "put RoundLog 160", "close",
                "aim LoxHitch", "use", Bed, "use", "use alt", "me", "go 0 2", "aim LoxHitch", "use",
                Cover, "use", Bed, "use", "wait 0.3", Cover, "use", Bed, "use", "night", "use",
                "go 0 0", "water 0.6", "wait 1.1", "water -100", Bed, "fire", Bed, "use", "go -20 0" }.Concat(Build).Concat(new[] { Bed, "use" }).ToArray());
            Assert.Equal(new[] { "Blocked", "Stop and unhitch the wagon before sleeping. Use alternate place + Use to lie down while hitched.", "The bed needs a roof",
                "You can only sleep at night", "You need a fire nearby to rest", "You are wet", "Enemies are nearby" }, Said(log));
            Assert.Contains("attached to SleepAnchor", Game.After(log, "me")); // lying down while hitched
        }

        [Fact]
        public void BoardingPutsThePlayerInsideUnlessTheWagonIsTipped()
        {
            string log = Nomad(Board, "use", "me", "tip", "go 0 0", Board, "use");
            Assert.Contains("Steps | [E] Climb Aboard", log);
            Assert.Contains("(0.00, 2.38, 8.90), standing", Game.After(log, "me"));
            Assert.Contains("[Message] The wagon must be upright to climb aboard.", log);
        }

        [Fact]
        public void LanternsSwitchOneByOneAndKeepTheirStateInTheSave()
        {
            string log = Nomad("aim LanternToggle_rear", "use", "show RearLanternSwingPivot", "aim LanternToggle_interior", "save", "show InteriorLanternStand", "aim LanternToggle_rear", "use", "show LanternLight");
            Assert.Equal(new[] { "(light off)", "(light on)", "(light on)" }, Said(log, "  LanternLight "));
            Assert.Equal(new[] { "Off", "Off", "On" }, Said(log, "You aim at LanternToggle_").Select(l => l.Split(' ').Last()));
        }

        [Fact]
        public void BannerCyclesTheGamesBannersThenNone()
        {
            const string Sel = "aim BannerSelector", Ext = "show StarboardBannerExtension";
            string log = Nomad(Sel, "use", "wait 0.3", Ext, "use", "wait 0.3", Sel, "use", "wait 0.3", Sel, Ext);
            Assert.Equal(new[] { "None", "Blue", "None" }, Said(log, "You aim at BannerSelector: Banner: ").Select(l => l.Split(' ')[0]));
            Assert.Contains("piece_banner01 [banner01_cloth", log);
            Assert.Contains("Nothing named StarboardBannerExtension", log);
        }

        [Fact]
        public void CoveringsComeOffAndBackAndDecideTheShelter()
        {
            string log = Nomad(Board, "use", "me", Cover, "use", "show SwitchableRoofAndFrontHide", "me", "save", Cover, "use", "me");
            Assert.Equal(new[] { "100%, under a roof, comfort 5", "0%, no roof, comfort 5", "100%, under a roof, comfort 5" }, Said(log, "Cover "));
            Assert.Contains("Nothing named SwitchableRoofAndFrontHide", log);
            Assert.Contains("Restore Coverings", Game.After(log, "save"));
        }

        [Fact]
        public void ChestOpensTheWagonsInventoryAndTheBodyDoesNot()
        {
            string log = Nomad("give Wood 5", "aim wagon 3", "use", "put Wood 1", "aim RearChestInventory", "use", "put Wood 2");
            Assert.Contains("You aim at nothing.", Game.After(log, "aim wagon 3"));
            Assert.Equal(new[] { "0 Wood", "2 Wood" }, Said(log, "Moved "));
            Assert.Contains("[Inventory] Wagon Inventory (6 x 4) open: empty", log);
        }

        [Fact]
        public void WorkbenchCraftsUnderTheCoverAndAsksTheGameWithoutIt()
        {
            string log = Nomad(Board, "use", "aim NomadWorkbench", "use", "close", Cover, "use", "aim NomadWorkbench", "use", "show NomadWorkbench");
            Assert.Contains("Workbench | [E] Use", log);
            Assert.Contains("[Crafting] Workbench open", log);
            Assert.Contains("[Message] Needs a roof", log);
            Assert.Contains("NativeWorkbenchArea", log);
        }

        [Fact]
        public void CartographyTableKeepsTheRecordedMapInTheWagon()
        {
            string log = Nomad(Board, "use", "aim ReadSharedMap", "use", "aim RecordDiscoveries", "use", "save", Board, "use", "aim ReadSharedMap", "use");
            Assert.Equal(new[] { "The map table holds no map yet", "Map recorded on the table", "Nothing new on the table" }, Said(log));
            Assert.Contains("Nomad cartography: hildir_maptable", log);
        }

        [Fact]
        public void CargoStagesAndHerbsShowAsSlotsFill()
        {
            string log = Nomad("give Lantern 24", "aim RearChestInventory", "use", "put Lantern 1", "wait 0.3", "show NomadCargo_0", "show NomadCargo_1", "show NativeSpiceHanging0",
                "put Lantern 2", "wait 0.3", "show NativeSpiceHanging3", "show NomadCargo_2", "put Lantern 21", "wait 0.3", "show NomadCargo_11");
            foreach (string part in new[] { "NomadCargo_0", "NativeSpiceHanging3", "NomadCargo_11" }) Assert.StartsWith(part, Game.After(log, "show " + part));
            foreach (string part in new[] { "NomadCargo_1", "NativeSpiceHanging0", "NomadCargo_2" }) Assert.StartsWith("Nothing named", Game.After(log, "show " + part));
        }
    }

    // What only the engine does: the wagon moving under a standing player, a player brushing past, a second player in the bed.
    [Collection("InProcess")]
    public class CabinInProcessTests : IDisposable
    {
        readonly InProcessWorld world;
        Transform wagon;
        public CabinInProcessTests(InProcessWorld w) => world = w;
        static Player Me => Player.m_localPlayer;
        float Swing(string part) => Quaternion.Angle(Quaternion.identity, wagon.GetComponentsInChildren<Transform>().First(t => t.name == part).localRotation);

        // A Nomad Wagon at (x, 0, 0), away from others; removed after.
        string PlaceAt(float x, params string[] then)
        {
            Me.AttachStop();
            Me.transform.SetPositionAndRotation(new Vector3(x, 0, -6), Quaternion.identity);
            string log = world.Play(CabinTests.Build.Concat(then).ToArray());
            wagon = Object.FindObjectsOfType<Vagon>().First(v => (v.transform.position - new Vector3(x, 0, 0)).sqrMagnitude < 1).transform;
            return log;
        }

        public void Dispose() { Me.AttachStop(); wagon.GetComponent<ZNetView>().Destroy(); Me.transform.position = Vector3.zero; world.Play("wait 0.1"); }

        [Fact]
        public void MovingWagonCarriesItsStandingPassengerAndSwingsItsHangingParts()
        {
            PlaceAt(-300, "aim RearBoarding", "use", "wait 0.5");
            Rigidbody body = wagon.GetComponent<Rigidbody>();
            Vector3 seat = wagon.InverseTransformPoint(Me.transform.position);
            float speed = 0, cargo = 0, lantern = 0;
            Action drive = () => { speed = Mathf.Min(speed + 4 * Time.fixedDeltaTime, 4); body.linearVelocity = wagon.forward * speed; wagon.position += body.linearVelocity * Time.fixedDeltaTime; };
            Engine.BeforeFixedUpdate += drive;
            try { for (int i = 0; i < 60; i++) { Engine.Frame(); cargo = Mathf.Max(cargo, Swing("CargoMotion3Pivot")); lantern = Mathf.Max(lantern, Swing("RearLanternSwingPivot")); } }
            finally { Engine.BeforeFixedUpdate -= drive; body.linearVelocity = Vector3.zero; }
            Assert.True(wagon.position.z > 3);
            Assert.True((wagon.InverseTransformPoint(Me.transform.position) - seat).magnitude < .1f);
            Assert.NotNull(Me.GetComponent(InProcessWorld.Mod("NomadFooting")));
            Assert.True(cargo > 5 && lantern > 5, cargo + " " + lantern);
        }

        [Fact]
        public void PlayerBrushingPastTheRollAndTheLanternSetsThemSwinging()
        {
            PlaceAt(-360, "aim RearBoarding", "use", "wait 0.5");
            Assert.Equal(0, Swing("DanglingRearHideRollPivot") + Swing("RearLanternSwingPivot"));
            Me.transform.position = wagon.TransformPoint(1, 2.38f, 2.9f);
            float roll = 0, lantern = 0;
            Me.SetMoveDir(wagon.forward);
            for (int i = 0; i < 30; i++) { Engine.Frame(); roll = Mathf.Max(roll, Swing("DanglingRearHideRollPivot")); lantern = Mathf.Max(lantern, Swing("RearLanternSwingPivot")); }
            Me.SetMoveDir(Vector3.zero);
            Assert.True(roll > 3 && lantern > 3, roll + " " + lantern);
        }

        [Fact]
        public void OccupiedBedIsRefused()
        {
            PlaceAt(-420);
            var other = WorldStart.Spawn("Player", wagon.position, Quaternion.identity).GetComponent<Player>();
            other.AttachStart(wagon.GetComponentsInChildren<Transform>().First(t => t.name == "SleepAnchor"), wagon.gameObject, true, true, false, "attach_bed", Vector3.zero);
            try { Assert.Contains("[Message] Bed is occupied.", world.Play("aim TravelBedAccess", "use alt")); }
            finally { ZNetScene.instance.Destroy(other.gameObject); }
        }
    }
}
