/*
 * Both tests bind the spawn keys through Keys, press them, and count the tip lines and bike
 * segments, once on foot and once while chat is open.
 */
using System.Linq;
using Xunit;

namespace CompanyHog.Tests
{
    public class SpawnTests
    {
        static readonly string[] Keys = { "config Tasten MotorradAbstellen F8", "config Tasten ScoutAbstellen F9" };

        [Fact]
        public void SpawnKeysPutOneHogAndOneScoutWithTrailerAheadOfThePlayer()
        {
            // Actions 4 and 5 press the Hog key twice and action 6 the Scout key. Both Hog tips
            // appear, yet the last state line holds a single Hog.
            string[] output = Host.Run(Keys.Concat(new[] { "look 90", "press F8", "press F8", "press F9", "wait 0.5" }).ToArray());

            Assert.Equal(2, output.Count(l => l.StartsWith("Tip: Company Hog - ")));
            Assert.Single(output, l => l.StartsWith("Tip: Company Scout - "));
            Assert.Contains(output, l => l.Contains("[Scout] Anhaenger dran"));
            string state = output.Last(l => l.StartsWith("Spieler"));
            // The second press replaced the first Hog: one of each, 3 m ahead of the player (who looks along +x).
            Assert.Single(state.Split('|'), b => b.Contains("CompanyHog (3.0, 0.3, 0.0)"));
            Assert.Single(state.Split('|'), b => b.Contains("CompanyScout (3.0, 0.3, 0.0)") && b.Contains("Anhaenger"));
            Assert.DoesNotContain(output, l => l.StartsWith("! "));
        }

        [Fact]
        public void NoSpawnWhileTypingChat()
        {
            // With chat open, neither key press spawns a bike or shows a tip.
            string[] output = Host.Run(Keys.Concat(new[] { "chat", "press F8", "press F9" }).ToArray());

            Assert.DoesNotContain(output, l => l.StartsWith("Tip: Company"));
            Assert.DoesNotContain("Company", output.Last(l => l.StartsWith("Spieler")));
        }
    }
}
