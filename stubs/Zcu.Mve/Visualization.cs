// Stand-in for the host program's Zcu.Mve.Visualization: arrays, geometric elements, the
// triangle mesh and the unstructured grid, with only the members that the FenteLix modules call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Zcu.Mve.Core;

namespace Zcu.Mve.Visualization
{
    public abstract class MveArray
    {
        /// <summary>The element count along each dimension.</summary>
        public abstract int[] Lengths { get; }
    }

    /// <summary>A one-dimensional array whose elements are all of one type.</summary>
    public class UniformDataArray : MveArray, IEnumerable
    {
        readonly object[] items;

        public UniformDataArray(Type elementType, int count)
        {
            ElementType = elementType;
            items = new object[count];
        }
        public Type ElementType { get; }
        public int Count => items.Length;
        public override int[] Lengths => new[] { items.Length };
        public object this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }
        public IEnumerator GetEnumerator() => items.GetEnumerator();

        /// <summary>A new array holding the same elements (the elements are immutable).</summary>
        public UniformDataArray Copy()
        {
            UniformDataArray copy = new UniformDataArray(ElementType, Count);
            items.CopyTo(copy.items, 0);
            return copy;
        }
    }

    static class Format
    {
        public static string Of(string name, params double[] values) =>
            name + " [" + string.Join(", ", values.Select(v => v.ToString(CultureInfo.InvariantCulture))) + "]";
    }

    public class Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => Format.Of("Point3D", X, Y, Z);
    }

    public class PointND
    {
        readonly double[] coordinates;
        public PointND(int dimension) => coordinates = new double[dimension];
        public double this[int index]
        {
            get { return coordinates[index]; }
            set { coordinates[index] = value; }
        }
    }

    public class Triangle
    {
        public Triangle(int a, int b, int c)
        {
            A = a;
            B = b;
            C = c;
        }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public override string ToString() => Format.Of("Triangle", A, B, C);
    }

    public class Tetrahedron
    {
        public Tetrahedron(int v1, int v2, int v3, int v4)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
            V4 = v4;
        }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
        public int V4 { get; }
        public override string ToString() => Format.Of("Tetrahedron", V1, V2, V3, V4);
    }

    public class ColorRGBA
    {
        public ColorRGBA(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public override string ToString() => Format.Of("ColorRGBA", R, G, B);
    }

    /// <summary>Points with named point attributes, named cell sets and attributes of those cells.</summary>
    public abstract class Grid : IDataObject
    {
        readonly Dictionary<string, UniformDataArray> pointAttrs = new Dictionary<string, UniformDataArray>();
        readonly Dictionary<string, UniformDataArray> cells = new Dictionary<string, UniformDataArray>();
        readonly Dictionary<string, Dictionary<string, UniformDataArray>> cellAttrs = new Dictionary<string, Dictionary<string, UniformDataArray>>();

        public UniformDataArray Points { get; set; }
        public IReadOnlyDictionary<string, UniformDataArray> PointAttrs => pointAttrs;
        public IReadOnlyDictionary<string, UniformDataArray> Cells => cells;

        public void AddPointAttrs(string name, UniformDataArray values) => pointAttrs[name] = values;
        public UniformDataArray GetPointAttrs(string name) => pointAttrs[name];
        public bool ContainsPointAttrs(string name) => pointAttrs.ContainsKey(name);

        public void AddCells(string name, UniformDataArray values) => cells[name] = values;
        public UniformDataArray GetCells(string name) => cells[name];

        public void AddCellAttrs(string cellsName, string name, UniformDataArray values)
        {
            if (!cellAttrs.ContainsKey(cellsName)) cellAttrs[cellsName] = new Dictionary<string, UniformDataArray>();
            cellAttrs[cellsName][name] = values;
        }
        public UniformDataArray GetCellAttrs(string cellsName, string name) => cellAttrs[cellsName][name];
        /// <summary>The attributes of one cell set, empty when it has none.</summary>
        public IReadOnlyDictionary<string, UniformDataArray> CellAttrs(string cellsName) =>
            cellAttrs.TryGetValue(cellsName, out var attrs) ? attrs : new Dictionary<string, UniformDataArray>();

        /// <summary>A grid of the same type with its own copies of the points, cells and attributes.</summary>
        public IDataObject DeepCopy()
        {
            Grid copy = (Grid)Activator.CreateInstance(GetType());
            copy.Points = Points?.Copy();
            foreach (var a in pointAttrs) copy.AddPointAttrs(a.Key, a.Value.Copy());
            foreach (var c in cells) copy.AddCells(c.Key, c.Value.Copy());
            foreach (var c in cellAttrs)
                foreach (var a in c.Value) copy.AddCellAttrs(c.Key, a.Key, a.Value.Copy());
            return copy;
        }

        public string[] LibNames => new[] { GetType().Assembly.GetName().Name };
        public void ReadData(XmlTextReader rd) => throw new NotSupportedException("The stand-in does not read grids from files.");
        public void WriteData(XmlTextWriter wr) => throw new NotSupportedException("The stand-in does not write grids to files.");
    }

    public class TriangleMesh : Grid { }

    public class UnstrGrid : Grid { }
}
