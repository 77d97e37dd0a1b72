/*
 * The tests type terminal commands into the host. They read either the text the terminal prints
 * back or the credits and bike from the state lines.
 */
using System.Linq;
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class ShopTests
    {
        /// <summary>
        /// Screen collects the lines after the echoed command "&gt; action" up to the next state
        /// line. A command that was never echoed gives index -1, so reading then starts at the
        /// first line.
        /// </summary>
        static string Screen(string[] output, string action)
        {
            int i = System.Array.IndexOf(output, "> " + action);
            return string.Join("\n", output.Skip(i + 1).TakeWhile(l => !l.StartsWith("Spieler")));
        }

        [Fact]
        public void OrderWithDenyConfirmAndASecondOrderRefused()
        {
            // The confirm at action 5 buys the Hog and leaves 630 credits. The order at actions 6
            // and 7 is refused as a second Hog.
            string[] output = Run("type store", "type hog", "type deny", "type bike", "type confirm", "type motorrad", "type confirm");

            Assert.Contains("* Company Cruiser  //  Preis: $370\n* Company Hog  //  Preis: $370", Screen(output, "type store"));
            Assert.Contains("Gesamtpreis: $370.", Screen(output, "type hog"));
            Assert.Contains("Bestellung abgebrochen.", Screen(output, "type deny"));
            Assert.Contains("Dein Guthaben: $630.", output);
            Assert.Contains("Ihr habt schon einen Company Hog. Mehr als einen gibt es nicht.", output);
        }

        [Fact]
        public void OrderRefusedWithTooFewCredits()
        {
            string[] output = Run("config Shop Preis3 1500", "type hog", "type confirm");

            Assert.Contains("Du hast nicht genug Credits fuer den Company Hog ($1500).", output);
        }

        [Fact]
        public void LandingBringsTheOrderedHogByDropship()
        {
            // The arrival notice falls between 19 and 21 s after landing. Action 7 is the second
            // confirm, still at 630 credits, and action 8 shows the delivered bike at rest.
            string[] output = Run("type hog", "type confirm", "land", "wait 19", "wait 2", "type hog", "type confirm", "wait 12");

            Assert.Contains(output, l => l.StartsWith("Tip: Lieferung - Das Lieferschiff mit deinem Motorrad kommt in ca. 20 Sekunden"));
            Assert.DoesNotContain("Lieferschiff im Anflug", Screen(output, "wait 19"));
            Assert.Contains("Lieferschiff im Anflug", Screen(output, "wait 2"));
            // While the dropship is on its way, a second Hog cannot be bought.
            Assert.Contains("Ihr habt schon einen Company Hog. Mehr als einen gibt es nicht.", output);
            Assert.Contains("Credits 630", State(output, 7));
            Assert.Contains("CompanyHog (-20.0, 0.0, 10.0) 0.0 m/s", Bike(output, 8));
            Assert.DoesNotContain(output, l => l.StartsWith("! "));
        }
    }
}
