using System.Linq;
using System.Text;
using Fennedor.Reactiv.Services;
using ShadowSense;
using Xunit;

namespace Fennedor.Tests.AppSettings
{
    /// <summary>
    /// The OSD link of the IWB on-screen menu: commands go to the display as RS232 pass-through
    /// packets the sensor bar accepts (at most MaxPayloadSize bytes), and its replies are cut into
    /// whole lines, a partial line waiting for the rest.
    /// </summary>
    public class OSDCommunicationRulesTests
    {
        [Fact]
        public void LongCommandIsSplitIntoRs232PacketsTheBarAccepts()
        {
            string command = "8 s " + new string('x', 2 * ComPassThroughData.MaxPayloadSize) + "\r";

            var packets = OSDCommunicationService.ToPackets(command).ToList();

            Assert.Equal(3, packets.Count);
            Assert.All(packets, p =>
            {
                Assert.Equal(ComPassThroughPacketType.RS232, p.PacketType);
                Assert.InRange(p.Payload.Count, 1, ComPassThroughData.MaxPayloadSize);
            });
            Assert.Equal(command, Encoding.ASCII.GetString(packets.SelectMany(p => p.Payload).ToArray()));
        }

        [Fact]
        public void ReplyIsCutIntoWholeLinesAndKeepsThePartialLine()
        {
            var buffer = new StringBuilder("8 g a050\r8 g b0");

            var lines = OSDCommunicationService.TakeLines(buffer);

            Assert.Equal(new[] { "8 g a050\r" }, lines);
            Assert.Equal("8 g b0", buffer.ToString());

            buffer.Append("30\r");
            Assert.Equal(new[] { "8 g b030\r" }, OSDCommunicationService.TakeLines(buffer));
            Assert.Equal(0, buffer.Length);
        }
    }
}
