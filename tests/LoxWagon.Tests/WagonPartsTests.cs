/*
 * Checks how the wagons are built. Parts and seats are read from the "show wagon" listings of host
 * runs. The Nomad geometry reader is called directly through reflection, on the plug-in assembly
 * and its embedded resource.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace LoxWagon.Tests
{
    public class WagonPartsTests
    {
        [Fact]
        public void RearSeatSitsThePlayerOnTheWagonAndWalkingStandsThemUp()
        {
            // Game.Cargo places the wagon. The player sits on RearSeat, then walks to (3, 0), and
            // "me" reports the state each time.
            string log = new Game().Play(Game.Cargo("show wagon", "aim RearSeat", "use", "me", "go 3 0", "me"));
            string parts = Game.After(log, "show wagon");
            foreach (string seat in new[] { "FrontSeatLeft", "FrontSeatRight", "RearSeat", "RaisedFrontBench" }) Assert.Contains(seat, parts);
            Assert.Contains("You aim at RearSeat", Game.After(log, "aim RearSeat"));
            Assert.Contains("attached to SeatAnchor", Game.After(log, "me"));
            // Index 1 is the second "me", after the walk.
            Assert.Contains("standing", Game.Outputs(log, "me")[1]);
            Assert.DoesNotContain("Raised bench unavailable", log);
            Assert.DoesNotContain("Canvas unavailable", log);
        }

        [Fact]
        public void NomadWagonBuildsItsCabinFromTheEmbeddedGeometryWithoutTheRearSeat()
        {
            string log = new Game().Play(Game.Nomad("show wagon"));
            string parts = Game.After(log, "show wagon");
            foreach (string part in new[] { "TravelBedAccess", "SleepAnchor", "RearBoarding", "LanternToggle_rear", "LanternToggle_interior", "BannerSelector",
                "RearRollCoverToggle", "RearChestInventory", "NomadWorkbench", "NomadCartographyTable", "CabinFloor" })
                Assert.Contains(part, parts);
            Assert.DoesNotContain("RearSeat", parts);
            Assert.DoesNotContain("Embedded Nomad geometry is missing", log);
            Assert.DoesNotContain("Nomad Wagon prefab construction failed", log);
        }

        /// <summary>
        /// An assembly named LoxWagon that is already loaded is reused. Otherwise it is loaded from
        /// the built plug-ins folder.
        /// </summary>
        static readonly Assembly Plugin = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LoxWagon")
            ?? Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "LoxWagon.dll"));

        /// <summary>
        /// This calls the non-public static NomadResource.ReadLayout with a reader over the bytes
        /// and the Slots array of NomadCargoProgression. The reflection wrapper is removed from any
        /// exception, so Assert.Throws sees the reader's own exception type.
        /// </summary>
        static object ReadLayout(byte[] data)
        {
            MethodInfo read = Plugin.GetType("HaldorWagonMod.NomadResource", true).GetMethod("ReadLayout", BindingFlags.Static | BindingFlags.NonPublic);
            var slots = (int[])Plugin.GetType("HaldorWagonMod.NomadCargoProgression", true).GetField("Slots", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            using var reader = new BinaryReader(new MemoryStream(data));
            try { return read.Invoke(null, new object[] { reader, slots }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        [Fact]
        public void GeometryReaderTakesTheShippedLayoutAndRejectsATruncatedCopy()
        {
            byte[] shipped;
            // The embedded resource is copied whole into a byte array.
            using (Stream stream = Plugin.GetManifestResourceStream("LoxWagon.NomadGeometry"))
            using (var copy = new MemoryStream()) { stream.CopyTo(copy); shipped = copy.ToArray(); }
            object layout = ReadLayout(shipped);
            Assert.Equal(12, ((Array)layout.GetType().GetField("stages").GetValue(layout)).Length);
            Assert.Equal(3, ((Array)layout.GetType().GetField("herbs").GetValue(layout)).Length);

            // The copy keeps only the first 2000 bytes, and the reader rejects it as truncated.
            var error = Assert.Throws<InvalidDataException>(() => ReadLayout(shipped.AsSpan(0, 2000).ToArray()));
            Assert.Contains("truncated", error.Message);
        }
    }
}
