/*
 * Runs the host on new game folders to check start-up and config. The first test reads the
 * plug-in's loading, registration and recipe lines from the log, and the hammer requirements
 * listed by "pieces". The second runs the same folder twice. It edits the written config between
 * the runs and checks what the plug-in keeps and what it drops.
 */
using System.IO;
using Xunit;

namespace LoxWagon.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChainloaderLoadsThePluginAndBothWagonsAreRegisteredWithTheirRecipes()
        {
            // Nothing is given first, so each requirement shows 0 of its count.
            string log = new Game().Play("pieces");
            Assert.Contains("[Info:LoxWagon] LoxWagon 0.11.2 loading", log);
            Assert.Contains("Network prefab registered: Cargo Wagon (valdelin_LoxWagon)", log);
            Assert.Contains("Network prefab registered: Nomad Wagon (valdelin_ExpeditionWagon)", log);
            Assert.Contains("Hammer recipe registered: Cargo Wagon (valdelin_LoxWagon)", log);
            Assert.Contains("Hammer recipe registered: Nomad Wagon (valdelin_ExpeditionWagon)", log);
            Assert.Contains("Expanded recipe display slots to 6", log);
            Assert.DoesNotContain("[Error:", log);
            string pieces = Game.After(log, "pieces");
            Assert.Contains("- valdelin_LoxWagon: Cargo Wagon", pieces);
            // The first six match CargoMaterials and the last six NomadMaterials.
            foreach (string requirement in new[] { "Fine wood 0/80", "Core wood 0/30", "Iron nails 0/80", "Barrel hoops 0/4", "Lox pelt 0/16", "Linen thread 0/8",
                "Fine wood 0/120", "Core wood 0/80", "Iron nails 0/160", "Barrel hoops 0/8", "Lox pelt 0/24", "Linen thread 0/24" })
                Assert.Contains(requirement, pieces);
        }

        [Fact]
        public void ConfigKeepsEditedValuesAndDropsOrphanedDiagnostics()
        {
            var game = new Game();
            // With no commands there is only the added quit. The run still writes the config with
            // its defaults.
            game.Play();
            string config = File.ReadAllText(game.ConfigFile);
            Assert.Contains("AllowHumanPulling = false", config);
            Assert.Contains("BaseChassisMass = 65", config);
            Assert.Contains("CargoMassScale = 0.3", config);
            Assert.Contains("FloatOnWater = true", config);

            // A known value is changed, and a section the plug-in does not define is added, before
            // the second run on the same folder.
            File.WriteAllText(game.ConfigFile, config.Replace("BaseChassisMass = 65", "BaseChassisMass = 90") + "\n[Diagnostics]\nHumanPullTest = true\n");
            string log = game.Play();
            config = File.ReadAllText(game.ConfigFile);
            // The log shows the edited value was loaded, not the default.
            Assert.Contains("BaseChassisMass=90", log);
            Assert.Contains("BaseChassisMass = 90", config);
            Assert.DoesNotContain("HumanPullTest", config);
        }
    }
}
