// Stand-in for the host program's Zcu.Mve.Core: the module base class, its ports, the data
// object interface and the attributes, with only the members that the FenteLix modules call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Zcu.Mve.Core
{
    public interface IDataObject
    {
        IDataObject DeepCopy();
        string[] LibNames { get; }
        void ReadData(XmlTextReader rd);
        void WriteData(XmlTextWriter wr);
    }

    /// <summary>An output port: holds the data object that its module (or the host) put on it.</summary>
    public class OutPort
    {
        public OutPort(string name, Type type)
        {
            Name = name;
            Type = type;
        }
        public string Name { get; }
        public Type Type { get; }
        public IDataObject Data { get; set; }
    }

    /// <summary>An input port: reads the data of the out-port that the host linked to it.</summary>
    public class InPort
    {
        public InPort(string name, Type type, bool required)
        {
            Name = name;
            Type = type;
            Required = required;
        }
        public string Name { get; }
        public Type Type { get; }
        public bool Required { get; }
        /// <summary>The linked out-port, null when unlinked.</summary>
        public OutPort Link { get; set; }
    }

    public abstract class Module
    {
        readonly List<InPort> inPorts = new List<InPort>();
        readonly List<OutPort> outPorts = new List<OutPort>();
        IDataObject[] lastInputs;

        public IEnumerable<OutPort> OutPorts => outPorts;
        /// <summary>The last fraction (0..1) that the module reported through ProgressInfo.</summary>
        public float Progress { get; private set; }

        protected void AddInPort(string name, Type type) => AddInPort(name, type, true);
        protected void AddInPort(string name, Type type, bool required) => inPorts.Add(new InPort(name, type, required));
        protected void AddOutPort(string name, Type type) => outPorts.Add(new OutPort(name, type));

        public InPort GetInPort(string name) => inPorts.First(p => p.Name == name);
        public OutPort GetOutPort(string name) => outPorts.First(p => p.Name == name);

        protected IDataObject GetInput(string name) => GetInPort(name).Link?.Data;
        protected void SetOutput(string name, IDataObject data) => GetOutPort(name).Data = data;

        /// <summary>
        /// True when every in-port holds the same data objects as at the previous call; false on
        /// the first call.
        /// </summary>
        protected bool IsAllDataSame()
        {
            IDataObject[] current = inPorts.Select(p => p.Link?.Data).ToArray();
            bool same = lastInputs != null && current.Zip(lastInputs, ReferenceEquals).All(equal => equal);
            lastInputs = current;
            return same;
        }

        protected void ProgressInfo(float fraction) => Progress = fraction;

        public abstract void Execute();
        public abstract void WriteConfig(XmlElement config);
        public abstract void ReadConfig(XmlElement config);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleInfoAttribute : Attribute
    {
        public ModuleInfoAttribute(string author, string description)
        {
            Author = author;
            Description = description;
        }
        public string Author { get; }
        public string Description { get; }
        public string IconName { get; set; }
        public string Category { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PortInfoAttribute : Attribute
    {
        public PortInfoAttribute(string portName, string description)
        {
            PortName = portName;
            Description = description;
        }
        public string PortName { get; }
        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DataObjectAttribute : Attribute
    {
        public DataObjectAttribute(string description) => Description = description;
        public string Description { get; }
    }
}
