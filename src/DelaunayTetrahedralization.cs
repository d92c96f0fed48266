/*
 * Builds a tetrahedral mesh over the points of an unstructured grid by handing their coordinates
 * to a native library and copying its result back. Execute deep-copies the input grid. Delaunay
 * then sends the point count and the X, Y and Z coordinates as separate arrays, asks the library
 * for the mesh, and adds the tetrahedra and a per-cell neighbour vector to the copy. The changed
 * flag, set by the NeighAttName setter and cleared after a successful run, works with the input
 * check to decide whether Execute does the work again.
 */
using System;
using System.ComponentModel;
using Zcu.Mve.Core;
using Zcu.Mve.Visualization;
using Zcu.Mve.Strings;
using Zcu.Mve.Numerics;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
namespace FenteLix{
[ModuleInfo("Pavel Dvorak", "Creates Delaunay Tetrahedralization upon input.", Category="GSVD06", IconName = "DT.ico")]
[PortInfo("input", "3DPoints in Grid.")]
[PortInfo("output", "Tetrahedron mesh.")]
internal class DelaunayTetrahedralization : Module {
	/// <summary>
	/// Value the native side stores for a face with no neighbouring tetrahedron; Delaunay rewrites
	/// it to NONBR, so each neighbour entry in the output is either a cell index or -1.
	/// </summary>
	public static readonly int OLDNONBR = 20000020;//initial no neighbor
    public static readonly int NONBR = -1;
    private bool changed = true;
    private String neighAttName = "";

    [DllImport("LorrovexDT.dll", EntryPoint = "CreateDT", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CreateDT([In, Out] IntPtr[] outputArrays);
	[DllImport("LorrovexDT.dll", EntryPoint = "DestroyOutput", CallingConvention = CallingConvention.Cdecl)]
	public static extern void DestroyDT();

	[DllImport("LorrovexDT.dll", EntryPoint = "CreateDTPassParametrInputSize", CallingConvention = CallingConvention.Cdecl)]
	public static extern void CreateDTPassParametrInputSize(int size);

    [DllImport("LorrovexDT.dll", EntryPoint = "MakeInput", CallingConvention = CallingConvention.Cdecl)]
    public static extern void MakeInput(double [] pointsX);
    [DllImport("LorrovexDT.dll", EntryPoint = "ImportY", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ImportY(double[] pointsY);
    [DllImport("LorrovexDT.dll", EntryPoint = "ImportZ", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ImportZ(double[] pointsZ);


    [Category("Module Setup"),
	Description("Name of neighbour attribute. If field is blank default \"Neighbors\" is used.")]
	public String NeighAttName {
		get { return neighAttName; }
		// Setting the name marks the module dirty, so the next Execute rebuilds even when the
		// input grid is unchanged.
		set { neighAttName = value; changed = true; }
	}

	public override void WriteConfig(XmlElement config) {
		XmlElement nameNode = config.OwnerDocument.CreateElement("neighAttrName");
		nameNode.InnerText = neighAttName;
		config.AppendChild(nameNode);
	}

	public override void ReadConfig(XmlElement config) {
		try {
			// Only an element named neighAttrName is used and other elements are ignored; any
			// exception while reading is shown in a message box instead of being thrown.
			foreach (XmlElement node in config.ChildNodes) {
				switch (node.Name) {
					case "neighAttrName":
						neighAttName = node.InnerText;
						break;
				}
			}
		}
		catch (Exception e) {
			MessageBox.Show("Cannot load config for module PointReader " + e.ToString());
		}
	}

	public DelaunayTetrahedralization() {
		AddOutPort("output", typeof(UnstrGrid));
		AddInPort("input", typeof(UnstrGrid));
	}

	

	/// <summary>
	/// Fills the given grid in place, so it must be a copy the module owns; the native calls run in
	/// a fixed order: input size, X, Y, Z, CreateDT, and DestroyDT once the results are copied.
	/// </summary>
	unsafe public void Delaunay(UnstrGrid grid)
	{
		UniformDataArray input = grid.Points;
		Debug.WriteLine("Entering Delaunay");

        Point3D p;

        // allocate storage for return values
        IntPtr[] outputArrays = new IntPtr[8];
        int numTetrahedra = -1;


		CreateDTPassParametrInputSize(input.Count);
		// One buffer of length Count is refilled for each axis, so at each import call it holds
		// only that axis in point order; an element that is not a Point3D yields null and p.X
		// throws, which Execute catches and logs.
		double[] points = new double[input.Count];
		for (int i = 0; i< input.Count; i++)
		{
			p = input[i] as Point3D;
			points[i] = p.X;
		}
		Debug.WriteLine("Entering MakeInput");
		MakeInput(points);
		Debug.WriteLine("  ... MakeInput done.");
		for (int i = 0; i < input.Count; i++)
		{
			p = input[i] as Point3D;
			points[i] = p.Y;
		}
		ImportY(points);

		for (int i = 0; i < input.Count; i++)
		{
			p = input[i] as Point3D;
			points[i] = p.Z;
		}
		ImportZ(points);



        Console.WriteLine("Creating Delaunay tetrahedronization ");
        // CreateDT returns the cell count and fills the eight slots with native int arrays: slots
        // 0 to 3 hold the four vertex indices, slots 4 to 7 the neighbours opposite those vertices.
        numTetrahedra = CreateDT(outputArrays);
        Console.WriteLine("DT created ...");

        // copy data into output
        UniformDataArray cells = new UniformDataArray(typeof(Tetrahedron), numTetrahedra);

		UniformDataArray nbrs = new UniformDataArray(typeof(VectorND), numTetrahedra);
		unsafe
		{
			int* Acs = (int*)outputArrays[0].ToPointer();
			int* Bcs = (int*)outputArrays[1].ToPointer();
			int* Ccs = (int*)outputArrays[2].ToPointer();
			int* Dcs = (int*)outputArrays[3].ToPointer();

			int* NbrAs = (int*)outputArrays[4].ToPointer();
			int* NbrBs = (int*)outputArrays[5].ToPointer();
			int* NbrCs = (int*)outputArrays[6].ToPointer();
			int* NbrDs = (int*)outputArrays[7].ToPointer();
			for (int i = 0; i < numTetrahedra; ++i)
			{
				int a = Acs[i];
				int b = Bcs[i];
				int c = Ccs[i];
				int d = Dcs[i];

				cells[i] = new Tetrahedron(a, b, c, d);

				int nbrA = NbrAs[i];
				int nbrB = NbrBs[i];
				int nbrC = NbrCs[i];
				int nbrD = NbrDs[i];

				// Example: a row of 12, 20000020, 40, 7 becomes the neighbour vector 12, -1, 40,
				// 7, stored as doubles in a VectorND.
				if (nbrA == OLDNONBR) nbrA = NONBR;
				if (nbrB == OLDNONBR) nbrB = NONBR;
				if (nbrC == OLDNONBR) nbrC = NONBR;
				if (nbrD == OLDNONBR) nbrD = NONBR;

				VectorND nbr = new VectorND(new double[4] { nbrA, nbrB, nbrC, nbrD });
				nbrs[i] = nbr;
			}
		}

        grid.AddCells("Tetrahedrons", cells);

        String neighAttName;
        // The local shadows the field, so the field is read through this; an empty setting falls
        // back to Neighbors.
        if (this.neighAttName == "") neighAttName = "Neighbors"; else neighAttName = this.neighAttName;
        grid.AddCellAttrs("Tetrahedrons", neighAttName, nbrs);

        // DestroyDT comes after the copy loop and the AddCells calls, so no pointer from
        // outputArrays is read once it runs.
        DestroyDT();
    }

	public override void Execute() {
		try {
			// The mesh is rebuilt only when the input changed or the neighbour name was edited
			// since the last run, or the last run did not finish.
			if (IsAllDataSame() && !changed) return;
			// DeepCopy keeps AddCells and AddCellAttrs from changing the grid that came in on the
			// input port.
			UnstrGrid grid = (UnstrGrid)GetInput("input").DeepCopy();

			if (grid.Points.Count > 50000)
			{
				Console.WriteLine("!!! Warning: Too many points (" +grid.Points.Count+ "). Processing of 50.000 points takes about 30 seconds !!!");
			}
			Delaunay(grid);

			SetOutput("output", grid);
			// Reached only after SetOutput succeeds; an exception skips it and SetOutput and is
			// only logged to the console.
			changed = false;
		} catch (Exception e) {
			Console.WriteLine("Exception occured in DelaunayTetrahedralization: " + e);
		}
	}
}
}
