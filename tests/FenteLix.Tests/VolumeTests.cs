/*
 * Tests a volume pipeline. A loader reads a volume file into VolData, a slicer cuts one coordinate
 * plane into a TriangleMesh, and a point extractor samples voxels into an UnstrGrid. VolData
 * itself is also tested for points, consistency, deep copies and its XML form. Every volume is
 * filled from F, so the expected value of any voxel follows from its indices. Modules are driven
 * through the statically imported Host helpers Feed, Link, Execute and Output, and output objects
 * are compared by identity to see whether a module recomputed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;
using Zcu.Mve.Numerics;
using Zcu.Mve.Strings;
using Zcu.Mve.Visualization;
using static FenteLix.Tests.Host;

namespace FenteLix.Tests
{
    public class VolumeTests
    {
        /// <summary>
        /// The coefficients 1, 10 and 50 keep values distinct while x and y stay below 4, for
        /// example F(2, 3, 1) = 2 + 30 + 50 = 82. Because F is linear, interpolating between two
        /// layers gives exactly F at the fractional coordinate.
        /// </summary>
        static int F(int x, int y, int z) => x + 10 * y + 50 * z;

        static void AssertHoldsF(VolData vd, int rx, int ry, int rz)
        {
            // The resolution is checked first so that the loop bounds below match the volume being
            // read.
            Assert.Equal(new[] { rx, ry, rz }, new[] { vd.ResolutionX, vd.ResolutionY, vd.ResolutionZ });
            for (int x = 0; x < rx; x++)
                for (int y = 0; y < ry; y++)
                    for (int z = 0; z < rz; z++)
                        Assert.Equal(F(x, y, z), vd.Voxels[x, y, z]);
        }

        static VolData MakeVolume(int rx, int ry, int rz)
        {
            VolData vd = new VolData(rx, ry, rz);
            for (int x = 0; x < rx; x++)
                for (int y = 0; y < ry; y++)
                    for (int z = 0; z < rz; z++)
                        vd.Voxels[x, y, z] = F(x, y, z);
            return vd;
        }

        [Fact]
        public void LoaderReadsVolumeFromFileNameAndFromFilePort()
        {
            string file = WriteVolume(3, 4, 2, F);
            VolumetricLoader configured = new VolumetricLoader { FileName = file };
            Execute(configured);
            AssertHoldsF((VolData)Output(configured), 3, 4, 2);

            // FileName names a file that is not there, so success can only come from the port
            // value fed next; the last assert shows the loader writes that port value back into
            // FileName.
            VolumetricLoader linked = new VolumetricLoader { FileName = "missing.vol" };
            Feed(linked, "file", new MveString(file));
            Execute(linked);
            AssertHoldsF((VolData)Output(linked), 3, 4, 2);
            Assert.Equal(file, linked.FileName);
        }

        [Fact]
        public void LoaderSkipsHeaderBeyondTheSixIntegers()
        {
            // A header length of 40 is longer than the six integers the test name refers to, so
            // the loader must skip the extra header bytes before reading voxels.
            VolumetricLoader loader = new VolumetricLoader { FileName = WriteVolume(2, 2, 2, F, headerLength: 40) };
            Execute(loader);
            AssertHoldsF((VolData)Output(loader), 2, 2, 2);
        }

        [Fact]
        public void LoaderRereadsUnchangedFilePortOnlyWithReload()
        {
            string file = WriteVolume(2, 2, 2, F);
            VolumetricLoader loader = new VolumetricLoader();
            Feed(loader, "file", new MveString(file));
            Execute(loader);
            var first = Output(loader);
            // A second run with the same port value and no Reload must keep the very same output
            // object.
            Execute(loader);
            Assert.Same(first, Output(loader));

            // The file is written anew between runs, which needs the loader to have closed it.
            File.Copy(WriteVolume(3, 2, 2, F), file, true);
            // Reload forces the unchanged port value to be read again.
            loader.Reload = true;
            Execute(loader);
            AssertHoldsF((VolData)Output(loader), 3, 2, 2);
        }

        /// <summary>
        /// Each row gives the plane, the position in voxel layers and the slice resolution along
        /// its two axes. For the 3x4x3 volume these are x by y for XY, x by z for XZ, and y by z
        /// for YZ.
        /// </summary>
        [Theory]
        [InlineData("XY", 0.25, 3, 4)]
        [InlineData("XZ", 1.5, 3, 3)]
        [InlineData("YZ", 0.75, 4, 3)]
        public void SlicerInterpolatesBetweenTwoLayers(string plane, double position, int r1, int r2)
        {
            VolumetricLoader loader = new VolumetricLoader { FileName = WriteVolume(3, 4, 3, F) };
            Slicer slicer = new Slicer { Plane = (CoordinatePlane)Enum.Parse(typeof(CoordinatePlane), plane) };
            Link(loader, "output", slicer, "input");
            Feed(slicer, "position", new Scalar(position));
            Execute(loader);
            Execute(slicer);

            TriangleMesh mesh = (TriangleMesh)Output(slicer);
            UniformDataArray values = mesh.GetPointAttrs("Values");
            Assert.Equal(r1 * r2, mesh.Points.Count);
            Assert.Equal((r1 - 1) * (r2 - 1) * 2, mesh.GetCells("Triangles").Count);
            // Points are laid out row by row with r2 per row, so the first triangle joins indices
            // 1, 0 and r2 + 1; for XY, with r2 = 4, that is [1, 0, 5].
            Assert.Equal("Triangle [1, 0, " + (r2 + 1) + "]", mesh.GetCells("Triangles")[0].ToString());
            for (int i = 0; i < r1 * r2; i++)
            {
                // Point i sits at row a = i / r2 and column b = i % r2 in slice coordinates with a
                // zero third coordinate; for XY, i = 5 gives a = 1, b = 1.
                int a = i / r2, b = i % r2;
                Assert.Equal("Point3D [" + a + ", " + b + ", 0]", mesh.Points[i].ToString());
                // For XY at 0.25 with a = 1, b = 1, the expected value is 1 + 10 + 12.5 = 23.5.
                double expected = plane == "XY" ? a + 10 * b + 50 * position
                    : plane == "XZ" ? a + 10 * position + 50 * b
                    : position + 10 * a + 50 * b;
                Assert.Equal(expected, (double)(Scalar)values[i], 9);
            }
        }

        [Theory]
        [InlineData(-0.5)]
        [InlineData(1.5)]
        public void SlicerGivesBlankMeshOutsideTheVolume(double position)
        {
            Slicer slicer = new Slicer();
            Feed(slicer, "input", MakeVolume(3, 3, 3));
            Feed(slicer, "position", new Scalar(position));
            Assert.Contains("Blank slice", Execute(slicer));
            TriangleMesh mesh = (TriangleMesh)Output(slicer);
            // A blank slice has null Points but an empty, non-null Cells collection.
            Assert.Null(mesh.Points);
            Assert.Empty(mesh.Cells);
        }

        [Fact]
        public void SlicerRecomputesOnlyWhenInputsOrSettingsChange()
        {
            Slicer slicer = new Slicer();
            Feed(slicer, "input", MakeVolume(3, 3, 3));
            Feed(slicer, "position", new Scalar(1));
            Execute(slicer);
            var first = Output(slicer);
            Execute(slicer);
            Assert.Same(first, Output(slicer));

            // Only the plane changes here; input and position stay the same, yet a new output is
            // expected.
            slicer.Plane = CoordinatePlane.YZ;
            Execute(slicer);
            Assert.NotSame(first, Output(slicer));
        }

        [Fact]
        public void PointExtractorTakesEverySecondVoxelInWorldCoordinates()
        {
            // World coordinates are start + step * index, so x index 2 maps to 10 + 0.5 * 2 = 11
            // and z index 2 maps to 4. Y keeps the defaults of start 0 and step 1.
            VolData vd = MakeVolume(3, 3, 3);
            vd.StartX = 10;
            vd.StepX = 0.5;
            vd.StepZ = 2;
            PointExtractor extractor = new PointExtractor { StepOfSelection = 2 };
            Feed(extractor, "input", vd);
            Execute(extractor);

            UnstrGrid grid = (UnstrGrid)Output(extractor);
            // A selection step of 2 over three voxels keeps indices 0 and 2 on each axis, which
            // gives eight points in the order x outer, then y, then z.
            var expected = from x in new[] { 0, 2 } from y in new[] { 0, 2 } from z in new[] { 0, 2 } select new { x, y, z };
            Assert.Equal(expected.Select(p => "Point3D [" + (10 + 0.5 * p.x) + ", " + p.y + ", " + 2 * p.z + "]"),
                grid.Points.Cast<object>().Select(p => p.ToString()));
            Assert.Equal(expected.Select(p => (double)F(p.x, p.y, p.z)),
                grid.GetPointAttrs("Values").Cast<Scalar>().Select(s => (double)s));
        }

        [Fact]
        public void PointExtractorRefusesStepBelowOne()
        {
            // Assert.Throws needs exactly System.Exception, not a subclass.
            Assert.Throws<Exception>(() => new PointExtractor { StepOfSelection = 0 });
        }

        [Fact]
        public void VolDataGivesPointsChecksConsistenceAndCopiesDeeply()
        {
            VolData vd = MakeVolume(2, 3, 4);
            vd.StartX = 10;
            vd.StepX = 0.5;
            PointND p = vd.GetPoint(1, 2, 3);
            // The fourth component of the point is the voxel value: world x is 10 + 0.5 * 1 =
            // 10.5, and the value is F(1, 2, 3) = 171.
            Assert.Equal(new[] { 10.5, 2, 3, F(1, 2, 3) }, Enumerable.Range(0, 4).Select(i => p[i]));

            Assert.True(vd.CheckConsistence());
            Assert.False(new VolData().CheckConsistence());

            VolData copy = (VolData)vd.DeepCopy();
            // Changing the original after copying checks that the copy does not share the voxel
            // array; the next assert checks that start and step were carried over.
            vd.Voxels[1, 2, 3] = -1;
            Assert.Equal(F(1, 2, 3), copy.Voxels[1, 2, 3]);
            Assert.Equal(10.5, copy.GetPoint(1, 0, 0)[0]);

            // A 2x3x5 array no longer matches the 2x3x4 resolution.
            vd.Voxels = new double[2, 3, 5];
            Assert.False(vd.CheckConsistence());
        }

        static VolData Read(string xml)
        {
            XmlTextReader rd = new XmlTextReader(new StringReader(xml));
            // MoveToContent places the reader on the root element before ReadData begins.
            rd.MoveToContent();
            VolData vd = new VolData();
            vd.ReadData(rd);
            return vd;
        }

        [Fact]
        public void VolDataWriteThenReadGivesTheSameVolume()
        {
            VolData vd = MakeVolume(2, 3, 4);
            vd.StartY = -2.5;
            vd.StepZ = 0.5;
            vd.Voxels[1, 2, 3] = 0.25;
            // The culture is saved here and restored in finally, so the German culture does not
            // leak into other tests.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // A culture whose decimal separator is a comma, on the machine that saves and loads.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                StringWriter text = new StringWriter();
                XmlTextWriter wr = new XmlTextWriter(text) { Formatting = Formatting.Indented };
                // WriteData writes only child nodes, so they are wrapped in the data element that
                // Read expects as root.
                wr.WriteStartElement("data");
                vd.WriteData(wr);
                wr.WriteEndElement();

                VolData back = Read(text.ToString());
                Assert.Equal(new[] { 2, 3, 4 }, new[] { back.ResolutionX, back.ResolutionY, back.ResolutionZ });
                Assert.Equal(vd.Voxels.Cast<double>(), back.Voxels.Cast<double>());
                // Unset starts and steps keep their defaults of 0 and 1 through the round trip,
                // while -2.5 and 0.5 must survive a comma decimal separator.
                Assert.Equal(new double[] { 0, -2.5, 0, 1, 1, 0.5 }, new[] { back.StartX, back.StartY, back.StartZ, back.StepX, back.StepY, back.StepZ });
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("<data><voxels><v>1</v></voxels></data>", "Resolution must be defined before voxels.")]
        [InlineData("<data><resolution><x>1</x><y>1</y><z>2</z></resolution><voxels><v>1</v></voxels></data>", "Not enough of voxels defined in XML file.")]
        [InlineData("<data><resolution><x>1</x><y>1</y><z>1</z><w>1</w></resolution></data>", "Incorect node resolution - too many elements")]
        public void VolDataReadRefusesMalformedData(string xml, string message)
        {
            // The messages must match the thrown text character for character.
            Assert.Equal(message, Assert.Throws<Exception>(() => Read(xml)).Message);
        }
    }
}
