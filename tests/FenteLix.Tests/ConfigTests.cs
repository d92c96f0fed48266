/*
 * Checks that each module's settings survive WriteConfig followed by ReadConfig. Every module gets
 * values that the test sets explicitly, goes through RoundTrip, and is compared field by field
 * with the restored copy.
 */
using System.Xml;
using Xunit;
using Zcu.Mve.Core;

namespace FenteLix.Tests
{
    public class ConfigTests
    {
        /// <summary>Saves the module's settings through WriteConfig and hands them to a new module's ReadConfig.</summary>
        static T RoundTrip<T>(T module) where T : Module, new()
        {
            // The element belongs to a new document and is never attached to it; WriteConfig only
            // has to fill it.
            XmlElement config = new XmlDocument().CreateElement("module");
            module.WriteConfig(config);
            // The restored module is built with its parameterless constructor and gets its
            // settings only through ReadConfig. So a setting that WriteConfig drops comes back as
            // that constructor's value.
            T restored = new T();
            restored.ReadConfig(config);
            return restored;
        }

        [Fact]
        public void EachModuleRestoresItsSettings()
        {
            VolumetricLoader loader = RoundTrip(new VolumetricLoader { FileName = "a.vol", Reload = true });
            // Tuples compare all restored settings in one assertion and show every mismatch
            // together.
            Assert.Equal(("a.vol", true), (loader.FileName, loader.Reload));

            Slicer slicer = RoundTrip(new Slicer { Plane = CoordinatePlane.YZ, ValueAttrName = "v", TriangleAttrName = "t", DebugMode = true });
            Assert.Equal((CoordinatePlane.YZ, "v", "t", true), (slicer.Plane, slicer.ValueAttrName, slicer.TriangleAttrName, slicer.DebugMode));

            PointExtractor extractor = RoundTrip(new PointExtractor { StepOfSelection = 3, ValueAttrName = "v" });
            Assert.Equal((3, "v"), (extractor.StepOfSelection, extractor.ValueAttrName));

            PointReader reader = RoundTrip(new PointReader { FileName = "p.txt", Reload = true, ValueAttrName = "v" });
            Assert.Equal(("p.txt", true, "v"), (reader.FileName, reader.Reload, reader.ValueAttrName));

            Assert.Equal("n", RoundTrip(new DelaunayTetrahedralization { NeighAttName = "n" }).NeighAttName);
            Assert.False(RoundTrip(new TetrahedraValidator { PrintData = false }).PrintData);
        }
    }
}
