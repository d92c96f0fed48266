/*
 * Tests PointReader and TetrahedraValidator on small hand-written input. The reader tests give it
 * a text file and check the parsed points, values and exact error messages. The validator tests
 * use HandMade to build an UnstrGrid with six fixed points and chosen tetrahedra and neighbour
 * vectors. Validate feeds that grid to a validator and returns its printed text, which is checked
 * for specific reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zcu.Mve.Numerics;
using Zcu.Mve.Strings;
using Zcu.Mve.Visualization;
using static FenteLix.Tests.Host;

namespace FenteLix.Tests
{
    public class PointTests
    {
        [Fact]
        public void PointReaderReadsPointsAndValuesFromFilePort()
        {
            PointReader reader = new PointReader();
            // The file name comes through the "file" in-port as an MveString instead of FileName.
            // The second point's double space shows that runs of whitespace separate the
            // coordinates.
            Feed(reader, "file", new MveString(WriteText("3", "0 0 0", "1.5  -2 3", "4 5 6.25", "3", "1", "2.5", "-3")));
            Execute(reader);

            UnstrGrid grid = (UnstrGrid)Output(reader);
            Assert.Equal(new[] { "Point3D [0, 0, 0]", "Point3D [1.5, -2, 3]", "Point3D [4, 5, 6.25]" },
                grid.Points.Cast<object>().Select(p => p.ToString()));
            Assert.Equal(new[] { 1, 2.5, -3 }, grid.GetPointAttrs("Values").Cast<Scalar>().Select(s => (double)s));
        }

        [Theory]
        [InlineData("Input file: incorrect format of the number of the points on the first line.", "two")]
        [InlineData("Input file: There is something wrong in an input point number 1.", "2", "0 0 0", "1 1")]
        [InlineData("Input file: There is something wrong in an input point number 0.", "1", "0 0 0", "1")]
        public void PointReaderReportsMalformedFile(string message, params string[] lines)
        {
            PointReader reader = new PointReader { FileName = WriteText(lines) };
            // Assert.Throws needs the exact type Exception, so a subclass thrown by the reader
            // fails the test.
            Assert.Equal(message, Assert.Throws<Exception>(() => reader.Execute()).Message);
        }

        /// <summary>Points 0..3 span a unit corner tetrahedron, point 4 lies beyond its face (1, 2, 3),
        /// point 5 beyond point 4.</summary>
        static UnstrGrid HandMade(Tetrahedron[] tetrahedra, params double[][] neighbours)
        {
            UnstrGrid grid = new UnstrGrid();
            double[][] coordinates = { new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 }, new double[] { 1, 1, 1 }, new double[] { 2, 2, 2 } };
            grid.Points = Array(typeof(Point3D), coordinates.Select(c => new Point3D(c[0], c[1], c[2])));
            grid.AddCells("Tetrahedrons", Array(typeof(Tetrahedron), tetrahedra));
            grid.AddCellAttrs("Tetrahedrons", "Neighbors", Array(typeof(VectorND), neighbours.Select(n => new VectorND(n))));
            return grid;
        }

        /// <summary>
        /// Both tetrahedra share the face (1, 2, 3), which lies opposite vertex slot 0 in each. So
        /// slot 0 of each neighbour vector names the other tetrahedron.
        /// </summary>
        static readonly Tetrahedron[] Two = { new Tetrahedron(0, 1, 2, 3), new Tetrahedron(4, 1, 2, 3) };

        static UniformDataArray Array(Type type, IEnumerable<object> items)
        {
            object[] all = items.ToArray();
            UniformDataArray array = new UniformDataArray(type, all.Length);
            for (int i = 0; i < all.Length; i++) array[i] = all[i];
            return array;
        }

        static string Validate(UnstrGrid grid)
        {
            TetrahedraValidator validator = new TetrahedraValidator();
            Feed(validator, "input", grid);
            return Execute(validator);
        }

        [Fact]
        public void ValidatorAcceptsTwoTetrahedraSharingAFaceAndReportsABrokenLink()
        {
            // The two mutual links pass. Clearing slot 0 of the second tetrahedron leaves the
            // first tetrahedron's link unreturned.
            string output = Validate(HandMade(Two, new double[] { 1, -1, -1, -1 }, new double[] { 0, -1, -1, -1 }));
            Assert.Contains("Tetrahedrons 2", output);
            Assert.Contains("Validation finished with no errors.", output);

            output = Validate(HandMade(Two, new double[] { 1, -1, -1, -1 }, new double[] { -1, -1, -1, -1 }));
            Assert.Contains("Tetrahedron 0 (Tetrahedron [0, 1, 2, 3]) has a neighbor 1 (Tetrahedron [4, 1, 2, 3]) which does not point back", output);
            Assert.Contains("Validation finished with errors found !!!", output);
        }
    
        [Fact]
        public void ValidatorReportsAFaceOfThreeTetrahedraAndAHole()
        {
            // The third tetrahedron also uses face (1, 2, 3), so three tetrahedra meet on one
            // face.
            Tetrahedron[] three = { Two[0], Two[1], new Tetrahedron(5, 1, 2, 3) };
            string output = Validate(HandMade(three, new double[] { 1, -1, -1, -1 }, new double[] { 0, -1, -1, -1 }, new double[] { -1, -1, -1, -1 }));
            Assert.Contains("Its triangle Triangle [1, 2, 3] is triangle of more than 2 tetrahedrons.", output);

            // Neither tetrahedron records the other across the shared face, so the validator
            // reports a missing neighbour, a hole, opposite point 0.
            output = Validate(HandMade(Two, new double[] { -1, -1, -1, -1 }, new double[] { -1, -1, -1, -1 }));
            Assert.Contains("There is a hole in the tetrahedron mesh. Tetrahedron 0 (Tetrahedron [0, 1, 2, 3]) misses a neighbor opposite to a point 0", output);
            Assert.Contains("Validation finished with errors found !!!", output);
        }
    }
}
