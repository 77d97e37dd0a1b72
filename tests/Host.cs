/*
 * Run starts the example host as a separate dotnet process for every call, feeds it the actions
 * one per line and returns its output split into lines. State, Bike, Speed and Z then pick values
 * out of those lines.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CompanyHog.Tests
{
    // Runs the example host in a process of its own, as a fresh game would start, and returns its output.
    static class Host
    {
        public static string[] Run(params string[] actions)
        {
            string dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "CompanyHog.Example.dll") + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = dir
            };
            using (var p = Process.Start(psi))
            {
                // Closing stdin after the script ends the host's input. The whole output is read
                // before WaitForExit, so a full pipe cannot stall the child.
                p.StandardInput.Write(string.Join("\n", actions) + "\n");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Split('\n');
            }
        }

        // The state line printed after the given action (counted from 1).
        public static string State(string[] output, int action) => output.Where(l => l.StartsWith("Spieler")).ElementAt(action - 1);

        /// <summary>
        /// The trailing space keeps a name from matching a longer one, and First throws when no
        /// such segment exists.
        /// </summary>
        public static string Bike(string[] output, int action, string name = "CompanyHog") =>
            State(output, action).Split('|').Select(b => b.Trim()).First(b => b.StartsWith(name + " "));

        public static float Speed(string bike) => float.Parse(Regex.Match(bike, @"([-\d.]+) m/s").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Z takes the third number of the first bracketed triple; in a bike segment, that triple
        /// is its position.
        /// </summary>
        public static float Z(string bike) => float.Parse(Regex.Match(bike, @"\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)").Groups[3].Value, CultureInfo.InvariantCulture);
    }
}
