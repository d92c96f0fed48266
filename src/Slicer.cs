using System;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Zcu.Mve.Core;
using Zcu.Mve.Visualization;
using Zcu.Mve.Numerics;

namespace FenteLix
{
    /// <summary>
    /// Enum for three possible type of slicer plane.
    /// </summary>
    enum CoordinatePlane
    {
        XY,
        XZ, 
        YZ
    }

    [ModuleInfo("Jan Novak", "Slices volumetric data with the plane coplanar with axis XY, XZ, YZ.",
        IconName="Slicer.ico", Category="GSVD06")]
    [PortInfo("input", "Volumetric data.")]
    [PortInfo("position", "Position of a plane. It is double value that determines absolut position in chosen axis.")]
    [PortInfo("output", "Triangle mesh. Triangles are denote \"Triangle\" and values are denoted \"values\"")]
    class Slicer:Module
    {
        #region Fields
            /// <summary>
            /// Plane of slicing. See <see cref="CoordinatePlane"/>
            /// </summary>
            private CoordinatePlane plane;
            /// <summary>
            /// Row of a default triangle attribute field.
            /// </summary>
            private readonly string defaultTriangleName = "Triangles";
            /// <summary>
            /// Row of a default value attribute field.
            /// </summary>
            private readonly string defaultValueName = "Values";
            /// <summary>
            /// Name of a value attribute.
            /// </summary>
            private string valueAttrName = "";
            /// <summary>
            /// Name of a triangle attribute.
            /// </summary>
            private string triangleAttrName = "";
            /// <summary>
            /// Determines if module's parameter were change.
            /// </summary>
            private bool changed = true;
            /// <summary>
            /// Volumetric data. It represents of input data. The data field and input true when module is calling Execute method in Execute method.
            /// </summary>
            private VolData data;
        #endregion
        #region Properties
            /// <summary>
            /// Plane of slicing.
            /// </summary>
            [Category("Module Setup"),
            Description("Plane type")]
            public CoordinatePlane Plane 
            {
                // Setters below set changed so that Execute recomputes even when the inputs are
                // unchanged.
                get 
                {
                    return plane;
                }
                set
                {
                    plane = value;
                    changed = true;
                }
            }

            /// <summary>
            /// Name of a value attribute.
            /// </summary>
        [Category("Module Setup"),
        Description("Name of value attribute. If field is blank default \"Values\" is used.")]
        public string ValueAttrName
        {
            get { return valueAttrName; }
            set
            {
                valueAttrName = value;
                changed = true;
            }
        }
            /// <summary>
            /// Determines if module is in debugMode (utilized fo the testing purpose).
            /// </summary>
            private bool debugMode = false;
            /// <summary>
            /// Determines if module is in debug mode (instead of empty mesh in outport is three colored points).
            /// </summary>
            [Category("Module Setup"),
            Description("If true then output is utilized for debug mode - instead of empty mesh one triangle is in the mesh. Instead of Scalar Type for output values ColorRGBA is used. Only for testing.")]
        public bool DebugMode
        {
            get { return debugMode; }
            set
            {
                debugMode = value;
                changed = true;
            }
        }
            /// <summary>
            /// Name of a triangle atribute.
            /// </summary>
        [Category("Module Setup"),
        Description("Name of triangle cell. If field is blank default \"Triangles\" is used.")]
        public string TriangleAttrName
        {
            get { return triangleAttrName; }
            set
            {
                triangleAttrName = value;
                changed = true;
            }
        }
        /// <summary>
        /// Execute overwrites this with the current input before slicing, so RezSouradnouRovinou
        /// reads the input of the latest run.
        /// </summary>
        internal VolData Data
        {
            get { return data; }
            set { data = value; }
        }
        #endregion

        #region Constructor
        public Slicer():base()
        {
            AddInPort("input", typeof(VolData));
            AddInPort("position", typeof(Scalar));
            AddOutPort("output", typeof(TriangleMesh));
        }
        #endregion

        #region Methods
        /// <summary>
        /// Writes configuration of the module to the XML element.
        /// </summary>
        /// <param name="config">Element for configuration.</param>
        public override void WriteConfig(XmlElement config)
        {
            XmlElement planeEl = config.OwnerDocument.CreateElement("plane");
            planeEl.InnerText = plane.ToString();
            config.AppendChild(planeEl);
            XmlElement valuesEl = config.OwnerDocument.CreateElement("valuesAttrName");
            valuesEl.InnerText = valueAttrName;
            config.AppendChild(valuesEl);
            XmlElement trianglesEl = config.OwnerDocument.CreateElement("trianglesAttrName");
            trianglesEl.InnerText = triangleAttrName;
            config.AppendChild(trianglesEl);
            XmlElement debugEl = config.OwnerDocument.CreateElement("debug");
            debugEl.InnerText = debugMode.ToString();
            config.AppendChild(debugEl);
        }

        /// <summary>
        /// Reads configuration of the module from the XML element.
        /// </summary>
        /// <param name="config">Element with configuration.</param>
        public override void ReadConfig(XmlElement config)
        {
            try
            {
                foreach (XmlElement el in config.ChildNodes)
                {
                    switch (el.Name)
                    {
                        case "plane":
                            string planeText = el.InnerText;
                            // Comparison ignores case. An unknown text leaves the current plane as
                            // it is.
                            if (planeText.ToUpper().Equals("XY"))
                                plane = CoordinatePlane.XY;
                            else if (planeText.ToUpper().Equals("XZ"))
                                plane = CoordinatePlane.XZ;
                            else if (planeText.ToUpper().Equals("YZ"))
                                plane = CoordinatePlane.YZ;
                            break;
                        case "valuesAttrName":
                            valueAttrName = el.InnerText;
                            break;
                        case "trianglesAttrName":
                            triangleAttrName = el.InnerText;
                            break;
                        case "debug":
                            // bool.Parse throws on text other than True or False. Elements after a
                            // failing one are then not read, because the whole loop sits in one
                            // try.
                            debugMode = bool.Parse(el.InnerText);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Cannot load config for module PointReader " + e.ToString());
            }
        }

        /// <summary>
        /// Extracts the voxels from Volumetric data which are coplanar with a plane of slicing (in <paramref name="cPlane"/>) with a plane in position <paramref name="pos"/>,
        /// linearly interpolates values of the voxels coplanar with the slice-plane and returns those points as atribute values <param name="pos"/> of TriangleMesh.
        /// </summary>
        /// <param name="cPlane">Plane of slicing. See <see cref="CoordinatePlane"/>.</param>
        /// <param name="pos">Position of a slice plane.</param>
        /// <returns>TriangleMesh with points and their linearly interpolated values.</returns>
        public TriangleMesh RezSouradnouRovinou(CoordinatePlane cPlane, double pos)
        {

            //depended on plane of slicing we initialize variables with values according to plane of a slice. 
            //The difference is only in way of calculation - e.g. x axis has other start value then z axis etc. We initialize variables for simplyfing writing code.
            double startZ = 0, stepZ = 0, endZ = 0, startX = 0, startY = 0, stepX = 0, stepY = 0;
            // resArray1 and resArray2 are the in-plane resolutions and resArrayBig is the
            // resolution across the plane; each plane maps the volume axes onto these local names.
            int resArray1 = 0, resArray2 = 0, resArrayBig = 0;
            //initialization for XY plane
            switch (cPlane)
            {
                case CoordinatePlane.XY:
                    resArray1 = data.ResolutionX;
                    resArray2 = data.ResolutionY;
                    resArrayBig = data.ResolutionZ;
                    stepZ = data.StepZ;
                    startZ = data.StartZ;
                    startX = data.StartX;
                    startY = data.StartY;
                    stepX = data.StepX;
                    stepY = data.StepY;
                    // The last usable position is one step short of the final layer because
                    // sampling reads layers step and step+1. For ResolutionZ = 10, StartZ = 0 and
                    // StepZ = 2 this gives endZ = 16, so step is at most 8 and step+1 at most 9.
                    endZ = startZ + ((data.ResolutionZ - 2) * stepZ);

                    break;
                //initialization for XZ plane
                case CoordinatePlane.XZ:
                    resArray1 = data.ResolutionX;
                    resArray2 = data.ResolutionZ;
                    resArrayBig = data.ResolutionY;
                    stepZ = data.StepY;
                    startZ = data.StartY;
                    startX = data.StartX;
                    startY = data.StartZ;
                    stepX = data.StepX;
                    stepY = data.StepZ;
                    // Same rule as XY with Y as the sliced axis: the slice reads layers step and
                    // step+1, so endZ stops at layer ResolutionY - 2.
                    endZ = startZ + ((data.ResolutionY - 2) * stepZ);
                    break;

                //initialization for YZ plane
                case CoordinatePlane.YZ:
                    resArray1 = data.ResolutionY;
                    resArray2 = data.ResolutionZ;
                    resArrayBig = data.ResolutionX;
                    stepZ = data.StepX;
                    startZ = data.StartX;
                    startX = data.StartY;
                    startY = data.StartZ;
                    stepX = data.StepY;
                    stepY = data.StepZ;
                    // Same rule with X as the sliced axis; endZ stops at layer ResolutionX - 2 so
                    // that step+1 still indexes a valid layer.
                    endZ = startZ + ((data.ResolutionX - 2) * stepZ);
                    break;
            }

            //ipositialization of a TriangleMesh that is returned
            TriangleMesh tm = new TriangleMesh();

            //number of points
            int numOfPoints = resArray1 * resArray2;
            //number of triangles
            int numOfTriangles = (resArray1 - 1) * (resArray2 - 1) * 2;
     
            //array for points
            UniformDataArray points = new UniformDataArray(typeof(Point3D), numOfPoints);
            //array for values of the points
            UniformDataArray values = debugMode ? new UniformDataArray(typeof(ColorRGBA), numOfPoints) : new UniformDataArray(typeof(Scalar), numOfPoints);

            //array for triangles
            UniformDataArray triangles = new UniformDataArray(typeof(Triangle), numOfTriangles);

            //local variables
            int pointId = 0, triangleId = 0;
            //weight that is utilized in linear interpolation
            double weight;

            // Index of the lower of the two layers that bracket pos.
            int step;

            //we test choosen plane (pos parameter), if it is out of the choosen dimension then the plane is out of the provided volumetric data
            //and we return null
            if (pos < startZ || pos > endZ)
                return null;
            
            //Calculates position of a step (layout of voxels - not step in units) in the "big array" such as Z layout in XY plane.
            step = (int)(Math.Truncate((pos - startZ) / stepZ));
            
            //weight of interpolation
            weight = ((pos - startZ) % stepZ) / stepZ;

#region Debug Mode
            // The bitmap takes its size from the slice in every mode, so width and height are
            // always resArray1 and resArray2.
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(resArray1, resArray2);
#endregion
            
            //foreach voxel that is utilized in planar slice
            for (int x = 0;x<resArray1;x++)
                for (int y = 0; y < resArray2; y++)
                {
                    //report progress for the current module; with the number of points as the
                    //denominator the reported fraction runs from 0 up to just under 1
                    ProgressInfo((float)pointId / numOfPoints);
                    //dependind on selected plane get values of two voxels that are coplanar with plane of slicing.
                    //z, az - values of voxels coplanar with plane of slicing
                    double z = 0, az = 0;
                    // The two voxels straddle the plane along the sliced axis. The plane's first
                    // in-plane axis is indexed by x and the second by y.
                    switch(cPlane)
                    {
                        case CoordinatePlane.XY:
                            z = data.Voxels[x,y, step];
                            az = data.Voxels[x, y, step+1];
                            break;
                        case CoordinatePlane.XZ:
                            z = data.Voxels[x, step, y];
                            az = data.Voxels[x, step+1, y];
                            break;
                        case CoordinatePlane.YZ:
                            z = data.Voxels[step, x, y];
                            az = data.Voxels[step+1, x, y];
                            break;
                    }
                   
                    //Lienar interpolation between values of voxels that are coplanar with plane of slicing, weight is utilized for interpolation
                    double val = (1 - weight) * z + weight * az;

                    //coordinates of a two dimensional points
                    double aX, aY;
                    // Points are laid out in the plane's own 2D coordinates with z always 0, so
                    // the mesh stays flat whichever plane is chosen.
                    aX = startX + (x * stepX);
                    aY = startY + (y * stepY);

                    //Adds current point and its value in aray of points and values
                    points[pointId] = new Point3D(aX, aY, 0);
                    // Debug values divide by 255, so grey levels fall in 0..1 only for byte-range
                    // voxels. Larger values give components above 1.
                    if (debugMode)
                        //For debug purpose creates gray value of a color which depends on a value of a point. 
                        //Then colors are mapped to ColorRGBA and added to array for values 
                    {
                        float c = (float)val / 255f;
                        values[pointId] = new ColorRGBA(c, c, c);

                    }
                    else 
                    //Creates Sacalar storage a add point and its value to the result TriangleMesh
                    {
                    values[pointId] = new Scalar(val);
 
                    }


                    //Creates two triangles from current point.
                    if (! (x == 0 || y == 0))
                    {
                        // Points are stored with y changing fastest, so index pointId - resArray2
                        // is the same y in the previous x column, and -1 is the previous y. With
                        // resArray2 = 4 and pointId = 5, t1 is (1, 0, 5) and t2 is (5, 0, 4).
                        Triangle t1 = new Triangle(pointId - resArray2, pointId - resArray2 - 1, pointId);
                        Triangle t2 = new Triangle(pointId, pointId - resArray2 - 1, pointId - 1);

                        // Triangles are made only when x > 0 and y > 0, which yields exactly
                        // (resArray1-1)*(resArray2-1)*2 triangles and fills the array.
                        triangles[triangleId++] = t1;
                        triangles[triangleId++] = t2;
                    }
                    pointId++;
                }
            bmp.Dispose();
            //Adds points to TriangleMesh
        tm.Points = points;
        //adds values to the TriangleMesh
        tm.AddPointAttrs(valueAttrName == "" ? defaultValueName : valueAttrName, values);
        //adds triangles to the TriangleMesh
        tm.AddCells(triangleAttrName == "" ? defaultTriangleName : triangleAttrName, triangles);
            return tm;
        }


        /// <summary>
        /// Executes the module. Calls <see cref="RezSouradnouRovinou"/> method with parameters of the module and assigns returned value to the output port "output".
        /// </summary>
        public override void Execute()
        {
            try
            {
                // Skips work only if the inputs are unchanged and no property was set since the
                // last run.
                if (IsAllDataSame() && !changed)
                {
                    return;
                }
                // Cleared before the work, so a failure below does not force a recomputation on
                // the next run unless inputs or settings change.
                changed = false;

                //read input data and position
                data = (VolData)GetInput("input");
                
                // The position input arrives as a Scalar and is converted to double.
                double position = (double)(Scalar)GetInput("position");
                TriangleMesh tm = RezSouradnouRovinou(plane, position);
                // A null result means the position lies outside the volume; an empty mesh, or a
                // marker triangle in debug mode, is sent instead so the output is still set.
                if (tm == null)
                {
                    tm = new TriangleMesh();
                    if (debugMode)
                    {
                        UniformDataArray points = new UniformDataArray(typeof(Point3D), 3);
                        points[0] = new Point3D(0, 0, 0);
                        points[1] = new Point3D(1, 0, 0);
                        points[2] = new Point3D(1, 1, 0);
                        tm.Points = points;

                        UniformDataArray triangles = new UniformDataArray(typeof(Triangle), 1);
                        triangles[0] = new Triangle(0, 1, 2);
                        tm.AddCells(triangleAttrName == "" ? defaultTriangleName : triangleAttrName, triangles);
                        
                        UniformDataArray values = new UniformDataArray(typeof(ColorRGBA), 3);
                        // The marker's colour components are given as 0..255 here, unlike the 0..1
                        // grey values of a normal debug slice.
                        values[0] = new ColorRGBA(255, 0, 0);
                        values[1] = new ColorRGBA(0, 255, 0);
                        values[2] = new ColorRGBA(0, 0, 255);
                        tm.AddPointAttrs(valueAttrName == "" ? defaultValueName : valueAttrName, values);
                    }
                    Console.WriteLine("Blank slice");
                    SetOutput("output", tm);
                    return;
                }
                SetOutput("output", tm);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occured: " + e);
            }
        }

        #endregion
    }
}
