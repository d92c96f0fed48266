/*
 * Tests DelaunayTetrahedralization through the chain PointReader, DelaunayTetrahedralization,
 * TetrahedraValidator that ReadTetrahedralizeValidate wires like a host. Point sets go through
 * PointsFile into the reader's text format. The tests check that the tetrahedra use every point,
 * fill the convex hull's volume, have mutual neighbour links across shared faces, and pass the
 * validator. Sets spanning no volume must give empty cell arrays.
 */
using System;
using System.Linq;
using Xunit;
using Zcu.Mve.Visualization;
using static FenteLix.Tests.Host;

namespace FenteLix.Tests
{
    public class DelaunayTests
    {
        /// <summary>
        /// The first four points span a corner tetrahedron with legs of 4, so its volume is 4*4*4/6
        /// = 64/6. The other three have coordinate sums of 3, 2.4 and 2.6, all below 4, so they lie
        /// inside it and the hull stays that tetrahedron.
        /// </summary>
        static readonly string[] GeneralPosition = { "0 0 0", "4 0 0", "0 4 0", "0 0 4", "1 1 1", "0.5 1.2 0.7", "1.3 0.4 0.9" };
        /// <summary>
        /// Twenty-seven integer points with coordinates 0 to 2 fill a 2 x 2 x 2 cube of volume 8.
        /// Many of them lie on common spheres and planes.
        /// </summary>
        static readonly string[] Grid3x3x3 = (from x in Enumerable.Range(0, 3) from y in Enumerable.Range(0, 3) from z in Enumerable.Range(0, 3)
                                              select x + " " + y + " " + z).ToArray();

        /// <summary>
        /// The reader's format is the point count, one line per point, the count again, then one
        /// value line per point. Here each value is the point's index, so two points give "2", p0,
        /// p1, "2", "0", "1".
        /// </summary>
        static string PointsFile(string[] points) =>
            WriteText(new[] { points.Length.ToString() }.Concat(points).Concat(new[] { points.Length.ToString() }).Concat(points.Select((p, i) => i.ToString())).ToArray());

        /// <summary>
        /// A tetrahedron's volume is |det| / 6 of its three edge vectors from V1. The unit corner
        /// tetrahedron gives 1 / 6.
        /// </summary>
        static double Volume(UniformDataArray points, Tetrahedron t)
        {
            Point3D[] v = new[] { t.V1, t.V2, t.V3, t.V4 }.Select(i => (Point3D)points[i]).ToArray();
            double[,] m = new double[3, 3];
            for (int r = 0; r < 3; r++)
            {
                m[r, 0] = v[r + 1].X - v[0].X;
                m[r, 1] = v[r + 1].Y - v[0].Y;
                m[r, 2] = v[r + 1].Z - v[0].Z;
            }
            return Math.Abs(TetrahedraValidator.Determinant(m)) / 6;
        }

        /// <summary>Runs PointReader, DelaunayTetrahedralization and TetrahedraValidator, linked as a host
        /// links them, on the points; returns the reader's grid, the tetrahedralized grid and what the
        /// validator printed.</summary>
        static (UnstrGrid read, UnstrGrid grid, string output) ReadTetrahedralizeValidate(string[] points)
        {
            PointReader reader = new PointReader { FileName = PointsFile(points) };
            DelaunayTetrahedralization delaunay = new DelaunayTetrahedralization();
            TetrahedraValidator validator = new TetrahedraValidator { PrintData = false };
            Link(reader, "output", delaunay, "input");
            Link(delaunay, "output", validator, "input");
            // Each module reads its predecessor's out-port, so the three run in chain order.
            Execute(reader);
            Execute(delaunay);
            string output = Execute(validator);
            return ((UnstrGrid)Output(reader), (UnstrGrid)Output(delaunay), output);
        }

        [Theory]
        [InlineData(nameof(GeneralPosition), 64.0 / 6)]
        [InlineData(nameof(Grid3x3x3), 8.0)]
        public void ReaderDelaunayValidatorBuildConsistentTetrahedra(string pointSet, double hullVolume)
        {
            string[] points = pointSet == nameof(GeneralPosition) ? GeneralPosition : Grid3x3x3;
            var (read, grid, output) = ReadTetrahedralizeValidate(points);
            Tetrahedron[] tetras = grid.GetCells("Tetrahedrons").Cast<Tetrahedron>().ToArray();
            int[][] cells = tetras.Select(t => new[] { t.V1, t.V2, t.V3, t.V4 }).ToArray();
            double[][] neighbours = grid.GetCellAttrs("Tetrahedrons", "Neighbors").Cast<Zcu.Mve.Numerics.VectorND>().Select(v => v.Values).ToArray();
            Assert.Equal(cells.Length, neighbours.Length);
            // The sorted distinct vertex indices must be exactly 0 .. n-1: no point is left out
            // and none is invented.
            Assert.Equal(Enumerable.Range(0, points.Length), cells.SelectMany(c => c).Distinct().OrderBy(i => i));
            // Equal to nine decimal places; the volumes add up to the hull volume only if the
            // tetrahedra cover the hull without overlap.
            Assert.Equal(hullVolume, tetras.Sum(t => Volume(grid.Points, t)), 9);
            for (int i = 0; i < cells.Length; i++)
                for (int j = 0; j < 4; j++)
                {
                    int n = (int)neighbours[i][j];
                    // NONBR in a slot marks a face on the hull with nothing behind it.
                    if (n == DelaunayTetrahedralization.NONBR) continue;
                    // Links must be mutual: the neighbour lists this tetrahedron somewhere among
                    // its own neighbours.
                    Assert.Contains(i, neighbours[n].Select(v => (int)v));
                    // The neighbour in slot j shares the face opposite vertex j.
                    Assert.Equal(3, cells[i].Where((v, k) => k != j).Intersect(cells[n]).Count());
                }
            Assert.Contains("Validation finished with no errors.", output);
            // The reader's grid still has no cell sets after the tetrahedralization has run.
            Assert.Empty(read.Cells);
        }

        [Fact]
        public void RepeatedPointLeavesTetrahedraOnTheInputPoints()
        {
            // Point "0 0 0" appears twice. The hull is the unit corner tetrahedron (volume 1/6)
            // plus the one on (1,0,0), (0,1,0), (0,0,1), (1,1,1), whose edge determinant is 2
            // (volume 1/3). Together that makes 0.5.
            string[] points = { "1 1 1", "0 0 0", "0 0 0", "1 0 0", "0 1 0", "0 0 1" };
            var (_, grid, output) = ReadTetrahedralizeValidate(points);
            Assert.Equal(0.5, grid.GetCells("Tetrahedrons").Cast<Tetrahedron>().Sum(t => Volume(grid.Points, t)), 9);
            Assert.Contains("Validation finished with no errors.", output);
        }

        [Theory]
        [InlineData("0 0 0", "1 0 0", "0 1 0")]
        [InlineData("0 0 0", "1 1 1", "2 2 2", "3 3 3", "5 5 5")]
        [InlineData("0 0 0", "1 0 0", "0 0 1", "1 0 1", "2 0 3")]
        [InlineData("0 0 1", "1 0 0", "0 1 0", "1 1 -1")]
        public void PointsSpanningNoTetrahedronGiveAnEmptyValidGrid(params string[] points)
        {
            var (_, grid, output) = ReadTetrahedralizeValidate(points);
            // The cell set and its neighbour attribute still exist, but both hold zero elements.
            Assert.Equal(0, grid.GetCells("Tetrahedrons").Count);
            Assert.Equal(0, grid.GetCellAttrs("Tetrahedrons", "Neighbors").Count);
            Assert.Contains("Validation finished with no errors.", output);
        }

        [Fact]
        public void DelaunayStoresNeighboursUnderNeighAttName()
        {
            DelaunayTetrahedralization delaunay = new DelaunayTetrahedralization { NeighAttName = "Adjacent" };
            PointReader reader = new PointReader { FileName = PointsFile(GeneralPosition) };
            Link(reader, "output", delaunay, "input");
            Execute(reader);
            Execute(delaunay);

            UnstrGrid grid = (UnstrGrid)Output(delaunay);
            Assert.Equal(grid.GetCells("Tetrahedrons").Count, grid.GetCellAttrs("Tetrahedrons", "Adjacent").Count);
            // The neighbours are stored only under the custom name, with no second attribute under
            // another name.
            Assert.Equal(new[] { "Adjacent" }, grid.CellAttrs("Tetrahedrons").Keys);
        }
    }
}
