using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Zcu.Mve.Core;
using Zcu.Mve.Visualization;
using Zcu.Mve.Numerics;

namespace FenteLix
{
    /// <summary>
    /// Module for extracting all points in <see cref="VolData"/> out of as Point3D object.
    /// </summary>
    [ModuleInfo("Jan Novak", "", IconName="PointExtractor.ico", Category="GSVD06")]
    [PortInfo("input", "Volumetric data.")]
    [PortInfo("output", "Points and their values.")]
    class PointExtractor:Module
    {
        #region Fields
            /// <summary>
            /// Determines if data are to be recalculated.
            /// </summary>
        bool changed = true;

            /// <summary>
            /// Name of attribute for values in points.
            /// </summary>
        string valueAttrName = "";
            /// <summary>
            /// Difference in index between voxel that are to be extracted. For example: if stepOfSelection=3 then every third voxel will be extracted.
            /// </summary>
        int stepOfSelection = 1;
        #endregion

        #region Properties
            /// <summary>
            /// Name of attribute for values in points.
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
            /// Difference in index between voxel that are to be extracted. For example: if stepOfSelection=3 then every third voxel will be extracted. Value must be grater or equals to 1.
            /// </summary>
        [Category("Module Setup"),
        Description("Difference in index between voxel that are to be extracted. For example: if stepOfSelection=3 then every third voxel will be extracted. Value must be grater or equals to 1.")]
        public int StepOfSelection
        {
            get { return stepOfSelection; }
            set
            {
                // Steps below 1 would loop forever or index backwards, so they are rejected.
                if (value < 1)
                    throw new Exception("Value must be greater or equal than 1");
                stepOfSelection = value;
                changed = true;
            }
        }
        #endregion
        #region Constructor

        /// <summary>
        /// Constructor for a module. 
        /// </summary>
        public PointExtractor()
            : base()
        {
            AddInPort("input", typeof(VolData));
            AddOutPort("output", typeof(UnstrGrid));
        }
        #endregion

        #region Methods
        /// <summary>
        /// Writes configuration of the module to the XML element.
        /// </summary>
        /// <param name="config">Element for configuration.</param>
        public override void WriteConfig(XmlElement config)
        {
            XmlElement stepEl = config.OwnerDocument.CreateElement("step");
            stepEl.InnerText = stepOfSelection.ToString();
            config.AppendChild(stepEl);
            XmlElement valuesEl = config.OwnerDocument.CreateElement("valuesAttrName");
            valuesEl.InnerText = valueAttrName;
            config.AppendChild(valuesEl);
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
                        case "step":
                            // The value read from XML bypasses the check in StepOfSelection, so a
                            // stored step below 1 is accepted as it stands.
                            stepOfSelection = int.Parse(el.InnerText);
                            break;
                        case "valuesAttrName":
                            valueAttrName = el.InnerText;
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
        /// Executes the module. Test if data from inport are not the same as data in last execute method (or if module was sofware-changed). 
        /// Crates points from voxels that are in data, their values are used as attribute values and sends outpur points with values to the outport.
        /// </summary>
        public override void Execute()
        {
            try
            {
                if (IsAllDataSame() && !changed)
                {
                    return;
                }

                //read input data
                VolData vd = (VolData)GetInput("input");

                //initialization
                UnstrGrid us = new UnstrGrid();
                List<Point3D> points = new List<Point3D>();
                List<Scalar> vals = new List<Scalar>();

                //extracting points and their values
                int numOfPoints = 0;
                // Each axis keeps indices 0, s, 2s, and so on. With resolution 10 and step 3 that
                // gives 0, 3, 6, 9, so 4 points per axis and 64 points in all.
                for (int x = 0; x < vd.ResolutionX; x += stepOfSelection)
                    for (int y = 0; y < vd.ResolutionY; y += stepOfSelection)
                        for (int z = 0; z < vd.ResolutionZ; z += stepOfSelection)
                        {
                            // Points are placed in world coordinates from the volume's start and
                            // step, with z changing fastest in the output order.
                            Point3D pt = new Point3D(vd.StartX + vd.StepX * x, vd.StartY + vd.StepY * y, vd.StartZ + vd.StepZ * z);
                            points.Add(pt);
                            vals.Add(new Scalar(vd.Voxels[x, y, z]));
                            numOfPoints++;
                        }
               
                //creating proper storage (array) for points and values
                UniformDataArray pArr = new UniformDataArray(typeof(Point3D), numOfPoints);
                UniformDataArray vArr = new UniformDataArray(typeof(Scalar), numOfPoints);

                //adding values from list to storages
                //saving points to a UnstructuredGrid
                for (int i = 0; i < numOfPoints; i++)
                {
                    pArr[i] = points[i];
                    vArr[i] = vals[i];
                }
                us.Points = pArr;
                //saving values to a UnstructuredGrid
                us.AddPointAttrs(valueAttrName == "" ? "Values" : valueAttrName, vArr);

                //send data to the output port
                SetOutput("output", us);
                // Set only after the output is sent, so a failed run recomputes on the next
                // Execute.
                changed = false;

            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occured: " + e);
            }
        }
        #endregion
    }
}
