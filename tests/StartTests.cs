/*
 * The tests build a World in this process and check the plugin's start from its log, loaded
 * assets, the controller object, Harmony patches and the written config. The theory breaks the
 * asset bundle on disk to show the start stopping before any of that.
 */
using System.IO;
using CompanyHog.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ZaldaFen.CompanyHog;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompanyHog.Tests
{
    /// <summary>
    /// These tests share the bundle file on disk, the Harmony patches and objects found by name, so
    /// the assembly attribute above keeps tests from running in parallel.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartLoadsBundlePatchesAndCreatesController()
        {
            var world = new World();

            Assert.Contains("[Info   :CompanyHog] CompanyHog 1.1.5 geladen.", world.Log);
            foreach (Object asset in new Object[] { Plugin.BikePrefab, Plugin.StandPrefab, Plugin.CanPrefab, Plugin.ScoutPrefab, Plugin.TrailerPrefab, Plugin.IdleClip, Plugin.HighClip, Plugin.RaspClip })
                Assert.NotNull(asset);
            Assert.NotNull(GameObject.Find("CompanyHogController").GetComponent<HogController>());
            Assert.Contains(AccessTools.Method(typeof(Terminal), nameof(Terminal.ParsePlayerSentence)), Harmony.GetAllPatchedMethods());
            Assert.Contains("AufAbsteigen = B", File.ReadAllText(world.Plugin.Config.ConfigFilePath));
        }

        // The start stops before patching when the bundle is missing, and when the bike prefab is missing from it.
        [Theory]
        [InlineData(null, "[Error  :CompanyHog] AssetBundle nicht gefunden: ")]
        [InlineData("Assets/CompanyHog/Prefabs/CompanyHogBike.prefab", "[Error  :CompanyHog] Prefab CompanyHogBike fehlt im Bundle.")]
        public void StartStopsWithoutBundleOrBikePrefab(string dropped, string error)
        {
            // The bundle's text is kept so the finally block can restore it; in the delete case,
            // that write also recreates the file.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "companyhog");
            string text = File.ReadAllText(bundle);
            try
            {
                if (dropped == null) File.Delete(bundle);
                else File.WriteAllText(bundle, text.Replace("prefab " + dropped, "prefab Assets/Entfernt.prefab"));
                var world = new World();
                Assert.Contains(world.Log, l => l.StartsWith(error));
                Assert.DoesNotContain(world.Log, l => l.Contains("geladen."));
                Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
                Assert.Null(GameObject.Find("CompanyHogController"));
            }
            finally { File.WriteAllText(bundle, text); }
        }
    }
}
