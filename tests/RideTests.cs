/*
 * Mounted puts the player on a fresh Hog in six actions with the kickstart chance set. The tests
 * then compare speed, position and engine state between the state lines of successive actions.
 */
using System.Linq;
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class RideTests
    {
        // Landed, a Hog spawned 3 m ahead (along +z) and the player on its seat.
        static string[] Mounted(float kickChance, params string[] actions) =>
            new[] { "config Tasten MotorradAbstellen F8", "config Motor KickstartErfolgProzent " + kickChance, "land", "press F8", "wait 0.5", "interact HogSeatTrigger" }
                .Concat(actions).ToArray();

        [Fact]
        public void MountKickThrottleBrakeDismount()
        {
            // Action 9 ends 3 s of throttle and action 10 ends 0.5 s of brake; braked must be at
            // least 4 m/s under the throttle speed.
            string[] output = Run(Mounted(100, "press K", "wait 2", "hold W 3", "hold S 0.5", "look -90", "hold E 1"));

            Assert.Contains("Fahrer Player", Bike(output, 6));
            Assert.Contains("Motor an", Bike(output, 8));
            float throttle = Speed(Bike(output, 9)), braked = Speed(Bike(output, 10));
            Assert.InRange(throttle, 6f, 10f);     // 3 of the 7 s to 20 m/s
            Assert.InRange(braked, 0f, throttle - 4f);
            Assert.True(Z(Bike(output, 9)) > 15f);
            Assert.DoesNotContain("Fahrer", Bike(output, 12));
            Assert.DoesNotContain(output, l => l.StartsWith("! "));
        }

        [Fact]
        public void KicksFailAtChanceZero()
        {
            // At chance 0, none of the three kicks at actions 7, 9 and 11 starts the engine.
            string[] output = Run(Mounted(0, "press K", "wait 1", "press K", "wait 1", "press K", "wait 1"));

            Assert.Contains("Motor aus", Bike(output, 12));
            Assert.DoesNotContain(output, l => l.StartsWith("Tip: Motor laeuft"));
        }

        [Fact]
        public void HoldingSAtRestReverses()
        {
            string[] output = Run(Mounted(100, "press K", "wait 2", "hold S 2"));

            Assert.True(Z(Bike(output, 9)) < Z(Bike(output, 8)) - 0.5f);
        }

        [Fact]
        public void BoostPassesTopSpeedAndOverheatingDamagesTheBike()
        {
            // Action 9 ends 8 s of throttle at top speed, action 10 ends 2 s of boost past it, and
            // action 11 ends 6 s more of boost that leave health at 80.
            string[] output = Run(Mounted(100, "press K", "wait 2", "hold W 8", "hold W+Space 2", "hold W+Space 6"));

            Assert.InRange(Speed(Bike(output, 9)), 19.5f, 20.5f);
            Assert.True(Speed(Bike(output, 10)) > 22f);
            Assert.Contains(output, l => l.StartsWith("Tip: Motor ueberhitzt!"));
            Assert.Contains("Leben 80", Bike(output, 11));
        }

        [Fact]
        public void ASlopeSteeperThanMaxClimbLocksTheClimbAndRollsTheBikeBack()
        {
            // A 25° ramp from the player's feet; the Hog spawns 3 m ahead, above it, and lands on it facing uphill.
            static string[] OnRamp(int maxClimb) => Run("config Tasten MotorradAbstellen F8", "config Physik MaxSteigungGrad " + maxClimb, "land", "ramp 0 25",
                "goto 0 2 0", "press F8", "wait 1", "interact HogSeatTrigger", "hold W 1", "hold W 1");
            // The ramp is 25 degrees, so it is too steep with a limit of 15 and not with 39. After
            // the second hold, the steep run ends at least 0.3 m further back along z.
            string[] steep = OnRamp(15), climbable = OnRamp(39);

            Assert.Contains(steep, l => l.StartsWith("Tip: Zu steil"));
            Assert.DoesNotContain(climbable, l => l.StartsWith("Tip: Zu steil"));
            Assert.True(Z(Bike(steep, 10)) < Z(Bike(climbable, 10)) - 0.3f);
        }
    }
}
