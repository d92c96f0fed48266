// The example host: a stand-in for the host program that loads the FenteLix modules. It runs a
// map: creates the modules by reflection, hands each its settings through ReadConfig, links
// their ports, puts values on in-ports, runs each Execute once in map order and prints the
// outputs. Paths in a map are relative to the map's folder.
//
//   Example.exe MAP [--save-map FILE] [--save-data MODULE.PORT FILE]
//
// <map>
//   <module name="loader" class="VolumetricLoader"> config element for ReadConfig </module>
//   <link from="loader.output" to="slicer.input" />
//   <value to="slicer.position" scalar="1.5" />      a Scalar
//   <value to="loader.file" string="volume.vol" />   an MveString
//   <value to="slicer.input" data="volume.xml" />    a data object read through ReadData
// </map>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Zcu.Mve.Core;
using Zcu.Mve.Numerics;
using Zcu.Mve.Strings;
using Zcu.Mve.Visualization;

namespace FenteLix.Example
{
    /// <summary>
    /// Runs one map from start to end. Main loads the map, builds every module, wires links and
    /// values into the in-ports, runs each module, and then saves what the options ask for. Modules
    /// share no state except through the OutPort objects their in-ports point at.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// How many voxels or array elements Print shows after a count or resolution.
        /// </summary>
        const int FirstEntries = 3;

        static int Main(string[] args)
        {
            // With no map argument the usage line goes to stderr and the exit code is 2, unlike 0
            // for a finished run.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe MAP [--save-map FILE] [--save-data MODULE.PORT FILE]");
                return 2;
            }
            // Option gives null when the flag is absent, so saveMap and saveData stay null and
            // their steps below are skipped.
            string saveMap = Option(args, "--save-map", 1)?[0];
            string[] saveData = Option(args, "--save-data", 2);
            // Output paths are made absolute before the current directory moves to the map's
            // folder. That keeps them relative to where the program was started, while map paths
            // resolve against the map.
            if (saveMap != null) saveMap = Path.GetFullPath(saveMap);
            if (saveData != null) saveData[1] = Path.GetFullPath(saveData[1]);

            XmlDocument map = new XmlDocument();
            map.Load(args[0]);
            // The map is already loaded, so only paths read later (ReadConfig settings and data=
            // values) are resolved against the map's folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));

            System.Reflection.Assembly modules = typeof(VolData).Assembly;
            var byName = new Dictionary<string, Module>();
            foreach (XmlElement el in map.DocumentElement.SelectNodes("module"))
            {
                // For example, class="Slicer" names FenteLix.Slicer in the assembly that defines
                // VolData. GetType with true throws on an unknown or differently cased name.
                // CreateInstance with true also accepts a non-public parameterless constructor.
                Module module = (Module)Activator.CreateInstance(modules.GetType("FenteLix." + el.GetAttribute("class"), true), true);
                module.ReadConfig(el);
                // A repeated module name makes Add throw, after the duplicate's ReadConfig has
                // already run.
                byName.Add(el.GetAttribute("name"), module);
            }
            foreach (XmlElement el in map.DocumentElement.SelectNodes("link"))
                In(byName, el.GetAttribute("to")).Link = Out(byName, el.GetAttribute("from"));
            foreach (XmlElement el in map.DocumentElement.SelectNodes("value"))
                In(byName, el.GetAttribute("to")).Link = new OutPort("value", typeof(IDataObject)) { Data = Value(el) };

            foreach (var entry in byName)
            {
                Console.WriteLine("== " + entry.Key + " (" + entry.Value.GetType().Name + ")");
                // A failing module is reported and the run goes on. Its out-ports are still
                // printed with whatever data they held.
                try
                {
                    entry.Value.Execute();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception in module " + entry.Key + ": " + e.Message + (e.InnerException == null ? "" : " (" + e.InnerException.Message + ")"));
                }
                foreach (OutPort port in entry.Value.OutPorts)
                    Print(entry.Key + "." + port.Name, port.Data);
            }

            if (saveMap != null)
            {
                foreach (XmlElement el in map.DocumentElement.SelectNodes("module"))
                {
                    // Setting IsEmpty drops the element's children but keeps its name and class
                    // attributes, so WriteConfig writes the current settings into an empty
                    // element.
                    el.IsEmpty = true;
                    byName[el.GetAttribute("name")].WriteConfig(el);
                }
                map.Save(saveMap);
            }
            if (saveData != null)
                WriteData(Out(byName, saveData[0]).Data, saveData[1]);
            return 0;
        }

        /// <summary>
        /// Finds the first occurrence of the flag and returns up to count arguments after it; near
        /// the end of args it returns fewer.
        /// </summary>
        static string[] Option(string[] args, string name, int count)
        {
            int i = Array.IndexOf(args, name);
            return i < 0 ? null : args.Skip(i + 1).Take(count).ToArray();
        }

        static InPort In(Dictionary<string, Module> modules, string modulePort)
        {
            // "slicer.input" splits into the module key "slicer" and the port "input"; anything
            // after a second dot is ignored. An unknown module name throws KeyNotFoundException.
            string[] parts = modulePort.Split('.');
            return modules[parts[0]].GetInPort(parts[1]);
        }

        static OutPort Out(Dictionary<string, Module> modules, string modulePort)
        {
            string[] parts = modulePort.Split('.');
            return modules[parts[0]].GetOutPort(parts[1]);
        }

        static IDataObject Value(XmlElement el)
        {
            // The attributes are checked in order scalar, string, data, and the first one present
            // wins. The invariant culture makes "1.5" parse the same in every locale.
            if (el.HasAttribute("scalar")) return new Scalar(double.Parse(el.GetAttribute("scalar"), CultureInfo.InvariantCulture));
            if (el.HasAttribute("string")) return new MveString(el.GetAttribute("string"));
            return ReadData(el.GetAttribute("data"));
        }

        /// <summary>A data file: a "data" element naming the object's type and libraries, holding what WriteData wrote.</summary>
        static void WriteData(IDataObject data, string file)
        {
            using (XmlTextWriter wr = new XmlTextWriter(file, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                wr.WriteStartDocument();
                wr.WriteStartElement("data");
                wr.WriteAttributeString("type", data.GetType().FullName);
                // ReadData later joins type and lib into an assembly-qualified name, so only the
                // first library name is kept.
                wr.WriteAttributeString("lib", data.LibNames[0]);
                data.WriteData(wr);
                wr.WriteEndDocument();
            }
        }

        static IDataObject ReadData(string file)
        {
            using (XmlTextReader rd = new XmlTextReader(file))
            {
                // MoveToContent puts the reader on the root data element, where its type and lib
                // attributes are read and where data.ReadData starts.
                rd.MoveToContent();
                IDataObject data = (IDataObject)Activator.CreateInstance(Type.GetType(rd.GetAttribute("type") + ", " + rd.GetAttribute("lib"), true));
                data.ReadData(rd);
                return data;
            }
        }

        static void Print(string name, IDataObject data)
        {
            Console.WriteLine(name + ": " + (data == null ? "no data" : data.GetType().Name));
            // A VolData gets its three resolutions and first voxels. A Grid gets its points, its
            // point attributes, then each cell set followed by that set's attributes. Anything
            // else gets its ToString.
            if (data is VolData vol)
                Console.WriteLine("  resolution " + vol.ResolutionX + " x " + vol.ResolutionY + " x " + vol.ResolutionZ
                    + ", first voxels " + string.Join(" ", vol.Voxels.Cast<double>().Take(FirstEntries)));
            else if (data is Grid grid)
            {
                Print("points", grid.Points);
                foreach (var attr in grid.PointAttrs) Print("point attribute " + attr.Key, attr.Value);
                foreach (var cells in grid.Cells)
                {
                    Print("cells " + cells.Key, cells.Value);
                    foreach (var attr in grid.CellAttrs(cells.Key)) Print("cell attribute " + attr.Key, attr.Value);
                }
            }
            else if (data != null)
                Console.WriteLine("  " + data);
        }

        static void Print(string name, UniformDataArray array)
        {
            // A null array counts as zero and prints only the count.
            int count = array == null ? 0 : array.Count;
            Console.WriteLine("  " + name + ": " + count + (count == 0 ? "" : ", first " + string.Join(", ", array.Cast<object>().Take(FirstEntries))));
        }
    }
}
