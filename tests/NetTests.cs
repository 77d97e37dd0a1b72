using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static CompanyHog.Tests.Host;

namespace CompanyHog.Tests
{
    public class NetTests
    {
        // The bytes of each message with this id that the host sent to the client, in order.
        static string[] Sent(string[] output, int client, int id) =>
            output.Select(l => Regex.Match(l, "^Netz -> " + client + ": (\\w+) \\(Nachricht " + id + "\\)$")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToArray();

        // The same message as client 2 sends it: after the length and the id, the sender reads 2.
        static string From2(string hex) => hex.Substring(0, 6) + "0200000000000000" + hex.Substring(22);

        // Client 2 spawns its bike 0x40020001 3 m ahead of the player.
        const string Client2Bike = "peer 2 2A0001020000000000000001000240000000000000000000000040400000000000000000000000000000803F";

        [Fact]
        public void OwnSpawnAndStateReadBackIntoARemoteBike()
        {
            string[] mine = Run("host", "config Tasten MotorradAbstellen F8", "config Motor KickstartErfolgProzent 100", "land", "press F8", "wait 0.5",
                "interact HogSeatTrigger", "press K", "wait 2", "hold W 1", "look -90", "hold E 1");
            // The spawn, and the last state: after the dismount, the bike moved on, nobody on it.
            string spawn = Sent(mine, 2, 1).Single(), state = Sent(mine, 2, 2).Last();

            string[] output = Run("host", "land", "peer 2 " + From2(spawn), "peer 2 " + From2(state), "wait 1");

            Assert.Contains(output, l => l.Contains("[Netz] Motorrad von Mitspieler: CompanyHog #"));
            float z = Z(Bike(mine, 12));
            Assert.True(z - Z(Bike(output, 3)) > 2f);
            Assert.InRange(Z(Bike(output, 5)), z - 0.2f, z + 0.2f);
            Assert.Contains("Motor an", Bike(output, 5));
            Assert.DoesNotContain("Fahrer", Bike(output, 5));
        }

        [Fact]
        public void HostAppliesDamageFromClient2ToItsBikeRelaysItToClient3AndForwardsBlowsOnRemoteBikes()
        {
            // Message 6 from client 2: 20 damage (halved for a Hog) for the host's first bike, id 0x40000001.
            string damage = "1100" + "06" + "0200000000000000" + "01000040" + "0000A041";
            string[] output = Run("host", "config Tasten MotorradAbstellen F8", "land", "press F8", "wait 4.5", "peer 2 " + damage);

            Assert.Contains("01000040", Sent(output, 3, 1).Single());
            Assert.Contains("Leben 90", Bike(output, 6));
            Assert.Equal(new[] { damage }, Sent(output, 3, 6));
            Assert.Empty(Sent(output, 2, 6));

            // A blow on client 2's bike is not applied here but sent on as 20 damage.
            string[] blow = Run("host", "land", Client2Bike, "wait 1", "goto CompanyHog", "hit 2");
            Assert.Equal("1100060000000000000000010002400000A041", Sent(blow, 2, 6).Single());
            Assert.Contains("Leben 100", Bike(blow, 6));
        }

        [Fact]
        public void ARemoteRiderWhoGotOffBlocksTheBikeAgain()
        {
            // Client 2's bike 3 m ahead; the second player (client id 1) gets on and off it, then stands in its way.
            string[] output = Run("host", "land", Client2Bike, "wait 1",
                "peer 2 1100030200000000000000010002400100000000", "peer 2 0D000402000000000000000100024000", "mate 0 0 12",
                "config Motor KickstartErfolgProzent 100", "goto CompanyHog", "interact HogSeatTrigger", "press K", "wait 2", "hold W 4");

            Assert.InRange(Z(Bike(output, 13)), 9f, 11.5f);
        }

        [Fact]
        public void ShortOrUnknownMessagesAreIgnored()
        {
            string[] output = Run("host", "land",
                "peer 2 0100",                              // a length past the bytes
                "peer 2 050001020000",                      // too short to name its sender
                "peer 2 0B00010200000000000000000100",      // a spawn cut off in its bike id
                "peer 2 090063020000000000000000");         // id 99

            Assert.Contains(output, l => l.Contains("[Netz] Lesen:"));
            Assert.DoesNotContain(output, l => l.StartsWith("Netz -> 3: 050001"));
            Assert.Contains(output, l => l.Contains("[Netz] Nachricht 1:"));
            Assert.DoesNotContain(output, l => l.Contains("[Netz] Nachricht 99"));
            Assert.DoesNotContain(output, l => l.Contains("CompanyHog ("));
            Assert.DoesNotContain(output, l => l.StartsWith("! "));
        }
    }
}
