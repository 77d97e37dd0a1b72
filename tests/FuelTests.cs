/*
 * The tests script the host with Run and read tank, can and credits from the state and tip lines.
 * One drains the tank and refills it from a bought can, one checks that a can is not used on a
 * bike held by the dock, and one that the terminal refuses the can without enough credits.
 */
using System.Linq;
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class FuelTests
    {
        [Fact]
        public void EmptyTankStopsTheEngineAndTheBoughtCanRefuelsIt()
        {
            // Action 12 is the 50 s hold that empties the tank, 18 the walk back with the full
            // can, 20 one second into the fill and 21 after it.
            string[] output = Run("config Tasten MotorradAbstellen F8", "config Benzin VollerTankMinuten 0.5", "config Motor KickstartErfolgProzent 100",
                "land", "type buy petroleum", "type confirm", "press F8", "wait 0.5", "interact HogSeatTrigger", "press K", "wait 1",
                "hold W 50", "wait 3", "look -90", "hold E 1", "goto PetrolCan(Clone)", "grab Petroleum Gallone", "goto CompanyHog", "use", "wait 1", "wait 4");

            Assert.Contains(output, l => l.StartsWith("Bestellt: 1x Petroleum Gallone. Dein Guthaben: $940."));
            Assert.Contains(output, l => l.StartsWith("Tip: Tank leer!"));
            Assert.Contains("Tank 0 % Motor aus", Bike(output, 12));
            Assert.Contains(" Hand Petroleum Gallone 100 %", State(output, 18));
            // One second into the fill: what left the can is in the tank.
            var during = System.Text.RegularExpressions.Regex.Match(State(output, 20), @"Hand Petroleum Gallone (\d+) % .* Tank (\d+) %");
            int can = int.Parse(during.Groups[1].Value), tank = int.Parse(during.Groups[2].Value);
            Assert.InRange(tank, 5, 95);
            // Because the can and the tank sum to 100, the fill moves fuel from can to tank,
            // starting from the empty tank.
            Assert.Equal(100, can + tank);
            Assert.Contains("Tank 100 %", Bike(output, 21));
            Assert.DoesNotContain(output, l => l.StartsWith("! "));
        }

        [Fact]
        public void ABikeOnTheMagnetDockIsNotRefuelled()
        {
            // Action 20 is the use of the can while the bike sits at the dock coordinates that
            // MagnetTests also checks.
            string[] output = Run("config Tasten MotorradAbstellen F8", "config Benzin VollerTankMinuten 0.05", "config Motor KickstartErfolgProzent 100", "land",
                "goto 20 0 -9", "look 0", "press F8", "goto CompanyHog", "interact HogSeatTrigger", "press K", "wait 8", "press K", "look -90", "hold E 1",
                "goto 11 0 -4.4", "interact HogMagnetTrigger", "wait 3", "goto CompanyHog", "give Petroleum Gallone", "use");

            // The refuel could never run on the carried bike, so it is not announced.
            Assert.Contains("CompanyHog (11.9, 0.1, -9.0)", Bike(output, 20));
            Assert.DoesNotContain(output, l => l.StartsWith("Tip: Tanken"));
        }

        [Fact]
        public void CanRefusedByTheTerminalWithTooFewCredits()
        {
            string[] output = Run("credits 50", "type buy petroleum", "type confirm");

            Assert.Contains("You could not afford these items!", output);
            Assert.DoesNotContain(output, l => l.StartsWith("Bestellt"));
        }
    }
}
