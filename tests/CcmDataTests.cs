using System.Net.Http;
using RalvaVik.DataAccess.Stubs;
using Xunit;

namespace RalvaVik.DataAccess.Tests
{
    public class CcmDataTests
    {
        [Fact]
        public void IsCcmAllowedWhenTheAllowedModesInclude1()
        {
            using (new FirmwareStandIn())
            {
                Assert.True(CcmData.IsCcmAllowed);
            }
            using (new FirmwareStandIn(allowedControlModes: new[] { 2 }))
            {
                Assert.False(CcmData.IsCcmAllowed);
            }
        }

        [Fact]
        public void IsCcmAllowedThrowsWhenWsmanRefusesOrDoesNotAnswer()
        {
            using (new FirmwareStandIn(wsman: false))
            {
                Assert.Throws<HttpRequestException>(() => CcmData.IsCcmAllowed);
                // Another firmware serves WS-Management, with another local system account.
                using (new FirmwareStandIn(10001))
                {
                    Assert.Throws<HttpRequestException>(() => CcmData.IsCcmAllowed);
                }
            }
        }
    }
}
