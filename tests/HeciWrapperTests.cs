using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using RalvaVik.DataAccess.MeData;
using RalvaVik.DataAccess.Stubs;
using Xunit;

// The HECI stand-in's state is process-wide and the firmware stand-in holds fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvaVik.DataAccess.Tests
{
    public class HeciWrapperTests
    {
        [DllImport("HeciWrapper")]
        static extern int HECI_OpenSessions();

        [Fact]
        public void LocalAmthiOnAmtFirmwareReadsTheAmtVersion()
        {
            using (new FirmwareStandIn())
            using (HeciWrapper heci = new HeciWrapper())
            {
                Assert.Equal(HeciWrapper.HeciStatus.Connected, heci.Status);
                Assert.Equal(HeciWrapper.IntelPlatform.IntelAMT, heci.Platform);
                Assert.Equal(11.8m, heci.GetVersion());
                Assert.NotNull(heci.MeInfo);
                Assert.NotNull(heci.ClientConnect);
            }
        }

        [Fact]
        public void LocalFwuConnectsTheFwuClient()
        {
            using (new FirmwareStandIn())
            using (HeciWrapper heci = new HeciWrapper("FWU"))
            {
                Assert.Equal(HeciWrapper.HeciStatus.Connected, heci.Status);
                Assert.NotNull(heci.FwuInfo);
                Assert.Null(heci.MeInfo);
            }
        }

        [Fact]
        public void LocalWithNothingAnsweringHasNoDriver()
        {
            using (HeciWrapper heci = new HeciWrapper())
            {
                Assert.Equal(HeciWrapper.HeciStatus.NoDriver, heci.Status);
            }
        }

        [Fact]
        public void LocalOnConsumerFirmwareTakesTheDriverVersion()
        {
            int openSessions = HECI_OpenSessions();
            using (new FirmwareStandIn(consumer: true))
            using (HeciWrapper heci = new HeciWrapper())
            {
                Assert.Equal(HeciWrapper.IntelPlatform.IntelConsumer, heci.Platform);
                Assert.Null(heci.MeInfo);
                // The HECI stand-in's driver is 11.7.
                Assert.Equal(11.7m, heci.GetVersion());
            }
            // Disposing ends the session that was reopened for the consumer platform.
            Assert.Equal(openSessions, HECI_OpenSessions());
        }

        [Fact]
        public void BridgeOnAmtFirmwareReadsTheAmtVersion()
        {
            using (new FirmwareStandIn(10001))
            using (HeciWrapper heci = new HeciWrapper("127.0.0.1", 10001))
            {
                Assert.Equal(HeciWrapper.IntelPlatform.IntelAMT, heci.Platform);
                Assert.Equal(11.8m, heci.GetVersion());
                Assert.Equal(11, heci.major);
                Assert.Equal(8, heci.minor);
            }
        }

        [Fact]
        public void BridgeWithNothingListeningIsConsumerWithoutVersion()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            ushort port = (ushort) ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();

            using (HeciWrapper heci = new HeciWrapper("127.0.0.1", port))
            {
                Assert.Equal(HeciWrapper.IntelPlatform.IntelConsumer, heci.Platform);
                Assert.Null(heci.MeInfo);
                Assert.Equal(0m, heci.GetVersion());
            }
        }

        [Fact]
        public void ExecuteCommandReturnsTheFirmwareReply()
        {
            // PROVISIONING_MODE, no data.
            byte[] request = { 1, 1, 0, 0, 0x08, 0, 0, 0x04, 0, 0, 0, 0 };
            using (new FirmwareStandIn())
            using (HeciWrapper heci = new HeciWrapper())
            {
                byte[] reply = heci.ExecuteCommand(request, 4096);
                Assert.Equal(0x04800008u, BitConverter.ToUInt32(reply, 4));
                Assert.Equal(reply.Length, HeciWrapper.GetHeciResponseMessageLength(reply));
            }
        }
    }
}
