/*
 * Loads a grid of points and one scalar value per point from a text file and offers it on the
 * output port. The file name comes from a linked string input when one is connected, and otherwise
 * from the FileName property. The loaded grid is cached in a field, and Execute reloads only when
 * a property setter has cleared that cache, when Reload is set, or when the linked input has
 * changed. LoadInput does the parsing and wraps each format error in an exception that names the
 * failing part.
 */
using System;
using System.Globalization;
using Zcu.Mve.Core;
using Zcu.Mve.Visualization;
using Zcu.Mve.Strings;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.Drawing.Design;
using System.IO;
using Zcu.Mve.Numerics;
using System.Xml;

namespace FenteLix {
[ModuleInfo("Pavel Dvorak", "Loads points and their values.", Category="GSVD06", IconName = "PTReader.ico")]
[PortInfo("file", "Input file name.")]
[PortInfo("output", "Grid with points and values.")]
internal class PointReader : Module {

    private string fileName;
    /// <summary>
    /// Cached result of the last load; null means Execute must read the file again, and the
    /// FileName and ValueAttrName setters force this.
    /// </summary>
    private UnstrGrid grid = null;
	private bool reload = false;
	private String valueAttrName = "";

	public PointReader() {
		AddOutPort("output", typeof(UnstrGrid));
		AddInPort("file", typeof(MveString), false);
	}

	[Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
	[Category("Module Setup"), Description("File name")]
	public string FileName {
		get { return fileName; }
		set { fileName = value; grid = null; }
	}

	[Category("Module Setup"), Description("Set true if file has to be reload on every map run. " +
		"Set false if file si to be reload only when filename change.")]
	public bool Reload {
		get { return reload; }
		set { reload = value; }
	}

	[Category("Module Setup"), Description("Name of value attribute. If field is blank default \"Values\" is used.")]
	public String ValueAttrName {
		get { return valueAttrName; }
		set { valueAttrName = value; grid = null; }
	}

	public override void WriteConfig(XmlElement config) {
		XmlElement reloadNode = config.OwnerDocument.CreateElement("reload");
		reloadNode.InnerText = reload.ToString();
		config.AppendChild(reloadNode);
		XmlElement fileNode = config.OwnerDocument.CreateElement("file");
		fileNode.InnerText = fileName;
		config.AppendChild(fileNode);
		XmlElement valueNode = config.OwnerDocument.CreateElement("valuesAttrName");
		valueNode.InnerText = valueAttrName;
		config.AppendChild(valueNode);
	}

	public override void ReadConfig(XmlElement config) {
		try {
			// The file element goes through FileName, so any cached grid is dropped; an exception,
			// such as one from a reload value that is neither true nor false, is shown in a
			// message box, and settings read before it stay applied.
			foreach (XmlElement node in config.ChildNodes) {
				switch (node.Name) {
					case "reload":
						reload = Boolean.Parse(node.InnerText);
						break;
					case "file":
                        FileName = node.InnerText;
						break;
					case "valuesAttrName":
						valueAttrName = node.InnerText;
						break;
				}
			}
		}
		catch (Exception e) {
			MessageBox.Show("Cannot load config for module PointReader " + e.ToString());
		}	
	}

	/// <summary>
	/// Expected format: a count line, that many lines of x y z, a second count line equal to the
	/// first, then one value per line; for instance 2, 0 0 0, 1.5 2 3, 2, 10, 20.5 on successive
	/// lines gives two points with values 10 and 20.5.
	/// </summary>
	public UnstrGrid LoadInput(string fileName) {
			StreamReader input;
		try {
			input = new StreamReader(fileName);
		}
		catch (Exception e) {
			throw new Exception("Cannot open input file " + fileName, e);
		}
		// Disposed when LoadInput returns or throws, so a malformed line does not keep the file open.
		using StreamReader openedInput = input;
	
        // Coordinates and values are parsed with a dot as the decimal separator, whatever the
        // current culture is.
        NumberFormatInfo numberFormatProvider = new NumberFormatInfo();
        numberFormatProvider.NumberDecimalSeparator = ".";
        IFormatProvider provider = numberFormatProvider;

	    
	    string line = input.ReadLine();
	    if (line == null) throw new Exception ("Input file: missing number of Points on the first line.");

	    int numOfPoints;
	    try {

	        numOfPoints = int.Parse(line);
		}
		catch (Exception e) {
			throw new Exception ("Input file: incorrect format of the number of the points on the first line.", e); 
		
		}
	    UniformDataArray points = new UniformDataArray(typeof(Point3D), numOfPoints);

	    for (int i = 0; i < numOfPoints; ++i) { // reading the input points
			double x;
			double y;
			double z;
			try {
				line = input.ReadLine();
				// Runs of spaces count as one separator and tokens after the third are ignored; a
				// line with fewer than three tokens, or the end of the file, throws inside the try
				// and is reported with the zero-based point index.
				string[] coordinates = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);

				x = double.Parse(coordinates[0], provider);
				y = double.Parse(coordinates[1], provider); 
				z = double.Parse(coordinates[2], provider); 
				points[i] = new Point3D(x, y, z);
	        }
	        catch (Exception e) {
				throw new Exception ("Input file: There is something wrong in an input point number " + i + ".", e );
	        
			}
		}
		
	    // A second count line opens the value section; it is parsed on its own and must equal
	    // the number of points.
	    line = input.ReadLine();
	    if (line == null) throw new Exception ("Input file: missing number of Points on the first line.");

	    try {

	        numOfPoints = int.Parse(line);
		}
		catch (Exception e) {
			throw new Exception ("Input file: incorrect format of the number of the points on the first line.", e); 
		
		}
	    // With a first count of zero no points are read, and the second count must then also be
	    // zero.
	    if (numOfPoints != points.Count) throw new Exception ("Input file: the number of values differs from the number of points.");

	        UniformDataArray values = new UniformDataArray(typeof(Scalar), numOfPoints);

		for (int i = 0; i < numOfPoints; ++i) { // reading values
			double val;
			try {

				// Trim lets each value carry surrounding whitespace; at the end of the file
				// ReadLine returns null and the call throws, which is reported like a bad value.
				line = input.ReadLine().Trim();

				val = double.Parse(line, provider);
		
				values[i] = new Scalar(val);
			} 	catch (Exception e) {
				throw new Exception ("Input file: There is something wrong in an input point number " + i + ".", e );
			}
		} 
		input.Close();

		UnstrGrid result = new UnstrGrid();
		result.Points = points;

			String valueAttrName;
			// The local shadows the field; an empty setting names the attribute Values.
			if (this.valueAttrName == "") valueAttrName = "Values"; else valueAttrName = this.valueAttrName;

		result.AddPointAttrs(valueAttrName, values);
		return result;
	}

	public override void Execute() {
        // A linked "file" port wins over the FileName property, and the name read from it is
        // written through FileName, which clears the grid, so a load that fails is tried again.
        OutPort fileLink = GetInPort("file").Link;
        if (fileLink != null)
        {
            // Skips the load only when the linked input is unchanged, Reload is off and a grid is
            // cached.
            if (IsAllDataSame() && !reload && grid != null)
                return;
            MveString fileStr;
            fileStr = (MveString)GetInput("file");
            FileName = fileStr.Value;
            grid = LoadInput(fileName);
            SetOutput("output", grid); 
        }
        else
        {
            // Without a link the input check is not used: the file is read once after each
            // FileName or ValueAttrName change, or on every run when Reload is set; errors from
            // LoadInput are not caught here.
            if (grid == null || reload)
            {
                grid = LoadInput(fileName);
                SetOutput("output", grid);
            }
        }
	}

}
}
