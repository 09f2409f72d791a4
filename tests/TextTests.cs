/*
 * Tests text output. PrintText sends strings and bytes, and its styled overload sends only the
 * style commands that changed. The tests also cover the character set, margins, paper commands,
 * two-byte range checks, and label commands that need label mode. Each test checks the exact bytes
 * received before a "|" marker.
 */
using System.Threading.Tasks;
using Xunit;

namespace TelviDex.Tests
{
    public class TextTests
    {
        [Fact]
        public async Task PrintTextSendsStringsAndBytes()
        {
            using (Session session = await Session.Connected())
            {
                Assert.Equal(0, session.Sdk.PrintText("Grüße\n"));
                Assert.Equal(0, session.Sdk.PrintText(Bytes.Of(0x41, 0x0A)));
                // The string is sent as UTF-8, so ü becomes C3 BC and ß becomes C3 9F.
                Assert.Equal(Bytes.Of(0x47, 0x72, 0xC3, 0xBC, 0xC3, 0x9F, 0x65, 0x0A, 0x41, 0x0A), session.ReceivedUpTo("|"));
            }
        }

        [Fact]
        public async Task StyledTextSendsOnlyTheStyleChanges()
        {
            using (Session session = await Session.Connected())
            {
                // 1 FONTB, 4 underline, 8 reverse; size 0x11 double width and height.
                Assert.Equal(0, session.Sdk.PrintText("A", 1, 1 | 4 | 8, 0x11));
                // The style is unchanged from the previous call, so only 'B' is sent.
                Assert.Equal(0, session.Sdk.PrintText("B", 1, 1 | 4 | 8, 0x11));
                // 16 FONTC, 6 thick underline (with bit 2: bold), reverse off, normal size, left.
                Assert.Equal(0, session.Sdk.PrintText(Bytes.Of("C"), 0, 16 | 6, 0));

                // Each style setting is sent as a command with its value, in a fixed order:
                // alignment, font, bold, underline, reverse and size. For 'C', the attribute 16|6
                // gives font 2, bold 1 and underline 2, while reverse and size return to 0.
                Assert.Equal(Bytes.Of(
                    0x1B, 0x61, 1, 0x1B, 0x4D, 1, 0x1B, 0x45, 0, 0x1B, 0x2D, 1, 0x1D, 0x42, 1, 0x1D, 0x21, 0x11, 'A',
                    'B',
                    0x1B, 0x61, 0, 0x1B, 0x4D, 2, 0x1B, 0x45, 1, 0x1B, 0x2D, 2, 0x1D, 0x42, 0, 0x1D, 0x21, 0, 'C'), session.ReceivedUpTo("|"));
            }
        }

        [Fact]
        public async Task CharacterSetsMarginWidthAndPaperCommands()
        {
            using (Session session = await Session.Connected())
            {
                CyroviaWinPhoneSDK sdk = session.Sdk;
                Assert.Equal(0, sdk.SetCharacterSet(16));
                // Setting the same character set again sends nothing, since only one 0x1B 0x74
                // appears in the expected bytes.
                Assert.Equal(0, sdk.SetCharacterSet(16));
                Assert.Equal(16, sdk.GetCharacterSet());
                Assert.Equal(0, sdk.SetInterCharSet(13));
                Assert.Equal(13, sdk.GetInterCharSet());
                Assert.Equal(0, sdk.SetLeftMargin(300));
                // Width 0 is sent as 384, that is 0x80 0x01.
                Assert.Equal(0, sdk.SetPrintingWidth(0));
                // Any nonzero value, here 10, is sent as 1.
                Assert.Equal(0, sdk.SetUpsideDown(10));
                Assert.Equal(0, sdk.SetUpsideDown(0));
                Assert.Equal(0, sdk.InitializePrinter());
                Assert.Equal(0, sdk.LineFeed(2));
                Assert.Equal(0, sdk.AbosolutePosition(300));
                // 300 is sent as 0x2C 0x01, and 65535 as 0xFF 0xFF, the largest value the position
                // accepts.
                Assert.Equal(0, sdk.AbosolutePosition(65535));

                Assert.Equal(Bytes.Of(
                    0x1B, 0x74, 16, 0x1B, 0x52, 13, 0x1D, 0x4C, 0x2C, 0x01, 0x1D, 0x57, 0x80, 0x01,
                    0x1B, 0x7B, 1, 0x1B, 0x7B, 0, 0x1B, 0x40, 0x0A, 0x0A, 0x1B, 0x24, 0x2C, 0x01, 0x1B, 0x24, 0xFF, 0xFF), session.ReceivedUpTo("|"));
            }
        }

        [Fact]
        public async Task PositionsThatDoNotFitTwoBytesAreRefused()
        {
            using (Session session = await Session.Connected())
            {
                Assert.Equal(-108, session.Sdk.AbosolutePosition(65536));
                Assert.Equal(-108, session.Sdk.AbosolutePosition(-1));
                Assert.Equal(-108, session.Sdk.SetLeftMargin(65536));
                Assert.Equal(0, session.Sdk.SelectPageMode(true));
                Assert.Equal(-108, await session.Sdk.SetPageModeArea(65536));
                // 65535 still fits in two bytes and is accepted.
                Assert.Equal(0, await session.Sdk.SetPageModeArea(65535));
            }
        }

        [Fact]
        public async Task LabelCommandsNeedLabelMode()
        {
            using (Session session = await Session.Connected())
            {
                CyroviaWinPhoneSDK sdk = session.Sdk;
                // Outside label mode, label commands return -107.
                Assert.Equal(-107, sdk.AutoCalibration());
                Assert.Equal(-107, sdk.NextPosition());
                Assert.Equal(0, sdk.SelectLabelMode(true));
                Assert.Equal(0, sdk.AutoCalibration());
                Assert.Equal(0, sdk.NextPosition());
                Assert.Equal(0, sdk.SelectLabelMode(false));
                Assert.Equal(-107, sdk.NextPosition());

                // Mode on sends 0x08 0x4C 0x4C, calibration 0x08 0x4C 0x41, next position 0x0C and
                // mode off 0x08 0x4C 0x52. The refused calls add nothing to the byte stream.
                Assert.Equal(Bytes.Of(0x08, 0x4C, 0x4C, 0x08, 0x4C, 0x41, 0x0C, 0x08, 0x4C, 0x52), session.ReceivedUpTo("|"));
            }
        }
    }
}
