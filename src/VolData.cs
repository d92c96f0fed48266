/*
 * Holds a regular three-dimensional grid of double samples, together with the grid's origin and
 * per-axis spacing, and converts it to and from XML. The resolution fields are meant to match the
 * array's dimensions, but the public setters change each side independently, so CheckConsistence
 * is how to confirm they agree. GetPoint maps an integer voxel index to world coordinates plus the
 * sample value. WriteData emits resolution, position, step and voxels in that order, and ReadData
 * parses the same children, requiring resolution before voxels, so written data can be read back
 * into another instance.
 */
using System;
using Zcu.Mve.Core;
using System.Xml;
using System.Reflection;
using System.Globalization;
using Zcu.Mve.Visualization;

namespace FenteLix
{
    /// <summary>
    /// Stores voulumetric data.
    ///Volumetric data are stored as three dimensional matrix (also with a voxel's sides lengths): i.e. instance of three dimensional double array and three doubles.
    /// </summary>
    [DataObject("Stores volumetric data.")]
    public class VolData : IDataObject
    {
        #region Fields
        /// <summary>
        /// Voxel counts along each axis; they size the array in the constructor, DeepCopy and
        /// ReadData, and they bound every x, y, z loop in this class.
        /// </summary>
        int resolutionX;
        int resolutionY;
        int resolutionZ;
        /// <summary>
        /// World coordinates of voxel [0,0,0]; zero unless set.
        /// </summary>
        double startX;
        double startY;
        double startZ;
        /// <summary>
        /// Distance between neighbouring voxels along each axis, defaulting to 1 so that an index
        /// equals its offset from the start.
        /// </summary>
        double stepX = 1.0;
        double stepY = 1.0;
        double stepZ = 1.0;
        /// <summary>
        /// Indexed [x, y, z]; it is replaced as a whole by the Voxels setter and by ReadData, and
        /// never resized when a resolution changes.
        /// </summary>
        double[,,] voxels = null;
        #endregion
        #region Properties
        public double StartX
        {
            get { return startX; }
            set { startX = value; }
        }
        public double StartY
        {
            get { return startY; }
            set { startY = value; }
        }
        public double StartZ
        {
            get { return startZ; }
            set { startZ = value; }
        }

        public double StepX
        {
            get { return stepX; }
            set { stepX = value; }
        }

        public double StepY
        {
            get { return stepY; }
            set { stepY = value; }
        }

        public double StepZ
        {
            get { return stepZ; }
            set { stepZ = value; }
        }

        /// <summary>
        /// Setting a resolution changes only the count, not the array, so CheckConsistence fails
        /// until the voxels are replaced to match.
        /// </summary>
        public int ResolutionX
        {
            get { return resolutionX; }
            set { resolutionX = value; }
        }

        public int ResolutionY
        {
            get { return resolutionY; }
            set { resolutionY = value; }
        }

        public int ResolutionZ
        {
            get { return resolutionZ; }
            set { resolutionZ = value; }
        }

        /// <summary>
        /// Hands out the array itself, so writes through it change this object; assigning a new
        /// array leaves the resolution fields untouched.
        /// </summary>
        public double[, ,] Voxels
        {
            get { return voxels; }
            set { voxels = value; }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Construcor with setting of the resolution.
        /// </summary>
        /// <param name="resolutionX">Number of voxels along X axis.</param>
        /// <param name="resolutionY">Number of voxels along Y axis.</param>
        /// <param name="resolutionZ">Number of voxels along Z axis.</param>
        public VolData(int resolutionX, int resolutionY, int resolutionZ)
        {
            // A negative count makes this allocation throw OverflowException; a zero count gives
            // an empty array.
            voxels = new double[resolutionX, resolutionY, resolutionZ];
            this.resolutionX = resolutionX;
            this.resolutionY = resolutionY;
            this.resolutionZ = resolutionZ;
        }
        /// <summary>
        /// Prepares three dimensional double array [1x1x1] and other fields filled with zeros.
        /// </summary>
        public VolData()
        {
            // The resolution fields stay 0 here, so CheckConsistence returns false for this 1x1x1
            // array until they are set to 1 or ReadData replaces the data.
            voxels = new double[1, 1, 1];
        }
        #endregion
        #region Methods
        /// <summary>
        /// Creates a point from the selected voxel. Point containes 3D coordinates and a 4th coordinate with the voxel's value in the very point.
        /// </summary>
        /// <param name="x">Voxel's ordinal number along x-axis.</param>
        /// <param name="y">Voxel's ordinal number along y-axis.</param>
        /// <param name="z">Voxel's ordinal number along z-axis.</param>
        /// <returns>ND point representing the position and the value in voxel x,y,z</returns>
        public PointND GetPoint(int x, int y, int z)
        {
            // Each coordinate is start plus index times step, e.g. startX 10, stepX 0.5 and x 4
            // give 12; an index outside the array throws IndexOutOfRangeException at the voxels
            // read.
            return new PointND(4)
            {
                [0] = startX + x * stepX,
                [1] = startY + y * stepY,
                [2] = startZ + z * stepZ,
                [3] = voxels[x, y, z]
            };
        }
        /// <summary>
        /// Function checks  consistence of the resolution and the voxels structure.
        /// </summary>
        /// <returns>Value is TRUE in case all is OK. Value is FALSE if the resolution does not match the voxel structure sizes.</returns>
        public bool CheckConsistence()
        {
            // Compares each array dimension with its resolution field, e.g. a 4x4x2 array with
            // resolution 4, 4, 3 gives false.
            if ((voxels.GetLength(0) == resolutionX) && (voxels.GetLength(1) == resolutionY) && (voxels.GetLength(2) == resolutionZ))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Makes a deep copy of VolData.
        /// </summary>
        /// <returns>Deep copy of VolData.</returns>
        public IDataObject DeepCopy()
        {
            // The copy is sized from the resolution fields rather than from the source array, so
            // the copy is always consistent, while the loops below need the source array to be at
            // least that large.
            VolData dst = new VolData(resolutionX, resolutionY, resolutionZ);

            dst.startX = startX;
            dst.startY = startY;
            dst.startZ = startZ;
            dst.stepX = stepX;
            dst.stepY = stepY;
            dst.stepZ = stepZ;

            // Copies cell by cell, so the new array shares no storage with this one.
            for (int x = 0; x < resolutionX; x++)
            {
                for (int y = 0; y < resolutionY; y++)
                {
                    for (int z = 0; z < resolutionZ; z++)
                    {
                        dst.voxels[x, y, z] = voxels[x, y, z];
                    }
                }
            }
            return dst;
        }
        #endregion
        #region IO
        public string[] LibNames
        {
            // Name of the assembly that contains this class, returned in a new one-element array
            // on each call.
            get { return new string[] { Assembly.GetExecutingAssembly().GetName().Name }; }
        }
        /// <summary>
        /// Function makes the object from the XML fromat.
        /// </summary>
        /// <param name="rd">XML reader.</param>
        public void ReadData(XmlTextReader rd)
        {
            string val;
            bool resolutionOK = false;
            // Whitespace between tags is skipped, so each Read lands on an element, a text node or
            // an end tag, which the position checks below rely on.
            rd.WhitespaceHandling = WhitespaceHandling.None;
            while (true)
            {
                rd.Read();
                // The first end tag met at this level is the closing tag of the element holding
                // the data, so reading stops there, with the reader on that tag.
                if (rd.NodeType == XmlNodeType.EndElement) return;

                if (rd.NodeType == XmlNodeType.Element)
                {
                    // Names are compared trimmed and lower-cased, so "Resolution" or " RESOLUTION
                    // " match too.
                    if (rd.Name.Trim().ToLower() == "resolution")
                    {
                        rd.Read();
                        // i counts child elements, and a fourth one throws. For each x, y or z
                        // child the reader steps onto its text and reads it, which leaves the
                        // reader on the child's end tag; the Read at the loop end then moves to
                        // the next child or to the parent's end tag, which ends the loop.
                        for (int i = 0; rd.NodeType != XmlNodeType.EndElement; i++)
                        {
                            if (i > 2) throw new Exception("Incorect node resolution - too many elements");
                            if (rd.Name.Trim().ToLower() == "x")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                // Counts are parsed with the current culture, unlike the doubles
                                // below, and a missing child keeps its earlier value.
                                resolutionX = int.Parse(val);
                            }
                            else if (rd.Name.Trim().ToLower() == "y")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                resolutionY = int.Parse(val);
                            }
                            else if (rd.Name.Trim().ToLower() == "z")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                resolutionZ = int.Parse(val);
                            }
                            rd.Read();
                        }
                        // Set even if some of x, y and z were absent, in which case those keep the
                        // values they had before.
                        resolutionOK = true;
                    }
                    else if (rd.Name.Trim().ToLower() == "position")
                    {
                        // Same child walk as for resolution; position and step are optional and
                        // keep their current values when absent.
                        rd.Read();
                        for (int i = 0; rd.NodeType != XmlNodeType.EndElement; i++)
                        {
                            if (i > 2) throw new Exception("Incorect node resolution - too many elements");
                            if (rd.Name.Trim().ToLower() == "x")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                // Invariant culture makes '.' the decimal separator whatever the
                                // machine's locale, matching what WriteData produces.
                                startX = double.Parse(val, CultureInfo.InvariantCulture);
                            }
                            else if (rd.Name.Trim().ToLower() == "y")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                startY = double.Parse(val, CultureInfo.InvariantCulture);
                            }
                            else if (rd.Name.Trim().ToLower() == "z")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                startZ = double.Parse(val, CultureInfo.InvariantCulture);
                            }
                            rd.Read();
                        }
                    }
                    else if (rd.Name.Trim().ToLower() == "step")
                    {
                        rd.Read();
                        for (int i = 0; rd.NodeType != XmlNodeType.EndElement; i++)
                        {
                            if (i > 2) throw new Exception("Incorect node resolution - too many elements");
                            if (rd.Name.Trim().ToLower() == "x")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                stepX = double.Parse(val, CultureInfo.InvariantCulture);
                            }
                            else if (rd.Name.Trim().ToLower() == "y")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                stepY = double.Parse(val, CultureInfo.InvariantCulture);
                            }
                            else if (rd.Name.Trim().ToLower() == "z")
                            {
                                rd.Read();
                                val = rd.ReadContentAsString();
                                stepZ = double.Parse(val, CultureInfo.InvariantCulture);
                            }
                            rd.Read();
                        }
                    }
                    else if (rd.Name.Trim().ToLower() == "voxels")
                    {
                        // The number of voxels depends on the resolution, so resolution must come
                        // before voxels in the document.
                        if (!resolutionOK) throw new Exception("Resolution must be defined before voxels.");
                        // A fresh array replaces the old one, which brings the array back in line
                        // with the resolution just read.
                        voxels = new double[resolutionX, resolutionY, resolutionZ];
                        int total = resolutionX * resolutionY * resolutionZ;
                        int counter = 0;
                        rd.Read();
                        // Values are taken in x, y, z order with z changing fastest, the same
                        // order WriteData uses; e.g. resolution 2, 1, 2 reads the v elements as
                        // [0,0,0], [0,0,1], [1,0,0], [1,0,1].
                        for (int x = 0; x < resolutionX; x++)
                            for (int y = 0; y < resolutionY; y++)
                                for (int z = 0; z < resolutionZ; z++)
                                {
                                    if (counter >= total) throw new Exception("In XML file are more voxels than resolution defines.");
                                    // Steps from a v start tag onto its text. Anything other than
                                    // text there, such as an empty v or the node after the voxel
                                    // list when values run out, throws; an end tag is reported as
                                    // too few voxels.
                                    rd.Read();
                                    if (rd.NodeType != XmlNodeType.Text)
                                    {
                                        if (rd.NodeType == XmlNodeType.EndElement) throw new Exception("Not enough of voxels defined in XML file.");
                                        throw new Exception("Error in XML file in voxel structure");
                                    }
                                    val = rd.ReadContentAsString();
                                    voxels[x, y, z] = double.Parse(val, CultureInfo.InvariantCulture);
                                    counter++;
                                    // Moves from the v end tag to the next v or to the voxels end
                                    // tag.
                                    rd.Read();
                                }
                        if (counter != total) throw new Exception("Number of readed voxels does not correspond to resolution.");
                    }
                }
            }
        }
        public void WriteData(XmlTextWriter wr)
        {
            // A writable copy of the en-US number format, with '.' forced as the separator, keeps
            // doubles readable by the invariant-culture parsing in ReadData.
            NumberFormatInfo nfi = (new CultureInfo("en-US")).NumberFormat;
            nfi.NumberDecimalSeparator = ".";
            IFormatProvider ifp = nfi;

            // Elements are written into whatever element is open on the writer, with resolution
            // first because ReadData rejects voxels that come before it.
            wr.WriteStartElement("resolution");
            wr.WriteStartElement("x");
            // Counts use the current culture's integer format, matching int.Parse in ReadData.
            wr.WriteString(resolutionX.ToString());
            wr.WriteEndElement();
            wr.WriteStartElement("y");
            wr.WriteString(resolutionY.ToString());
            wr.WriteEndElement();
            wr.WriteStartElement("z");
            wr.WriteString(resolutionZ.ToString());
            wr.WriteEndElement();
            wr.WriteEndElement();

            wr.WriteStartElement("position");
            wr.WriteStartElement("x");
            wr.WriteString(startX.ToString(ifp));
            wr.WriteEndElement();
            wr.WriteStartElement("y");
            wr.WriteString(startY.ToString(ifp));
            wr.WriteEndElement();
            wr.WriteStartElement("z");
            wr.WriteString(startZ.ToString(ifp));
            wr.WriteEndElement();
            wr.WriteEndElement();

            wr.WriteStartElement("step");
            wr.WriteStartElement("x");
            wr.WriteString(stepX.ToString(ifp));
            wr.WriteEndElement();
            wr.WriteStartElement("y");
            wr.WriteString(stepY.ToString(ifp));
            wr.WriteEndElement();
            wr.WriteStartElement("z");
            wr.WriteString(stepZ.ToString(ifp));
            wr.WriteEndElement();
            wr.WriteEndElement();

            wr.WriteStartElement("voxels");
            // Writes one v element per voxel in x, y, z order with z fastest; the loops are driven
            // by the resolution fields, so those must not exceed the array's size.
            for (int x = 0; x < resolutionX; x++)
            {
                for (int y = 0; y < resolutionY; y++)
                {
                    for (int z = 0; z < resolutionZ; z++)
                    {
                        wr.WriteStartElement("v");
                        wr.WriteString(voxels[x, y, z].ToString(ifp));
                        wr.WriteEndElement();
                    }
                }
            }
            wr.WriteEndElement();
        }
        #endregion
    }
}
