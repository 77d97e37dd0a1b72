/*
 * The tests visit the company stand. It takes the container's place at the desk while there, sells
 * one Hog and refuses a buyer without enough credits. A rider who kicks the display bike's engine
 * or gets it started is shot, and a theft reported by a peer ends that guarding.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class StandTests
    {
        [Fact]
        public void TheStandTakesTheContainersPlaceAtTheDeskAndGivesItBackOnLeaving()
        {
            // Action 1 is on landing, action 2 at the company with the container hidden, and
            // action 3 after leaving with it back.
            string[] output = Run("land", "company", "leave");

            Assert.DoesNotContain("Container versteckt", State(output, 1));
            Assert.Contains(output, l => l.Contains("[Shop] Container 'ShippingContainer' ersetzt"));
            Assert.Contains(output, l => l.Contains("[Shop] aufgebaut"));
            Assert.EndsWith("Container versteckt", State(output, 2));
            Assert.DoesNotContain("Container versteckt", State(output, 3));
        }

        [Fact]
        public void TheHogBellSellsOneHogAndRefusesASecondAndTheScoutBellRefusesTooFewCredits()
        {
            // Action 4 buys the Hog, leaving 630 credits and the bike at the stand. Action 6
            // follows the second use of the bell and changes neither credits nor bike count. The
            // Scout bell at action 10 leaves the 100 credits untouched.
            string[] output = Run("company", "wait 1", "goto HogBuyTrigger", "interact HogBuyTrigger", "wait 2", "interact HogBuyTrigger",
                "wait 2", "credits 100", "goto ScoutBuyTrigger", "interact ScoutBuyTrigger");

            Assert.Contains("Credits 630", State(output, 4));
            Assert.Contains("CompanyHog (30.5, 0.4, 31.8)", State(output, 4));
            Assert.Contains(output, l => l.StartsWith("Tip: Schon vorhanden"));
            Assert.Contains("Credits 630", State(output, 6));
            Assert.Single(State(output, 6).Split('|'), p => p.Trim().StartsWith("CompanyHog "));
            Assert.Contains(output, l => l.StartsWith("Tip: Nicht genug Credits - Der Company Scout kostet $270. Ihr habt $100."));
            Assert.Contains("Credits 100", State(output, 10));
            Assert.DoesNotContain("CompanyScout", State(output, 10));
            Assert.DoesNotContain(output, l => l.StartsWith("! "));
        }

        [Fact]
        public void KickingOrStealingTheDisplayBikeGetsTheRiderShot()
        {
            // In the kicked run, the rider is alive at action 9 after the kicks and dead at action
            // 10, two seconds later. In the stolen run, the rider is dead by action 8.
            string[] kicked = Run("config Shop AusstellungsstueckStartChance 0", "company", "wait 1", "goto AusstellungsMotorrad", "interact HogSeatTrigger",
                "press K", "wait 1", "press K", "wait 2", "wait 2");
            string[] stolen = Run("host", "config Shop AusstellungsstueckStartChance 100", "company", "wait 1", "goto AusstellungsMotorrad", "interact HogSeatTrigger",
                "press K", "wait 2");

            // Sitting alone, the robot would shoot only after 10.4 s; two kicks bring that to about 4.4 s.
            Assert.Contains("Leben 100", State(kicked, 9).Split('|')[0]);
            Assert.Contains("Leben 0 tot", State(kicked, 10).Split('|')[0]);
            Assert.Contains(stolen, l => l.Contains("[Shop] Ausstellungs-Motorrad geklaut!"));
            Assert.Contains("Leben 0 tot", State(stolen, 8).Split('|')[0]);
            // The other players hear the robot's stage 3 and its cry before the shot.
            Assert.Contains(stolen, l => Regex.IsMatch(l, "^Netz -> 2: \\w{4}0F0{16}03000000000000001544494542"));
        }

        [Fact]
        public void ABikeStolenOnAnotherMachineIsNoLongerGuarded()
        {
            // Client 2 reports the theft of the display bike; the player here then sits on it.
            string[] output = Run("host", "config Shop AusstellungsstueckStartChance 0", "company", "wait 1", "peer 2 0D0008020000000000000001000240",
                "goto AusstellungsMotorrad", "interact HogSeatTrigger", "wait 12");

            // Action 8 is 12 s seated on the display bike, and no "Tip: Filialleiter" line
            // follows.
            Assert.Contains(output, l => l.Contains("[Shop] Ausstellungs-Motorrad geklaut!"));
            Assert.Contains("Fahrer Player", Bike(output, 8, "AusstellungsMotorrad"));
            Assert.DoesNotContain(output, l => l.StartsWith("Tip: Filialleiter"));
        }
    }
}
