/*
 * The tests put a player near a Hog with a monster at 10 0 10. They read jumping, the held slot
 * and what the monster hears from the state lines, before and while riding.
 */
using System.Linq;
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class RiderPatchTests
    {
        // Landed, a monster 10 m off, a Hog spawned ahead; the config lines before it come from each test.
        static string[] Landed(params string[] config) =>
            config.Concat(new[] { "config Tasten MotorradAbstellen F8", "config Motor KickstartErfolgProzent 100", "land", "enemy 10 0 10", "press F8", "wait 0.5" }).ToArray();

        [Fact]
        public void JumpAndSlotScrollAreBlockedOnlyWhileRiding()
        {
            // After the six prefix actions, the jump at 7 and the scroll at 9 work on foot. After
            // mounting at 10, the jump at 11 and the scroll at 12 change nothing.
            string[] output = Run(Landed().Concat(new[] { "jump", "wait 1", "scroll", "interact HogSeatTrigger", "jump", "scroll" }).ToArray());

            Assert.Contains(" springt Slot 0", State(output, 7));
            Assert.Contains(" Slot 1", State(output, 9));
            Assert.Contains("Fahrer Player", State(output, 10));
            Assert.DoesNotContain("springt", State(output, 11));
            Assert.Contains(" Slot 1", State(output, 12));
        }

        [Fact]
        public void RunningEngineIsHeardByANearMonsterLouderWithRevs()
        {
            // The engine is off at action 8, idling after the kick by action 10 and revved after 2
            // s of throttle at action 11. The last check matches any value from 0.6 up to below
            // 0.7.
            string[] output = Run(Landed().Concat(new[] { "interact HogSeatTrigger", "wait 1", "press K", "wait 2", "hold W 2" }).ToArray());

            Assert.Contains("Monster (10.0, 0.0, 10.0) hoert 0.00", State(output, 8));
            Assert.Contains("Monster (10.0, 0.0, 10.0) hoert 0.55", State(output, 10));
            Assert.Contains("Monster (10.0, 0.0, 10.0) hoert 0.6", State(output, 11));
        }

        [Fact]
        public void NoNoiseForMonstersAtEngineNoiseZero()
        {
            string[] output = Run(Landed("config Motorrad MonsterHoerenMotor 0").Concat(new[] { "interact HogSeatTrigger", "press K", "wait 2", "hold W 2" }).ToArray());

            Assert.Contains("Motor an", State(output, 11));
            Assert.Contains("Monster (10.0, 0.0, 10.0) hoert 0.00", State(output, 11));
        }
    }
}
