/*
 * Tests of the Nomad Wagon cabin in two groups. CabinTests runs command scripts through Game and
 * checks the text log that comes back, picking message lines out with Said and a command's output
 * with Game.After. CabinInProcessTests works in a shared in-process world instead: it places a
 * wagon at its own x position, runs code before each fixed frame through Engine.BeforeFixedUpdate,
 * reads transforms, bodies and components directly, and removes the wagon in Dispose.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace LoxWagon.Tests;

// The Nomad Wagon's cabin, used through the host's commands.
public class CabinTests
{
    static string Nomad(params string[] commands) => new Game().Play(Game.Nomad(commands));
    /// <summary>
    /// Keeps only the log lines that begin with start and returns the rest of each line, trimmed;
    /// with the default start, "[Message] Blocked.\r" gives "Blocked.", because splitting on '\n'
    /// alone leaves any '\r' for Trim to remove.
    /// </summary>
    static string[] Said(string log, string start = "[Message] ") => log.Split('\n').Where(l => l.StartsWith(start)).Select(l => l[start.Length..].Trim()).ToArray();
    /// <summary>
    /// Put ends in a space so that Put + 9 becomes "put Lantern 9".
    /// </summary>
    const string Board = "aim RearBoarding", Bed = "aim TravelBedAccess", Cover = "aim RearRollCoverToggle", Chest = "aim RearChestInventory", Put = "put Lantern ";

    [Fact]
    public void BedSleepsOnlyWhenEachCheckPasses()
    {
        // Each group of commands changes one condition that the bed checks (cargo, hitch, roof
        // cover, time of night, fire, water level, position) before the bed is used again, so the
        // refusals are provoked one after another.
        string log = Nomad(new[] { "give RoundLog 160", Bed, "use", Chest, "use", "put RoundLog 160", "close", "aim LoxHitch", "use", Bed, "use", "use alt", "me",
            "go 0 2", "aim LoxHitch", "use", Cover, "use", Bed, "use", "wait 0.3", Cover, "use", Bed, "use", "night", "use", "fire", Bed, "use", "wait 2", "me", "wait 3",
            "night", "go 0 0", "water 0.6", "wait 1.1", "water -100", Bed, "use", "go -20 0" }.Concat(Game.Nomad()).Concat(new[] { Bed, "use", "use alt", "tip", "me" }).ToArray());
        Assert.Contains("Bed | [E] Sleep | [Shift + E] Lie Down", log);
        // Only the text before the first '.' of each message is compared, so a second sentence in
        // a message does not break the test.
        Assert.Equal(new[] { "Blocked", "Stop and unhitch the wagon before sleeping", "The bed needs a roof", "You can only sleep at night",
            "You need a fire nearby to rest", "Good morning", "You are wet", "Enemies are nearby" }, Said(log).Select(l => l.Split('.')[0]));
        // Splitting at "), " drops the coordinates and keeps only the attachment state; the last
        // "me" runs after "tip", and standing is expected there.
        Assert.Equal(new[] { "attached to SleepAnchor", "attached to SleepAnchor, in bed, sleeping", "standing" }, Said(log, "Position ").Select(l => l.Split("), ")[1]));
    }

    [Fact]
    public void BoardingIntoTheCoveredShelter()
    {
        string log = Nomad(Board, "use", "me", Cover, "use", "show SwitchableRoofAndFrontHide", "me", "save", Cover, "use", "me", "tip", "go 0 0", Board, "use");
        // Game.After is given the first "me", which runs straight after boarding.
        Assert.Contains("(0.00, 2.38, 8.90), standing", Game.After(log, "me"));
        // Removing the fur coverings takes the cover to 0% and away from under a roof while the
        // comfort stays at 5; restoring them after the save brings 100% back.
        Assert.Equal(new[] { "100%, under a roof, comfort 5", "0%, no roof, comfort 5", "100%, under a roof, comfort 5" }, Said(log, "Cover "));
        // The hover action alternates, and only the verb before the first space is compared.
        Assert.Equal(new[] { "Remove", "Restore" }, Said(log, "You aim at RearRollCoverToggle: Fur Coverings | [E] ").Select(l => l.Split(' ')[0]));
        Assert.Contains("named SwitchableRoofAndFrontHide", log);
        // The cart was tipped earlier in the script, so this last boarding is refused.
        Assert.Contains("The wagon must be upright to climb aboard.", log);
    }

    [Fact]
    public void LanternsAndBannerKeepTheirState()
    {
        const string Rear = "aim LanternToggle_rear", Lamp = "show RearLanternSwingPivot", Sel = "aim BannerSelector", Ext = "show StarboardBannerExtension";
        string log = Nomad(Rear, "use", Lamp, "aim LanternToggle_interior", Sel, "use", "wait 0.3", Ext, "use", "save", "show InteriorLanternStand", Sel, "use", "wait 0.3", Sel, Ext, Rear, "use", Lamp);
        // The three shows print the LanternLight line in order; the last one runs after the save.
        Assert.Equal(new[] { "(light off)", "(light on)", "(light on)" }, Said(log, "  LanternLight "));
        Assert.Equal(new[] { "Off", "Off", "On" }, Said(log, "You aim at LanternToggle_").Select(l => l.Split(' ').Last()));
        // Each aim at the selector reports its banner, and only the first word of that report is
        // compared.
        Assert.Equal(new[] { "None", "Blue", "None" }, Said(log, "You aim at BannerSelector: Banner: ").Select(l => l.Split(' ')[0]));
        Assert.Contains("piece_banner01 [banner01_cloth", log);
    }

    [Fact]
    public void WorkbenchAndCartographyTable()
    {
        const string Read = "aim ReadSharedMap", Bench = "aim NomadWorkbench";
        string log = Nomad(Board, "use", Bench, "use", "close", Read, "use", "aim RecordDiscoveries", "use", "save", Board, "use", Read, "use", Cover, "use", Bench, "use", "show NomadWorkbench");
        foreach (string line in new[] { "Workbench | [E] Use", "[Crafting] Workbench open", "NativeWorkbenchArea", "Nomad cartography: hildir_maptable" }) Assert.Contains(line, log);
        // The messages come from the map-table uses in script order, and "Needs a roof" from the
        // workbench use once the cover is removed.
        Assert.Equal(new[] { "The map table holds no map yet", "Map recorded on the table", "Nothing new on the table", "Needs a roof" }, Said(log));
    }

    [Fact]
    public void ChestOpensAndSlotsShowAsCargo()
    {
        string log = Nomad("give Lantern 24", "aim wagon 3", "use", Put + 9, Chest, "use", Put + 1, "wait 0.3", "show NomadCargo_0", "show NomadCargo_1", "show NativeSpiceHanging0",
            Put + 2, "wait 0.3", "show NativeSpiceHanging3", Put + 21, "wait 0.3", "show NomadCargo_11");
        Assert.Equal("You aim at nothing.\n", Game.After(log, "aim wagon 3"));
        // The first put runs before the chest is opened, so nothing is moved.
        Assert.Equal(new[] { "0 Lantern", "1 Lantern", "2 Lantern", "21 Lantern" }, Said(log, "Moved "));
        foreach (string part in new[] { "NomadCargo_0", "NativeSpiceHanging3", "NomadCargo_11" }) Assert.StartsWith(part, Game.After(log, "show " + part));
        foreach (string part in new[] { "NomadCargo_1", "NativeSpiceHanging0" }) Assert.StartsWith("Nothing named", Game.After(log, "show " + part));
    }
}

// The engine's part: a moving wagon, a player brushing past, a second player.
[Collection("InProcess")]
public class CabinInProcessTests : IDisposable
{
    readonly InProcessWorld world;
    Transform wagon;
    public CabinInProcessTests(InProcessWorld w) => world = w;
    static Player Me => Player.m_localPlayer;
    Transform Part(string name) => wagon.GetComponentsInChildren<Transform>().First(t => t.name == name);
    /// <summary>
    /// The angle in degrees between the part's local rotation and identity, so 0 means the part is
    /// at rest.
    /// </summary>
    float Swing(string part) => Quaternion.Angle(Quaternion.identity, Part(part).localRotation);

    // A boarded Nomad Wagon at (x, 0, 0), away from others; removed after.
    void BoardAt(float x) => wagon = world.PlaceAt(x, Game.Nomad("aim RearBoarding", "use")).transform;

    /// <summary>
    /// Every test sets wagon first, either through BoardAt or PlaceAt.
    /// </summary>
    public void Dispose() => world.Remove(wagon.gameObject);

    // The largest swing of a part and the rear lantern together while the command runs; step runs before each frame.
    float Swings(string part, Action step, string command)
    {
        float most = 0;
        // Taking the smaller of the two swings means that most only grows on frames where the part
        // and the rear lantern swing together.
        Action frame = () => { step?.Invoke(); most = Mathf.Max(most, Mathf.Min(Swing(part), Swing("RearLanternSwingPivot"))); };
        Engine.BeforeFixedUpdate += frame;
        // The hook comes off in finally, so a failing command does not leave it running in later
        // tests of the shared world.
        try { world.Play(command); } finally { Engine.BeforeFixedUpdate -= frame; }
        return most;
    }

    [Fact]
    public void MovingWagonCarriesThePlayerAndSwings()
    {
        BoardAt(-300);
        Rigidbody body = wagon.GetComponent<Rigidbody>();
        Vector3 seat = wagon.InverseTransformPoint(Me.transform.position);
        // The step adds 4 m/s² along forward and moves the transform by the velocity itself; over
        // about 1 s of frames, the speed reaches about 4 m/s and the distance covered is about
        // ½·4·1² = 2 m, which the z > 1.5 check relies on.
        float swing = Swings("CargoMotion3Pivot", () => { body.linearVelocity += wagon.forward * 4 * Time.fixedDeltaTime; wagon.position += body.linearVelocity * Time.fixedDeltaTime; }, "wait 1");
        // Halts the wagon so that it does not keep moving in the shared world.
        body.linearVelocity = Vector3.zero;
        Assert.True(wagon.position.z > 1.5f && swing > 5);
        // Compares the player's position in the wagon's own frame before and after the movement;
        // it must drift by less than 0.1 m.
        Assert.True((wagon.InverseTransformPoint(Me.transform.position) - seat).magnitude < .1f);
        Assert.NotNull(Me.GetComponent(InProcessWorld.Mod("NomadFooting")));
    }

    [Fact]
    public void BrushingPastSetsRollAndLanternSwinging()
    {
        BoardAt(-360);
        // Puts the player 1 m to the side of the wagon's centre line, so that the walk to z 6
        // passes close by the rear roll.
        Me.transform.position = new Vector3(-359, 2.38f, 2.9f);
        Assert.True(Swings("DanglingRearHideRollPivot", null, "go -359 6") > 3);
    }

    [Fact]
    public void ChestCopiedAlongAnAxisFitsItsClosedShape()
    {
        wagon = world.PlaceAt(-480, Game.Nomad()).transform;
        // Invoke binds these values by position, so their count and order must match TryCopy's
        // parameters exactly.
        object[] args = { wagon, "AxisChest", ZNetScene.instance.GetPrefab("piece_chest_wood"), Vector3.up * 5, Vector3.one, Vector3.zero, false, null, false, 0, -1, true, false, null, false };
        var chest = (GameObject)InProcessWorld.Mod("ExpeditionDonors").GetMethod("TryCopy", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        // Merges the world bounds of every renderer in the copy into a single box.
        Bounds shown = chest.GetComponentsInChildren<MeshRenderer>().Select(r => r.bounds).Aggregate((a, b) => { a.Encapsulate(b.min); a.Encapsulate(b.max); return a; });
        // The copy must fill a 1 × 1 × 1 box centred 5 m above the wagon's origin, within 0.01.
        Assert.True((shown.size - Vector3.one).magnitude < .01f && (shown.center - wagon.TransformPoint(Vector3.up * 5)).magnitude < .01f, shown.ToString());
    }

    [Fact]
    public void OccupiedBedIsRefused()
    {
        BoardAt(-420);
        var other = WorldStart.Spawn("Player", wagon.position, Quaternion.identity).GetComponent<Player>();
        // Attaches the second player to the bed's anchor so that the bed is taken before the local
        // player uses it.
        other.AttachStart(Part("SleepAnchor"), wagon.gameObject, true, true, false, "attach_bed", Vector3.zero);
        // The extra player is destroyed in finally, so a failed assertion does not leave it in the
        // shared world.
        try { Assert.Contains("Bed is occupied.", world.Play("aim TravelBedAccess", "use alt")); }
        finally { ZNetScene.instance.Destroy(other.gameObject); }
    }
}
