/*
 * Each test runs the host with a script and reads health, position or death from the state line
 * printed after a numbered action, counting from 1. Riding supplies eight actions first, so a
 * test's own actions start at 9.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class DamageTests
    {
        // Landed, a Hog spawned 3 m ahead (along +z) and past its 4 s spawn grace, the player on its seat with the engine running.
        static string[] Riding(params string[] actions) =>
            new[] { "config Tasten MotorradAbstellen F8", "config Motor KickstartErfolgProzent 100", "land", "press F8", "wait 4", "interact HogSeatTrigger", "press K", "wait 1" }
                .Concat(actions).ToArray();

        /// <summary>
        /// If no "Leben" number is present, the group is empty and float.Parse throws, so the test
        /// fails instead of reading zero.
        /// </summary>
        static float Health(string part) => float.Parse(Regex.Match(part, @"Leben (\d+)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void BlowsAreHalvedForTheHogAndTheTestKeyIsNot()
        {
            // Health after actions 7, 8 and 10 goes from 100 to 90, 75 and 50: the two hits take
            // 10 and 15, and the test key takes 25.
            string[] output = Run("config Tasten MotorradAbstellen F8", "config Tasten SchadenTest F7", "land", "press F8", "wait 5",
                "goto 0 0 1", "hit 2", "hit 3", "interact HogSeatTrigger", "press F7");

            Assert.Equal(90f, Health(Bike(output, 7)));
            Assert.Equal(75f, Health(Bike(output, 8)));
            Assert.Equal(50f, Health(Bike(output, 10)));
            Assert.DoesNotContain(output, l => l.StartsWith("! "));
        }

        [Fact]
        public void WallCrashesCostOnlyAboveCrashMin()
        {
            string[] slow = Run(Riding("wall 5 3", "hold W 3"));
            string[] fast = Run(Riding("wall 27 3", "hold W 5"));

            Assert.True(Z(Bike(slow, 10)) < 7f);               // stopped at the wall, at about 4 m/s
            Assert.Equal(100f, Health(Bike(slow, 10)));
            Assert.InRange(Health(Bike(fast, 10)), 85f, 95f);  // about 12 m/s: 7 over the limit, 7 * 7 * 0.33 / 2
        }

        [Fact]
        public void LowEdgesCostNothing()
        {
            string[] output = Run(Riding("wall 27 0.5", "hold W 5"));

            Assert.True(Z(Bike(output, 10)) < 29f);
            Assert.Equal(100f, Health(Bike(output, 10)));
        }

        [Fact]
        public void FallsCostOnlyAboveFallMin()
        {
            // Action 10 is the wait after the 3 m drop and action 12 the wait after the 10 m drop.
            string[] output = Run(Riding("drop 3", "wait 2", "drop 10", "wait 3"));

            Assert.Equal(100f, Health(Bike(output, 10)));
            Assert.InRange(Health(Bike(output, 12)), 80f, 95f);
        }

        [Fact]
        public void HeadOnAtFullSpeedExplodesKillsTheRiderHurtsTheMateAndLeavesAnEngine()
        {
            // Action 11 is the ten-second run at the wall at z 100. In its state line, segment 0
            // is the player and segment 1 the mate.
            string[] output = Run(Riding("wall 100 3", "mate 6 0 100", "hold W 10"));

            string bike = Bike(output, 11), engine = Bike(output, 11, "V-type engine");
            Assert.Contains(output, l => l.Contains("[Schaden] EXPLOSION"));
            Assert.Matches(@"Leben 0 Tank \d+ % Motor aus$", bike);
            Assert.Contains("Leben 0 tot", State(output, 11).Split('|')[0]);
            Assert.Equal(50f, Health(State(output, 11).Split('|')[1]));
            // The engine segment shows "Wert" where bikes show "Leben", so the word is swapped to
            // reuse Health.
            Assert.InRange(Health(engine.Replace("Wert", "Leben")), 40f, 70f);
            Assert.InRange(Z(engine) - Z(bike), -1.5f, 1.5f);
        }

        [Fact]
        public void LandminesHurtBikesLessFurtherOut()
        {
            string[] output = Run("config Tasten MotorradAbstellen F8", "land", "press F8", "wait 5", "goto 0 0 -10", "mine 0 0 30", "mine 0 0 9", "mine 0 0 5");

            // far is the loss from the mine at z 9 and near the further loss from the mine at z 5;
            // the mine at z 30 costs nothing.
            float far = 100f - Health(Bike(output, 7)), near = Health(Bike(output, 7)) - Health(Bike(output, 8));
            Assert.Equal(100f, Health(Bike(output, 6)));
            Assert.True(far > 0f && near > far + 10f);
        }
    }
}
