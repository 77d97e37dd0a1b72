/*
 * Each test scripts the host and follows items, players and the trailer through the state lines.
 * They cover an item carried in the Hog's bag, a mate riding behind, cargo in the Scout's trailer
 * behind its cover, and a can in the Scout's side bag. Hog is the five-action prefix that lands
 * with a Hog ahead, and Mate pulls the mate's segment out of a state line.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class StorageTests
    {
        static readonly string[] Hog = { "config Tasten MotorradAbstellen F8", "config Motor KickstartErfolgProzent 100", "land", "press F8", "wait 0.5" };

        /// <summary>
        /// Group 1 is empty when no mate segment follows a '|', and Z then fails to parse that
        /// empty string.
        /// </summary>
        static string Mate(string state) => Regex.Match(state, @"\| (Mitspieler [^|]*)").Groups[1].Value;

        [Fact]
        public void HeldItemRidesInTheBagAndIsTakenBack()
        {
            // Action 6 is the X press with empty hands, 7 the given engine and 9 the second X that
            // stores it. Action 13 is the ride away, and 16 the grab from the bag.
            string[] output = Run(Hog.Concat(new[] { "press X", "give V-type engine", "goto 0 0 1.4", "press X",
                "interact HogSeatTrigger", "press K", "wait 2", "hold W 2", "look -90", "hold E 1", "grab V-type engine" }).ToArray());

            Assert.Contains("Hand V-type engine", State(output, 7));
            Assert.DoesNotContain("Hand", State(output, 9));
            Assert.Single(output, l => l.StartsWith("Tip: In Tasche links"));   // X with empty hands stores nothing
            Assert.True(Z(Bike(output, 13)) > 8f);
            Assert.Contains("Hand V-type engine", State(output, 16));           // out of reach had it stayed behind
            Assert.DoesNotContain(output, l => l.StartsWith("! "));
        }

        [Fact]
        public void MateRidesBehindGetsOffAndIsReleasedWhenTheBikeGoes()
        {
            // Action 8 seats the mate, 11 ends the ride, 13 is the mate's dismount and 16 the
            // remount. Action 17 is the spawn key that replaces the bike, freeing the mate before
            // the jump at 18.
            string[] output = Run(Hog.Concat(new[] { "interact HogSeatTrigger", "mate 1 0 2", "mate interact HogSeatTrigger", "press K", "wait 2",
                "hold W 2", "mate look -90", "mate hold E 1", "wait 1", "mate goto CompanyHog", "mate interact HogSeatTrigger", "press F8", "jump" }).ToArray());

            Assert.Contains("Sozius Mitspieler", Bike(output, 8));
            Assert.EndsWith("sitzt", Mate(State(output, 8)).Trim());
            Assert.True(Z(Mate(State(output, 11))) > Z(Mate(State(output, 8))) + 4f);
            Assert.DoesNotContain("Sozius", Bike(output, 13));
            Assert.DoesNotContain("sitzt", Mate(State(output, 13)));
            Assert.Contains("Sozius Mitspieler", Bike(output, 16));
            Assert.DoesNotContain("sitzt", State(output, 17));
            Assert.DoesNotContain("Fahrer", Bike(output, 17));
            Assert.Contains("springt", State(output, 18));
        }

        [Fact]
        public void TrailerFollowsTakesCargoAndTheClosedCoverLocksIt()
        {
            // Action 10 follows the ride with the trailer, and the engine goes in at 15. The first
            // cover use at 24 closes the cover, so the grab at 25 fails; the second at 26 opens it
            // for the grab at 27.
            string[] output = Run("config Tasten ScoutAbstellen F9", "config Motor KickstartErfolgProzent 100", "land", "press F9", "wait 0.5",
                "interact HogSeatTrigger", "press K", "wait 2", "hold W 1.5", "wait 3", "look -90", "hold E 1",
                "give V-type engine", "goto -1 0 7", "interact AnhaengerAblegen", "wait 0.5", "goto CompanyScout", "interact HogSeatTrigger",
                "hold W 1", "wait 3", "look -90", "hold E 1", "goto -1 0 10", "interact AnhaengerRolltor", "grab V-type engine",
                "interact AnhaengerRolltor", "grab V-type engine");

            string scout = Bike(output, 10, "CompanyScout");
            Assert.True(Z(scout) > 8f);
            Assert.Matches(@"Anhaenger \(0\.0, 0\.6, ([-\d.]+)\) Achse \(0\.0, 0\.4, ", scout);   // axle on the ground, wheel radius up
            float hitch = float.Parse(Regex.Match(scout, @"Anhaenger \([^,]+, [^,]+, ([-\d.]+)\)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(Z(scout) - hitch, 1f, 2f);
            Assert.Single(output, l => l.Contains("[Scout] Ladung: V-type engine"));
            Assert.Contains(output, l => l.StartsWith("! nichts zum Aufheben"));
            Assert.Contains("Hand V-type engine", State(output, 27));
            Assert.DoesNotContain("Hand", State(output, 25));
        }

        [Fact]
        public void ScoutKeepsThePetrolCanInItsSideBagAndGivesItBack()
        {
            // Action 7 stows the held can, so the grab at 8 finds nothing. The bag's second use at
            // 10 brings the can out for the grab at 11.
            string[] output = Run("config Tasten ScoutAbstellen F9", "land", "press F9", "wait 0.5", "give Petroleum Gallone", "goto 0.8 0 2.4",
                "interact ScoutGallonenTasche", "grab Petroleum Gallone", "wait 1", "interact ScoutGallonenTasche", "grab Petroleum Gallone");

            Assert.Contains(output, l => l.StartsWith("Tip: Seitentasche - Gallone verstaut (100 %)."));
            Assert.DoesNotContain("Hand", State(output, 7));
            Assert.Single(output, l => l.StartsWith("! nichts zum Aufheben: Petroleum Gallone"));   // stowed, it is no item to pick up
            Assert.Contains("Hand Petroleum Gallone 100 %", State(output, 11));
        }
    }
}
