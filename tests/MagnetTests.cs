/*
 * Each test parks a bike near the ship, works the lever HogMagnetTrigger from 11 0 -4.4 and
 * follows the bike's position through the state lines. The bike is pulled onto the dock at x 11.9,
 * carried 100 m up after leaving, and back at y 0 once released.
 */
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class MagnetTests
    {
        [Fact]
        public void LeverPullsANearBikeOntoItsDockItFliesWithTheShipAndIsReleased()
        {
            // A Hog parked 4 m behind the ship's stern (x 13), then the player at the lever.
            string[] output = Run("config Tasten MotorradAbstellen F8", "land", "goto 20 0 -9", "look -90", "press F8", "goto 11 0 -4.4", "interact HogMagnetTrigger", "wait 3", "leave", "land", "interact HogMagnetTrigger", "wait 2");

            // Actions 6, 8, 9 and 12 come after the walk to the lever, the pull, the take-off and
            // the release.
            Assert.Contains("CompanyHog (17.0, 0.3, -9.0)", Bike(output, 6));
            Assert.Contains("CompanyHog (11.9, 0.1, -9.0)", Bike(output, 8));
            Assert.Contains("CompanyHog (11.9, 100.1, -9.0)", Bike(output, 9));
            Assert.Contains(output, l => l.StartsWith("Tip: Magnet aus"));
            // Free again: it settles on the ground by its own physics.
            Assert.Contains("CompanyHog (11.9, 0.0, -9.0)", Bike(output, 12));
        }

        [Fact]
        public void ARiddenBikeIsStoppedByThePullAndStaysOnTheDockWhenReleased()
        {
            // The player rides past the stern while the second player works the lever.
            string[] output = Run("config Tasten MotorradAbstellen F8", "config Motor KickstartErfolgProzent 100", "land", "goto 18 0 -14", "look 0", "press F8",
                "goto CompanyHog", "interact HogSeatTrigger", "press K", "wait 2", "mate goto 11 0 -4.4", "hold W 1.5", "mate interact HogMagnetTrigger", "wait 3",
                "mate interact HogMagnetTrigger", "wait 2");

            // The player is still the rider at action 12, after the 1.5 s ride. Action 16 comes
            // after the mate's second lever use, and the bike is still at the dock position.
            Assert.Contains("Fahrer Player", Bike(output, 12));
            Assert.Contains("CompanyHog (11.9, 0.0, -9.0)", Bike(output, 16));
        }

        [Fact]
        public void FarBikeIsLeftAlone()
        {
            string[] output = Run("config Tasten ScoutAbstellen F9", "land", "goto 50 0 -9", "look -90", "press F9", "goto 11 0 -4.4", "interact HogMagnetTrigger", "wait 3");

            Assert.Contains(output, l => l.StartsWith("Tip: Magnet an - Kein Motorrad in Reichweite (15 m)."));
            Assert.Contains("CompanyScout (47.0, ", Bike(output, 8, "CompanyScout"));
        }
    }
}
