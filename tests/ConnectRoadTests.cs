/*
 * Runs the SDK's connection paths against the PrinterStandIn printer. It covers
 * ConnectToPrinterAsync on the default port, Connect and Disconnect, the ConnectToPrinter
 * greeting, and Bluetooth-style addresses resolved through the TELVIDEX_PAIRED variable. A
 * TELVIDEX_PAIRED entry is name, address and host:port separated by commas, with entries separated
 * by semicolons. Tests that set the variable clear it afterwards, because it is process-wide and
 * would change what later tests find paired. The last test checks the lines LineFeed appends to a
 * log file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PrinterStandIn;
using Xunit;

namespace TelviDex.Tests
{
    public class ConnectRoadTests
    {
        [Fact]
        public async Task ConnectToPrinterAsyncReadsTheModelOnPort9100AndPrints()
        {
            // Port 9100 is fixed here rather than taken from a session, because
            // ConnectToPrinterAsync is given only an address; anything else listening on 9100
            // would make this test fail.
            using (Printer printer = new Printer(9100))
            {
                printer.Start();
                CyroviaWinPhoneSDK sdk = new CyroviaWinPhoneSDK();
                Assert.Equal(0, await sdk.ConnectToPrinterAsync("127.0.0.1"));
                // The stream must start with 0x1B 0x51, at index 0, before any other byte.
                Assert.Equal(0, Bytes.IndexOf(printer.Received, Bytes.Of(0x1B, 0x51)));
                Assert.Equal(0, sdk.PrintText("after model\n"));
                Assert.True(printer.WaitForBytes(Bytes.Of("after model\n")));
                // The whole model reply was read: the next query gets its own answer.
                printer.CoverOpen = true;
                // With the cover open the status check returns 2.
                Assert.Equal(2, await sdk.CheckPrinterStatusAsync());
                sdk.ClosePrinter();
            }
        }

        [Fact]
        public async Task ConnectWritesReadsAndDisconnectCloses()
        {
            using (Session session = new Session())
            {
                // Connect takes the port separately from the address and returns CYROVIA_SUCCESS.
                Assert.Equal(CyroviaConstants.CYROVIA_SUCCESS, await session.Sdk.Connect("127.0.0.1", session.Printer.Port));
                Assert.Equal(0, session.Sdk.PrintText("via Connect\n"));
                Assert.Equal(new byte[] { 0x5F, 0x53 }, await session.Sdk.WriteReadPrinter(Bytes.Of(0x1D, 0x49, 0x43), 2));
                Assert.True(session.Printer.WaitForBytes(Bytes.Of("via Connect\n")));

                session.Sdk.Disconnect();
                // One close is counted after Disconnect, and a later print returns -103 without
                // reaching the printer.
                Assert.True(session.Printer.WaitFor(r => session.Printer.Closed == 1));
                Assert.Equal(-103, session.Sdk.PrintText("not sent\n"));
            }
        }

        [Fact]
        public async Task ConnectRefusesNoAddressAndADeadPort()
        {
            CyroviaWinPhoneSDK sdk = new CyroviaWinPhoneSDK();
            // A null address returns CYROVIA_NO_ADDRESS, while a refused port returns
            // CYROVIA_FAIL; PrinterConnectAsync instead returns -101 for a refused port.
            Assert.Equal(CyroviaConstants.CYROVIA_NO_ADDRESS, await sdk.Connect(null, 9100));
            int deadPort = Session.DeadPort();
            Assert.Equal(CyroviaConstants.CYROVIA_FAIL, await sdk.Connect("127.0.0.1", deadPort));
        }

        [Fact]
        public async Task ConnectToPrinterGreetsOverEthernetAndBluetooth()
        {
            using (Session session = new Session())
            {
                string shown = await Shown.While(async () =>
                {
                    // The spaces around the address must not stop the connection, and the shown
                    // text must contain the bare address with "Ethernet" on the next line.
                    await session.Sdk.ConnectToPrinter(" " + session.Address + " ");
                    Assert.True(session.Printer.WaitForBytes(Bytes.Of("Seltetec Printer Connected.\n")));
                });
                Assert.Contains(session.Address + Environment.NewLine + "Ethernet", shown);

                Environment.SetEnvironmentVariable("TELVIDEX_PAIRED", "SPP-R210," + "00:11:22:33:44:55," + session.Address);
                session.Printer.ClearReceived();
                shown = await Shown.While(async () =>
                {
                    await session.Sdk.ConnectToPrinter("00:11:22:33:44:55");
                    Assert.True(session.Printer.WaitForBytes(Bytes.Of("Seltetec Printer Connected.\n")));
                });
                Environment.SetEnvironmentVariable("TELVIDEX_PAIRED", null);
                Assert.Contains("Bluetooth", shown);
                Assert.Equal(2, session.Printer.Connections);

                // A bare IP with no port opens no connection, and the count stays at 2, while the
                // shown text contains "outside the bounds".
                shown = await Shown.While(() => session.Sdk.ConnectToPrinter("127.0.0.1"));
                Assert.Contains("outside the bounds", shown);
                Assert.Equal(2, session.Printer.Connections);

                // A write through the link that ConnectToPrinter replaced reopens it and is sent.
                Assert.Equal(0, await session.Sdk.PrinterConnectAsync(session.Address));
                session.Printer.ClearReceived();
                await session.Sdk.ConnectToPrinter(session.Address);
                Assert.True(session.Printer.WaitForBytes(Bytes.Of("Seltetec Printer Connected.\n")));
                Assert.Equal(0, session.Sdk.SetAlignment(2));
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x1B, 0x61, 2)));
                // Worked count: two connections from the greetings, a third from
                // PrinterConnectAsync, a fourth from ConnectToPrinter, and a fifth when
                // SetAlignment writes through the replaced link.
                Assert.Equal(5, session.Printer.Connections);
            }
        }

        [Fact]
        public async Task PrinterConnectAsyncReachesAPairedBluetoothAddressOnly()
        {
            using (Session session = new Session())
            {
                Environment.SetEnvironmentVariable("TELVIDEX_PAIRED", "SPP-R210,00:11:22:33:44:55," + session.Address);
                try
                {
                    Assert.Equal(0, await session.Sdk.PrinterConnectAsync("00:11:22:33:44:55"));
                    Assert.Equal(0, session.Sdk.PrintText("over bluetooth\n"));
                    Assert.True(session.Printer.WaitForBytes(Bytes.Of("over bluetooth\n")));
                    // A fresh SDK given an address that is not in TELVIDEX_PAIRED returns -101.
                    Assert.Equal(-101, await new CyroviaWinPhoneSDK().PrinterConnectAsync("66:77:88:99:AA:BB"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("TELVIDEX_PAIRED", null);
                }
            }
        }

        [Fact]
        public async Task PairedPrintersAreFound()
        {
            CyroviaWinPhoneSDK sdk = new CyroviaWinPhoneSDK();
            Environment.SetEnvironmentVariable("TELVIDEX_PAIRED", "SPP-R210,00:11:22:33:44:55,127.0.0.1:1;Headset,66:77:88:99:AA:BB,127.0.0.1:2");
            try
            {
                var found = await sdk.discoverPrinterAsync();
                // discoverPrinterAsync returns every paired entry in order, each with ServiceName
                // "1", whatever its name.
                Assert.Equal(new[] { "SPP-R210", "Headset" }, found.Select(p => p.DisplayName));
                Assert.Equal(new[] { "00:11:22:33:44:55", "66:77:88:99:AA:BB" }, found.Select(p => p.HostName));
                Assert.All(found, p => Assert.Equal("1", p.ServiceName));

                // GetPairedPrinterList keeps only the SPP-R210 entry, drops the headset and shows
                // "(WLAN)" after its name.
                var printers = await sdk.GetPairedPrinterList();
                Assert.Equal("SPP-R210(WLAN)", Assert.Single(printers).DisplayName);
                Assert.Equal("00:11:22:33:44:55", printers[0].HostName);

                Environment.SetEnvironmentVariable("TELVIDEX_PAIRED", null);
                // With the variable unset, discovery returns an empty list and shows "No Paired
                // Printer.".
                string shown = await Shown.While(async () => Assert.Empty(await sdk.discoverPrinterAsync()));
                Assert.Contains("No Paired Printer.", shown);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELVIDEX_PAIRED", null);
            }
        }

        [Fact]
        public async Task LineFeedIsAppendedToTheLogInPictures()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "SelleNexLog.txt");
            using (Session session = await Session.Connected())
            {
                // The earlier length is kept so that only the text added by these two calls is
                // checked.
                long before = File.Exists(log) ? new FileInfo(log).Length : 0;
                Assert.Equal(0, session.Sdk.LineFeed(1));
                Assert.Equal(0, session.Sdk.LineFeed(1));

                string added = File.ReadAllText(log).Substring((int)before);
                // Each LineFeed call must add one line of a bracketed timestamp with seven
                // fractional digits, followed by "Line Feed".
                Assert.Equal(2, Regex.Matches(added, @"^\[ \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{7} \]   Line Feed$", RegexOptions.Multiline).Count);
            }
        }
    }
}
