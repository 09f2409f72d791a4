using System.Threading.Tasks;
using Xunit;

namespace TelviDex.Tests
{
    public class ConnectTests
    {
        [Fact]
        public async Task ConnectPrintAndCloseReachTheStandIn()
        {
            using (Session session = new Session())
            {
                Assert.Equal(0, await session.Sdk.PrinterConnectAsync(session.Address));
                Assert.Equal(0, session.Sdk.PrintText("Hello\n"));
                session.Sdk.ClosePrinter();

                // 0x1B 0x40 may appear anywhere, but "Hello\n" must sit at an index above 0, so
                // other bytes precede the text.
                Assert.True(session.Printer.WaitFor(r => Bytes.IndexOf(r, Bytes.Of(0x1B, 0x40)) >= 0 && Bytes.IndexOf(r, Bytes.Of("Hello\n")) > 0));
                Assert.True(session.Printer.WaitFor(r => session.Printer.Closed == 1));
                Assert.True(Bytes.IndexOf(session.Printer.Received, Bytes.Of(0x1D, 0x49, 0x43)) >= 0);
            }
        }

        [Fact]
        public async Task PrinterConnectRefusesAnOpenLinkAnUnknownModelABadAddressAndADeadPort()
        {
            using (Session session = await Session.Connected())
            {
                Assert.Equal(-101, await session.Sdk.PrinterConnectAsync(session.Address));
                session.Sdk.ClosePrinter();
                Assert.Equal(0, await session.Sdk.PrinterConnectAsync(session.Address));
                Assert.Equal(2, session.Printer.Connections);

                // An unknown model fails the check and leaves no link open to refuse the next one.
                session.Sdk.ClosePrinter();
                session.Printer.Model = "SPP-R999";
                // An unknown model returns -105, and the next connect with the right model
                // succeeds.
                Assert.Equal(-105, await session.Sdk.PrinterConnectAsync(session.Address));
                session.Printer.Model = "SPP-R210";
                Assert.Equal(0, await session.Sdk.PrinterConnectAsync(session.Address));
            }

            CyroviaWinPhoneSDK sdk = new CyroviaWinPhoneSDK();
            // An address with no host:port or IP form returns -108 before any connection is tried.
            Assert.Equal(-108, await sdk.PrinterConnectAsync("printer"));

            int deadPort = Session.DeadPort();
            int result = 0;
            // A refused port returns -101 and shows a message containing "refused", in any case.
            string shown = await Shown.While(async () => result = await sdk.PrinterConnectAsync("127.0.0.1:" + deadPort));
            Assert.Equal(-101, result);
            Assert.Contains("refused", shown, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
