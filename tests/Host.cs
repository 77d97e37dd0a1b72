using System.Diagnostics;
using System.IO;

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
                p.StandardInput.Write(string.Join("\n", actions) + "\n");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Split('\n');
            }
        }
    }
}
