/*
 * Tests of weather, snow and materials on the wagons. Two Lazy logs each run one host game, and
 * several tests read from them. Cabin runs a Nomad through biome and cover changes. Carts runs a
 * hitched Cargo Wagon and a plain Cart in the mountains. Show cuts a log at a command's echo and
 * returns the next listing. WeatherTestsInProcess builds the Nomad from the plug-in's own prefab.
 * It records BepInEx log text and changes the graphics device type and the rug textures. Dispose
 * puts each of these back and destroys what was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace LoxWagon.Tests
{
    public class WeatherTests
    {
        /// <summary>
        /// Lazy runs the game once, at first use, for every test that reads it. A "show wagon"
        /// follows each change.
        /// </summary>
        static readonly Lazy<string> Cabin = new(() => new Game().Play(Game.Nomad("show wagon", "give Lantern 24", "aim RearChestInventory", "use", "put Lantern 24", "close",
            "biome Mountain", "show wagon", "aim RearRollCoverToggle", "use", "show wagon", "biome Meadows", "show wagon")));
        static readonly Lazy<string> Carts = new(() => new Game().Play(Game.Cargo("give IronNails 10", "give Wood 20", "aim LoxHitch", "use", "go 0 -10", "place Cart", "aim cart", "use", "biome Mountain", "show cart", "go 0 0", "show wagon")));
        /// <summary>
        /// The listing after "place Cart" is the plain Cart's. After any other command it is the
        /// wagon's.
        /// </summary>
        static string Show(string log, string after) => Game.After(log.Substring(log.IndexOf("> " + after + "\n")), after == "place Cart" ? "show cart" : "show wagon");
        static void Has(string text, params string[] parts) { foreach (string part in parts) Assert.Contains(part, text); }

        [Fact]
        public void SnowFallsOnExposedPartsAndInTheCabinOnlyWhenUncovered()
        {
            // covered: Mountain with the cover closed. open: after the roll cover is toggled. dry:
            // back in Meadows.
            string covered = Show(Cabin.Value, "biome Mountain"), open = Show(Cabin.Value, "aim RearRollCoverToggle"), dry = Show(Cabin.Value, "biome Meadows");
            Has(covered, "RaisedFrontBench [trader_wagon_NomadExposed", "_cover [Nomad_CargoStyleLoxFur_NomadExposed]", "WorkbenchTable [Nomad_NativeWorkbenchPlank_NomadSheltered]",
                "NomadSnow_Exposed [Nomad_SnowDusting");
            Assert.DoesNotContain("NomadSnow_Sheltered [", covered);
            Has(open, "WorkbenchTable [Nomad_NativeWorkbenchPlank_NomadExposed]", "NomadSnow_Sheltered [Nomad_SnowDusting", "ShieldWood_mesh [shield_wood_NomadSheltered");
            Assert.DoesNotContain("shield_wood_NomadExposed", open); // the shield stays clean
            Assert.DoesNotMatch("_NomadExposed|Nomad_SnowDusting", dry);
        }

        [Fact]
        public void WearRereadsAMovingWagonsBiomeButNotTheNomadsSnow()
        {
            // In the mountains the moved Cargo Wagon lists snow.
            Assert.Contains("\n  snow\n", Show(Carts.Value, "go 0 0"));
            // The plain Cart's listing there has no snow at all.
            Assert.DoesNotContain("snow", Show(Carts.Value, "place Cart"));
            // The Nomad in the mountains has no snow line in its listing.
            Assert.DoesNotContain("\n  snow\n", Show(Cabin.Value, "biome Mountain"));
        }

        [Fact]
        public void CabinSurfacesTakeTheGamesFurBarkPlanksAndRope()
        {
            Has(Cabin.Value, "Nomad bark atlas: wood_log", "Nomad banner piece_banner01: continuous cloth edge", "Nomad native materials ready");
            Has(Show(Cabin.Value, "place nomad"), "RearHideRoll [Nomad_CargoStyleLoxFur", "RearRollBeam [Nomad_NativeCoreWoodBark",
                "CabinFloorPlanks [Nomad_FloorAndDividerWood0", "RollSling0 [Nomad_NativeRope", "TravelBedFur [Nomad_NativeBedFur");
        }

        /// <summary>
        /// After quit, the host lists only the game's pieces and no locations. It reports two
        /// network prefabs destroyed and only the four beastsofburden patches left.
        /// </summary>
        [Fact]
        public void QuitUnloadsWagonsPatchesAndLocation() => Has(Game.After(Carts.Value, "quit"),
            "Hammer pieces: piece_workbench, piece_chest_wood, Cart\n", "Network prefabs destroyed: 2\n", "Loaded locations: none\n", "Harmony patches: beastsofburden x4\n");

        [Fact]
        public void BeastsOfBurdenStepsAsideOnlyForLoxWagonCarts()
        {
            // Only the single line that starts at "Patch runs:" is kept.
            string runs = Carts.Value.Substring(Carts.Value.IndexOf("Patch runs:")).Split('\n')[0];
            Has(runs, "Vagon_Update_Patch:Cart=", "Vagon_CanAttach_Patch:Cart=", "LateUpdate_Vagon_Patch:Cart=");
            // No valdelin_ prefab appears in the counts, so the other mod's patches ran only on
            // the plain Cart.
            Assert.DoesNotContain("valdelin_", runs);
        }
    }

    [Collection("InProcess")]
    public class WeatherTestsInProcess : IDisposable
    {
        /// <summary>
        /// Every object made by Nomad, the prefab included, is kept here for Dispose.
        /// </summary>
        readonly List<GameObject> made = new();
        readonly StringBuilder log = new();
        readonly Action<BepInEx.Logging.LogLevel, string, string> sink;
        /// <summary>
        /// The device type is saved, because the tests change it and Dispose puts it back.
        /// </summary>
        readonly GraphicsDeviceType device = SystemInfo.graphicsDeviceType;
        /// <summary>
        /// These are the game's rug_fur materials that use the Custom/Rug shader. Their textures
        /// are taken away and put back below.
        /// </summary>
        readonly Material[] rugs = Resources.FindObjectsOfTypeAll<Material>().Where(m => m.name == "rug_fur" && m.shader.name == "Custom/Rug").ToArray();
        readonly Texture[] furs;

        public WeatherTestsInProcess(InProcessWorld world)
        {
            furs = rugs.Select(m => m.mainTexture).ToArray();
            // The handler is kept in a field so Dispose can unsubscribe this exact delegate.
            BepInEx.Logging.Logger.LogEvent += sink = (_, _, text) => log.AppendLine(text);
        }

        public void Dispose()
        {
            BepInEx.Logging.Logger.LogEvent -= sink;
            SystemInfo.graphicsDeviceType = device;
            WorldControls.SetBiome("Meadows");
            for (int i = 0; i < rugs.Length; i++) rugs[i].mainTexture = furs[i];
            // An object with a valid ZNetView is destroyed through the network. Any other object
            // is destroyed at once.
            foreach (GameObject go in made) if (go.GetComponent<ZNetView>().IsValid()) go.GetComponent<ZNetView>().Destroy(); else Object.DestroyImmediate(go);
            // One frame lets the destruction finish before the next test.
            Engine.Frame();
        }

        static Material Mat(GameObject wagon, string part) => wagon.GetComponentsInChildren<Renderer>(true).First(r => r.name == part).sharedMaterial;

        // The mod's own Nomad prefab, and a wagon of it in the world
        GameObject Nomad(float seconds)
        {
            // CreatePrefab is called with the scene and true, and the prefab goes into made. The
            // copy's x uses the count after that Add. The first call puts it at x 320, and a
            // second call in the same test at 360.
            made.Add((GameObject)InProcessWorld.Mod("HaldorWagonPlugin").GetMethod("CreatePrefab", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { ZNetScene.instance, true }));
            made.Add(Object.Instantiate(made[^1], new Vector3(300 + 20 * made.Count, 0, 300), Quaternion.identity));
            made[^1].SetActive(true);
            // The world runs for the given seconds so the wagon's setup can run.
            Engine.Run(seconds);
            return made[^1];
        }

        [Fact]
        public void FurWaitsForTheRugAndNothingChangesWithoutAGraphicsDevice()
        {
            // With no graphics device, the fur stays unchanged and nothing is logged.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null; // a dedicated server
            Assert.DoesNotContain("Nomad_CargoStyleLoxFur", Mat(Nomad(5f), "RearHideRoll").name);
            Assert.DoesNotMatch("bark atlas|lox-rug|materials ready", log.ToString()); // left alone, no retry
            SystemInfo.graphicsDeviceType = device;
            // With the textures gone, the wagon made next has to wait for them.
            foreach (Material rug in rugs) rug.mainTexture = null; // the rug's texture is not loaded yet
            GameObject wagon = Nomad(1f);
            Assert.DoesNotContain("Nomad_CargoStyleLoxFur", Mat(wagon, "RearHideRoll").name);
            Assert.Contains("Nomad: waiting for native lox-rug materials", log.ToString());
            // Once the textures are back, four seconds are enough for the fur to be applied.
            for (int i = 0; i < rugs.Length; i++) rugs[i].mainTexture = furs[i];
            Engine.Run(4f);
            Assert.Contains("Nomad_CargoStyleLoxFur", Mat(wagon, "RearHideRoll").name);
        }

        [Fact]
        public void SnowCopiesSwitchOwnSnowOffPeltsTurnWhiteWearListStaysWhole()
        {
            // The biome is set before the wagon exists, so it is built in the mountains.
            WorldControls.SetBiome("Mountain");
            GameObject wagon = Nomad(1f);
            // The game's own Cart prefab takes snow in the mountains.
            Assert.Equal(1f, ZNetScene.instance.GetPrefab("Cart").GetComponentInChildren<MeshRenderer>(true).sharedMaterial.GetFloat("_AddSnow"));
            // No material on the wagon keeps the game's own snow: no _AddSnow, no _SnowCover and
            // no _ADDSNOW_ON keyword.
            foreach (Material m in wagon.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m != null))
                Assert.False(m.GetFloat("_AddSnow") + m.GetFloat("_SnowCover") > 0 || m.IsKeywordEnabled("_ADDSNOW_ON"), m.name);
            // The pelt's texture is swapped for a snow-covered one.
            Assert.Equal("Nomad_SnowOnPelt", Mat(wagon, "RearHideRoll").mainTexture.name);
            // Object.Destroy acts at the end of a frame, so the world runs 1.5 s before the list
            // is read.
            Object.Destroy(wagon.GetComponentsInChildren<Renderer>().First(r => r.name == "RollSling0").gameObject); // a part goes
            Engine.Run(1.5f);
            // The count of WearNTear's private m_renderers must match the mesh and skinned
            // renderers that remain, and the list must hold no null entries.
            var listed = (List<Renderer>)typeof(WearNTear).GetField("m_renderers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wagon.GetComponent<WearNTear>());
            Assert.Equal(wagon.GetComponentsInChildren<Renderer>(true).Count(r => r is MeshRenderer || r is SkinnedMeshRenderer), listed.Count);
            Assert.True(listed.All(r => r != null));
        }
    }
}
