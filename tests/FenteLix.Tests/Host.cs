using System;
using System.IO;
using System.Linq;
using Xunit;
using Zcu.Mve.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenteLix.Tests
{
    /// <summary>Does the host's part: links ports, feeds values and captures what modules print.</summary>
    static class Host
    {
        public static void Feed(Module module, string port, IDataObject data) =>
            module.GetInPort(port).Link = new OutPort("value", typeof(IDataObject)) { Data = data };

        public static void Link(Module from, string outPort, Module to, string inPort) =>
            to.GetInPort(inPort).Link = from.GetOutPort(outPort);

        public static IDataObject Output(Module module, string port = "output") => module.GetOutPort(port).Data;

        /// <summary>Runs Execute and returns what the module printed.</summary>
        public static string Execute(Module module)
        {
            TextWriter original = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                module.Execute();
            }
            finally
            {
                Console.SetOut(original);
            }
            return captured.ToString();
        }

        /// <summary>A volume file: six big-endian ints (tag, header length, X, Y, Z, bits per voxel),
        /// padding up to the header length, then one byte a voxel, x fastest.</summary>
        public static string WriteVolume(int rx, int ry, int rz, Func<int, int, int, int> value, int headerLength = 24)
        {
            string file = Path.GetTempFileName();
            var header = new[] { 7, headerLength, rx, ry, rz, 8 }.SelectMany(i => BitConverter.GetBytes(i).Reverse());
            var voxels = from z in Enumerable.Range(0, rz)
                         from y in Enumerable.Range(0, ry)
                         from x in Enumerable.Range(0, rx)
                         select (byte)value(x, y, z);
            File.WriteAllBytes(file, header.Concat(new byte[headerLength - 24]).Concat(voxels).ToArray());
            return file;
        }

        public static string WriteText(params string[] lines)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            return file;
        }
    }
}
