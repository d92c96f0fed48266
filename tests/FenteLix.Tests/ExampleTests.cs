/*
 * Runs the built example host under mono twice. The first run uses the shipped slice map and saves
 * the loader's volume to a temporary data file. The second run uses a generated map that feeds
 * that file straight to a Slicer. Everything printed from slicer.output on must be the same in
 * both runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static FenteLix.Tests.Host;

namespace FenteLix.Tests
{
    public class ExampleTests
    {
        /// <summary>
        /// The shipped map is found from this test output folder by climbing five folders.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Runs the example host with mono, as the README does, and returns what it printed.</summary>
        static string Run(params string[] args)
        {
            // Each argument is put in double quotes so that a path with spaces reaches the host as
            // one argument.
            string arguments = string.Join(" ", new[] { Path.Combine(Bin, "Example.exe") }.Concat(args).Select(a => "\"" + a + "\""));
            using (Process process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // host. A nonzero exit code fails the test.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void ExampleSlicesAVolumeAndTheSameVolumeReadBackFromItsDataFile()
        {
            string data = Path.GetTempFileName();
            string first = Run(Path.Combine(Bin, "../../../../../example/slice.map.xml"), "--save-data", "loader.output", data);
            string map = WriteText("<map>", "<module name=\"slicer\" class=\"Slicer\"><plane>XY</plane></module>",
                "<value to=\"slicer.input\" data=\"" + data + "\" />", "<value to=\"slicer.position\" scalar=\"0.5\" />", "</map>");
            string second = Run(map);

            Assert.Contains("loader.output: VolData", first);
            Assert.Contains("slicer.output: TriangleMesh\n  points: 16", first);
            // The two outputs are compared from the first "slicer.output" to their ends; the
            // loader lines before it appear only in the first run.
            Assert.Equal(first.Substring(first.IndexOf("slicer.output")), second.Substring(second.IndexOf("slicer.output")));
        }
    }
}
