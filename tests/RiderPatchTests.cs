using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class RiderPatchTests
    {
        static readonly string[] Start = { "config Tasten MotorradAbstellen F8", "config Motor KickstartErfolgProzent 100", "land", "enemy 10 0 10", "press F8", "wait 0.5" };

        [Fact]
        public void JumpAndSlotScrollAreBlockedOnlyWhileRiding()
        {
            string[] output = Run(Start[0], Start[2], Start[4], Start[5], "jump", "wait 1", "scroll", "interact HogSeatTrigger", "jump", "scroll");

            Assert.Contains(" springt Slot 0", State(output, 5));
            Assert.Contains(" Slot 1", State(output, 7));
            Assert.Contains("Fahrer Player", State(output, 8));
            Assert.DoesNotContain("springt", State(output, 9));
            Assert.Contains(" Slot 1", State(output, 10));
        }

        [Fact]
        public void RunningEngineIsHeardByANearMonsterLouderWithRevs()
        {
            string[] output = Run(Start[0], Start[1], Start[2], Start[3], Start[4], Start[5], "interact HogSeatTrigger", "wait 1", "press K", "wait 2", "hold W 2");

            Assert.Contains("Monster (10.0, 0.0, 10.0) hoert 0.00", State(output, 8));
            Assert.Contains("Monster (10.0, 0.0, 10.0) hoert 0.55", State(output, 10));
            Assert.Contains("Monster (10.0, 0.0, 10.0) hoert 0.6", State(output, 11));
        }

        [Fact]
        public void NoNoiseForMonstersAtEngineNoiseZero()
        {
            string[] output = Run(Start[0], Start[1], "config Motorrad MonsterHoerenMotor 0", Start[2], Start[3], Start[4], Start[5], "interact HogSeatTrigger", "press K", "wait 2", "hold W 2");

            Assert.Contains("Motor an", State(output, 11));
            Assert.Contains("Monster (10.0, 0.0, 10.0) hoert 0.00", State(output, 11));
        }
    }
}
