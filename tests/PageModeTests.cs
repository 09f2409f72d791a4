/*
 * Tests page mode. Page commands return -107 until SelectPageMode(true), and values that do not
 * fit return -108. In page mode the settings and text are held until PrintDataInPM or FormFeed
 * sends them. ReceivedUpTo prints a marker and returns everything sent before it, so each test can
 * check the exact byte stream.
 */
using System.Threading.Tasks;
using Xunit;

namespace TelviDex.Tests
{
    public class PageModeTests
    {
        [Fact]
        public async Task PageIsHeldUntilPrintDataInPM()
        {
            using (Session session = await Session.Connected())
            {
                CyroviaWinPhoneSDK sdk = session.Sdk;
                Assert.Equal(0, sdk.SelectPageMode(true));
                Assert.Equal(0, sdk.SetPrintAreaInPM(0, 8, 384, 300));
                Assert.Equal(0, sdk.SetPrintDirectionInPM(49));
                Assert.Equal(0, sdk.SetHorizontalPositionInPM(20));
                Assert.Equal(0, sdk.SetVerticalPositionInPM(30));
                Assert.Equal(0, await sdk.SetPageModeArea(40));
                Assert.Equal(0, sdk.PrintText("page"));
                // Only the page-mode select arrives at once. The delay gives any wrongly unheld
                // bytes time to arrive before the test checks that none did.
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x1B, 0x4C)));
                await Task.Delay(100);
                Assert.Equal(Bytes.Of(0x1B, 0x4C), session.Printer.Received);

                Assert.Equal(0, sdk.PrintDataInPM());
                // Two-byte values are sent low byte first. The area 0, 8, 384, 300 becomes 0 0, 8
                // 0, 0x80 0x01 and 0x2C 0x01, since 384 is 0x0180 and 300 is 0x012C. The settings
                // follow in call order, then the held text, then a closing 0x0C.
                Assert.Equal(Bytes.Of(
                    0x1B, 0x4C, 0x1B, 0x57, 0, 0, 8, 0, 0x80, 0x01, 0x2C, 0x01, 0x1B, 0x54, 49, 0x1B, 0x24, 20, 0,
                    0x1D, 0x24, 30, 0, 0x1D, 0x5C, 40, 0, 'p', 'a', 'g', 'e', 0x0C), session.ReceivedUpTo("standard"));
            }
        }

        [Fact]
        public async Task PageCommandsNeedPageModeAndValuesThatFit()
        {
            using (Session session = await Session.Connected())
            {
                CyroviaWinPhoneSDK sdk = session.Sdk;
                // Outside page mode every page command, including FormFeed, returns -107.
                Assert.Equal(-107, sdk.SetPrintAreaInPM(0, 0, 384, 300));
                Assert.Equal(-107, sdk.SetPrintDirectionInPM(48));
                Assert.Equal(-107, sdk.SetHorizontalPositionInPM(0));
                Assert.Equal(-107, sdk.SetVerticalPositionInPM(0));
                Assert.Equal(-107, await sdk.SetPageModeArea(0));
                Assert.Equal(-107, sdk.PrintDataInPM());
                Assert.Equal(-107, sdk.FormFeed(1));

                Assert.Equal(0, sdk.SelectPageMode(true));
                // 65536 and -1 do not fit in two bytes, and direction 52 is refused while 49 is
                // accepted, so each of these calls returns -108.
                Assert.Equal(-108, sdk.SetPrintAreaInPM(0, 0, 65536, 300));
                Assert.Equal(-108, sdk.SetPrintDirectionInPM(52));
                Assert.Equal(-108, sdk.SetHorizontalPositionInPM(-1));
                Assert.Equal(-108, sdk.SetVerticalPositionInPM(65536));
                Assert.Equal(-108, await sdk.SetRelationVPositionInPageMode(65536));
            }
        }

        [Fact]
        public async Task FormFeedPrintsTheHeldPage()
        {
            using (Session session = await Session.Connected())
            {
                Assert.Equal(0, session.Sdk.SelectPageMode(true));
                Assert.Equal(0, session.Sdk.PrintText("held"));
                // The held page is sent first, followed by one 0x0C for each count, so 2 gives two
                // 0x0C bytes.
                Assert.Equal(0, session.Sdk.FormFeed(2));

                Assert.Equal(Bytes.Of(0x1B, 0x4C, 'h', 'e', 'l', 'd', 0x0C, 0x0C), session.ReceivedUpTo("standard"));
            }
        }

        [Fact]
        public async Task RelativeVerticalPositionAddsToThePrintersPosition()
        {
            using (Session session = await Session.Connected())
            {
                // The printer reports 100, which the SDK doubles before adding the offset.
                session.Printer.VerticalPosition = 100;
                Assert.Equal(0, session.Sdk.SelectPageMode(true));
                Assert.Equal(0, await session.Sdk.SetRelationVPositionInPageMode(50));
                Assert.Equal(0, session.Sdk.PrintDataInPM());

                // The position query is sent first. The printer reports 100, and 100·2+50 = 250 is
                // sent low byte first as 250 0; the closing 0x0C comes from PrintDataInPM.
                Assert.Equal(Bytes.Of(0x1B, 0x4C, 0x1D, 0x49, 0x67, 0x32, 0x1D, 0x5C, 250, 0, 0x0C), session.ReceivedUpTo("standard"));
            }
        }
    }
}
