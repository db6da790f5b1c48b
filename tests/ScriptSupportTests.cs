using ccTalk;
using Xunit;

namespace CR5000ControlWPF.Tests
{
    public class ScriptSupportTests
    {
        [Fact]
        public void StatusMessagesCarryTheirTypeAsOneDigit()
        {
            Assert.Equal("TX:20050000120", new statusMessage(transactionMessageType.UPDATE, 500, 120).messageText);
            statusMessage interactive = new statusMessage(interactiveMessageType.SHOWWITHBUTTON, "Insert coins");
            Assert.Equal("IX:2Insert coins", interactive.messageText);
            Assert.Equal(interactiveMessageType.SHOWWITHBUTTON, interactive.interactiveMassageType);
            Assert.Equal("0", new statusMessage(interactiveMessageType.HIDE, "", false).messageText);
        }

        [Fact]
        public void BreaksDownAFirmwareRevision()
        {
            firmwareRevisionBreakdown hopper = new firmwareRevisionBreakdown("xch-S1-02-07");
            Assert.Equal(peripheralTypes.HOPPER_1, hopper.deviceType);
            Assert.Equal(2, hopper.major);
            Assert.Equal(7, hopper.minor);
            Assert.Equal(207, hopper.comparableValue);

            firmwareRevisionBreakdown unknown = new firmwareRevisionBreakdown("XCC-S1");
            Assert.Equal(peripheralTypes.All, unknown.deviceType);
            Assert.Equal(0, unknown.comparableValue);
        }
    }
}
