// Stand-in for the host program's Zcu.Mve.Numerics and Zcu.Mve.Strings: the value objects
// that the FenteLix modules use, with only the members that they call.
using System;
using System.Globalization;
using System.Xml;
using Zcu.Mve.Core;

namespace Zcu.Mve.Numerics
{
    /// <summary>Base of the value objects: the stand-in neither saves nor loads them.</summary>
    public abstract class ValueObject : IDataObject
    {
        public IDataObject DeepCopy() => (IDataObject)MemberwiseClone();
        public string[] LibNames => new[] { GetType().Assembly.GetName().Name };
        public void ReadData(XmlTextReader rd) => throw new NotSupportedException("The stand-in does not read values from files.");
        public void WriteData(XmlTextWriter wr) => throw new NotSupportedException("The stand-in does not write values to files.");
    }

    public class Scalar : ValueObject
    {
        readonly double value;
        public Scalar(double value) => this.value = value;
        public static explicit operator double(Scalar s) => s.value;
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public class VectorND
    {
        public VectorND(double[] values) => Values = values;
        public double[] Values { get; }
        public override string ToString() => Zcu.Mve.Visualization.Format.Of("VectorND", Values);
    }
}

namespace Zcu.Mve.Strings
{
    public class MveString : Zcu.Mve.Numerics.ValueObject
    {
        public MveString(string value) => Value = value;
        public string Value { get; }
        public override string ToString() => Value;
    }
}
