/*
 * Checks the bytes that PrintImage and printBmpAsPageAsync send for small test pictures by turning
 * each received bit back into a pixel and comparing it with Black. PrintImage sends bands 24 dots
 * tall, with three bytes per column. printBmpAsPageAsync sends a single raster block with whole
 * bytes per row, or switches to the same banded form when the level reaches 10000.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TelviDex.Tests
{
    /// <summary>The test images are 40 x 30, white with a black square from (10, 5) to (25, 20).</summary>
    public class ImageTests
    {
        /// <summary>
        /// The pictures are read from a data folder under the test output directory.
        /// </summary>
        static string Image(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        /// <summary>
        /// Both bounds are inclusive, so the square is 16 by 16 pixels.
        /// </summary>
        static bool Black(int x, int y) => x >= 10 && x <= 25 && y >= 5 && y <= 20;

        [Fact]
        public async Task PrintImageSendsScaledEscStarBands()
        {
            using (Session session = await Session.Connected())
            {
                // Scaled to 80 dots wide, so 60 dots tall: three bands of 24.
                Assert.Equal(0, await session.Sdk.PrintImage(Image("square.bmp"), 80, 2, 50));

                byte[] received = session.ReceivedUpTo("|");
                Assert.Equal(Bytes.Of(0x1B, 0x61, 2), received.Take(3).ToArray());
                int at = 3;
                for (int band = 0; band < 3; band++)
                {
                    // The 80 and 0 are the column count, written low byte first.
                    Assert.Equal(Bytes.Of(0x1B, 0x2A, 0x21, 80, 0), received.Skip(at).Take(5).ToArray());
                    at += 5;
                    for (int x = 0; x < 80; x++)
                    {
                        for (int dot = 0; dot < 24; dot++)
                        {
                            int y = band * 24 + dot;
                            // Dot 0 is the high bit of the column's first byte, and dot 8 starts
                            // the second byte.
                            bool printed = (received[at + dot / 8] & (0x80 >> (dot % 8))) != 0;
                            // Each picture pixel becomes 2 by 2 dots; the third band covers rows
                            // 48 to 71, and its rows from 60 on must be blank.
                            Assert.Equal(y < 60 && Black(x / 2, y / 2), printed);
                        }
                        at += 3;
                    }
                    // Each band ends with 0x1B 0x4A 24, where the 24 matches the band height.
                    Assert.Equal(Bytes.Of(0x1B, 0x4A, 24), received.Skip(at).Take(3).ToArray());
                    at += 3;
                }
                // Nothing may follow the third band.
                Assert.Equal(received.Length, at);
            }
        }

        [Theory]
        [InlineData("square.bmp")]
        [InlineData("square.jpg")]
        [InlineData("square.gif")]
        public async Task PrintBmpAsPageSendsARasterOfThePicture(string file)
        {
            using (Session session = await Session.Connected())
            {
                // Width 2 keeps the image's own width.
                Assert.Equal(0, await session.Sdk.printBmpAsPageAsync(Image(file), 2, 1, 50));

                byte[] received = session.ReceivedUpTo("|");
                // After the alignment comes 0x1D 0x76 0x30 0, then 5,0 bytes per row (40 / 8) and
                // 30,0 rows.
                Assert.Equal(Bytes.Of(0x1B, 0x61, 1, 0x1D, 0x76, 0x30, 0, 5, 0, 30, 0), received.Take(11).ToArray());
                // The raster is followed by three padding bytes.
                Assert.Equal(Bytes.Of(0, 0, 0), received.Skip(11 + 5 * 30).ToArray());
                for (int y = 0; y < 30; y++)
                {
                    for (int x = 0; x < 40; x++)
                    {
                        // Row y starts at byte 11 + 5y, and the leftmost pixel of each byte is its
                        // high bit.
                        Assert.Equal(Black(x, y), (received[11 + y * 5 + x / 8] & (0x80 >> (x % 8))) != 0);
                    }
                }
            }
        }

        [Fact]
        public async Task PrintBmpAsPageWidthLevelAndMissingFile()
        {
            using (Session session = await Session.Connected())
            {
                CyroviaWinPhoneSDK sdk = session.Sdk;
                // 1 is the paper width, a width past the paper is capped, any other is used as given.
                Assert.Equal(0, await sdk.printBmpAsPageAsync(Image("square.bmp"), 1, 0, 50));
                // Paper width gives 48 bytes per row, and 32,1 is 288 rows, which is 30 × 384 /
                // 40; asking for 500 is capped to the same block.
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x1D, 0x76, 0x30, 0, 48, 0, 32, 1)));
                Assert.Equal(0, await sdk.printBmpAsPageAsync(Image("square.gif"), 500, 0, 50));
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x1D, 0x76, 0x30, 0, 48, 0, 32, 1)));
                session.Printer.ClearReceived();
                Assert.Equal(0, await sdk.printBmpAsPageAsync(Image("square.jpg"), 20, 0, 50));
                // A width of 20 rounds up to 3 bytes per row and scales the height to 15 rows,
                // which is 30 × 20 / 40.
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x1D, 0x76, 0x30, 0, 3, 0, 15, 0)));
                // A level of 10000 and up sends ESC * bands instead.
                Assert.Equal(0, await sdk.printBmpAsPageAsync(Image("square.bmp"), 2, 0, 10050));
                // At level 10050 the picture's own width of 40 appears in the band header.
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x1B, 0x2A, 0x21, 40, 0)));

                // A missing file returns -301, and the shown message names the file.
                string shown = await Shown.While(async () => Assert.Equal(-301, await sdk.printBmpAsPageAsync(Image("none.bmp"), 2, 0, 50)));
                Assert.Contains("none.bmp", shown);
            }
        }
    }
}
