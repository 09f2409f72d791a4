/*
 * Tests status, power and raw reply calls. The printer's PaperEmpty, CoverOpen and PowerLevel
 * settings drive the values the SDK returns. One test connects with Connect instead of
 * PrinterConnectAsync and checks that calls stop after Disconnect.
 */
using System.Threading.Tasks;
using Xunit;

namespace TelviDex.Tests
{
    public class StatusTests
    {
        [Fact]
        public async Task PrinterStatusFollowsPaperAndCover()
        {
            using (Session session = await Session.Connected())
            {
                // The result is 0 with paper and the cover closed, 1 with the paper empty and 2
                // with the cover open.
                Assert.Equal(0, await session.Sdk.CheckPrinterStatusAsync());
                session.Printer.PaperEmpty = true;
                Assert.Equal(1, await session.Sdk.CheckPrinterStatusAsync());
                session.Printer.PaperEmpty = false;
                session.Printer.CoverOpen = true;
                Assert.Equal(2, await session.Sdk.CheckPrinterStatusAsync());
            }
        }

        [Fact]
        public async Task PowerLevelAndPowerStatusComeFromThePrinter()
        {
            using (Session session = await Session.Connected())
            {
                session.Printer.PowerLevel = 3;
                Assert.Equal(3, await session.Sdk.CheckPowerAsync());
                session.Printer.PowerLevel = 2;
                Assert.Equal(2, await session.Sdk.GetPowerStatusAsync());
                // The power calls send this sequence between them; WaitForBytes only checks that
                // it appears somewhere in the received bytes.
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x1D, 0x28, 0x45, 0x01, 0x00, 0x1F, 0x53, 0x11)));
            }
        }

        [Fact]
        public async Task DirectIOAndWriteReadPrinterReturnTheReply()
        {
            using (Session session = await Session.Connected())
            {
                session.Printer.CoverOpen = true;
                // DirectIOAsync sends the bytes and returns a reply of the given length; with the
                // cover open, the reply to 0x04 is 2.
                Assert.Equal(new byte[] { 2 }, await session.Sdk.DirectIOAsync(Bytes.Of(0x04), 1));
                // Ten bytes are asked for, and the reply, including its trailing zero byte, is
                // exactly ten bytes.
                Assert.Equal(Bytes.Of("_SPP-R210\0"), await session.Sdk.WriteReadPrinter(Bytes.Of(0x1D, 0x49, 0x43), 10));
                session.Printer.CoverOpen = false;
                // A reply shorter than the length asked for comes back as it arrived.
                Assert.Equal(new byte[] { 0 }, await session.Sdk.WriteReadPrinter(Bytes.Of(0x04), 4));
                // A zero length gives null.
                Assert.Null(await session.Sdk.WriteReadPrinter(Bytes.Of(0x04), 0));
            }
        }

        [Fact]
        public async Task StatusCallsWorkAfterConnectAndStopAfterDisconnect()
        {
            using (Session session = new Session())
            {
                // Connect takes the host and port separately.
                Assert.Equal(0, await session.Sdk.Connect("127.0.0.1", session.Printer.Port));
                session.Printer.PaperEmpty = true;
                session.Printer.PowerLevel = 1;
                Assert.Equal(1, await session.Sdk.CheckPrinterStatusAsync());
                Assert.Equal(1, await session.Sdk.CheckPowerAsync());
                Assert.Equal(new byte[] { 1 }, await session.Sdk.DirectIOAsync(Bytes.Of(0x04), 1));
                // Connect reads no model, and the power status is the R210's alone.
                Assert.Equal(0xFF, await session.Sdk.GetPowerStatusAsync());

                // After Disconnect, WriteReadPrinter returns null.
                session.Sdk.Disconnect();
                Assert.Null(await session.Sdk.WriteReadPrinter(Bytes.Of(0x04), 1));
            }
        }
    }
}
