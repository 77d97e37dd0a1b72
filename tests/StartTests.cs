using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ZaldaFen.CompanyHog;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompanyHog.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithoutBundleLogsWritesConfigAndStops()
        {
            string dir = Path.Combine(Path.GetTempPath(), "companyhog-test-" + Path.GetRandomFileName());
            Paths.ConfigPath = dir;
            List<string> log = new List<string>();
            ManualLogSource.LineWritten += log.Add;
            try
            {
                // As the loader does it: a manager object and the plug-in component on it.
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            }
            finally { ManualLogSource.LineWritten -= log.Add; }

            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "companyhog");
            Assert.Contains("[Error  :CompanyHog] AssetBundle nicht gefunden: " + bundle, log);
            string cfg = File.ReadAllText(Path.Combine(dir, Plugin.Guid + ".cfg"));
            Assert.Contains("AufAbsteigen = B", cfg);
            Assert.Contains("Hoechstgeschwindigkeit = 20", cfg);
            Assert.Empty(Harmony.GetAllPatchedMethods());
            Assert.Null(Object.FindObjectOfType<HogController>());
        }
    }
}
