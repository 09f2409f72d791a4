/*
 * Drives PrintBarcode on a connected session and checks the bytes returned by
 * session.ReceivedUpTo("|") against exact expectations. For a one-dimensional type, the setting
 * commands must come first, then the symbology byte, the data length and the data. For a
 * two-dimensional type, a type-specific setup must come before a store command that carries the
 * data, and a print command must follow the store. Rejected data returns -500 and an unknown type
 * returns -501; neither sends a barcode command.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TelviDex.Tests
{
    public class BarcodeTests
    {
        /// <summary>
        /// Each row pairs a type code with a symbology byte that must appear in the stream; several
        /// types share one byte, as 103 and 105 both expect 0x44, and 104 and 106 both expect 0x43.
        /// </summary>
        [Theory]
        [InlineData(101, "01234567890", 0x41)]
        [InlineData(102, "012345678905", 0x42)]
        [InlineData(103, "1234567", 0x44)]
        [InlineData(104, "123456789012", 0x43)]
        [InlineData(105, "12345670", 0x44)]
        [InlineData(106, "1234567890128", 0x43)]
        [InlineData(107, "1234", 0x46)]
        [InlineData(108, "A12$+-./:D", 0x47)]
        [InlineData(109, "CODE 39-$%+./", 0x45)]
        [InlineData(110, "code93!", 0x48)]
        [InlineData(111, "{B128", 0x49)]
        public async Task OneDimensionalBarcodesFollowTheirSettingsAndAlignment(int type, string data, int symbology)
        {
            using (Session session = await Session.Connected())
            {
                // height 80, module width 3, right aligned, text below.
                Assert.Equal(0, await session.Sdk.PrintBarcode(data, type, 80, 3, 2, 2));

                byte[] received = session.ReceivedUpTo("|");
                // The call's arguments show up in order: alignment 2 after 0x1B 0x61 (followed by
                // two zeros), the text position 2 after 0x1D 0x48, 80 after 0x1D 0x68 and 3 after
                // 0x1D 0x77; then the symbology byte and the length, as 0x46, 4 and "1234" for
                // type 107.
                byte[] expected = Bytes.Of(0x1B, 0x61, 2, 0, 0, 0x1D, 0x48, 2, 0x1D, 0x66, 1, 0x1D, 0x68, 80, 0x1D, 0x77, 3, 0x1D, 0x6B, symbology, data.Length)
                    .Concat(Bytes.Of(data)).ToArray();
                Assert.Equal(expected, received.Take(expected.Length).ToArray());
                // Whatever follows the barcode up to the marker must be zero bytes, so any extra
                // command sent here fails the test.
                Assert.All(received.Skip(expected.Length), b => Assert.Equal(0, b));
            }
        }

        [Theory]
        [InlineData(200, 0x30, new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x30, 0x43, 0x03 })]
        [InlineData(202, 0x31, new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00, 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x04 })]
        [InlineData(203, 0x31, new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x31, 0x00, 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x04 })]
        [InlineData(204, 0x33, new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x33, 0x43, 0x03 })]
        [InlineData(205, 0x32, new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x32, 0x41, 0x32 })]
        [InlineData(206, 0x32, new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x32, 0x41, 0x33 })]
        [InlineData(207, 0x32, new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x32, 0x41, 0x34 })]
        public async Task TwoDimensionalBarcodesStoreTheDataThenPrintIt(int type, int function, byte[] setup)
        {
            using (Session session = await Session.Connected())
            {
                Assert.Equal(0, await session.Sdk.PrintBarcode(Bytes.Of("2D data"), type, 0, 4, 1, 0));

                byte[] received = session.ReceivedUpTo("|");
                // The store's length field of 10 is the 7 bytes of "2D data" plus the three bytes
                // function, 0x50 and 0x30; the print command carries only those three, hence 3.
                byte[] stored = Bytes.Of(0x1D, 0x28, 0x6B, 10, 0, function, 0x50, 0x30).Concat(Bytes.Of("2D data")).ToArray();
                byte[] printed = Bytes.Of(0x1D, 0x28, 0x6B, 3, 0, function, 0x51, 0x30);
                // The first seven bytes are the same for every type; only the 1 in third place
                // comes from the alignment argument.
                Assert.Equal(Bytes.Of(0x1B, 0x61, 1, 0x1D, 0x57, 0x80, 0x01), received.Take(7).ToArray());
                int store = Bytes.IndexOf(received, stored);
                // The setup may sit anywhere after the fixed prefix, as long as it comes before
                // the store; types 202 and 203 send two commands that differ only in the 0x32 or
                // 0x31 byte.
                Assert.True(Bytes.IndexOf(received, setup) is int at && at > 0 && at < store);
                // The print command must start right where the stored data ends, with nothing sent
                // in between.
                Assert.Equal(store + stored.Length, Bytes.IndexOf(received, printed));
            }
        }

        [Fact]
        public async Task BadDataAndUnknownTypesSendNoBarcode()
        {
            using (Session session = await Session.Connected())
            {
                // Each of these fails a rule of its type: 11 characters with a letter for 101,
                // which accepts 11 digits; three digits for 107, which accepts four; a single
                // character for 111; and byte 0x80, outside ASCII, for 110.
                Assert.Equal(-500, await session.Sdk.PrintBarcode("0123456789A", 101, 80, 3, 0, 2));
                Assert.Equal(-500, await session.Sdk.PrintBarcode("123", 107, 80, 3, 0, 2));
                Assert.Equal(-500, await session.Sdk.PrintBarcode("1", 111, 80, 3, 0, 2));
                Assert.Equal(-500, await session.Sdk.PrintBarcode(Bytes.Of(0x80, 0x41), 110, 80, 3, 0, 2));
                // Type 201 is not among the two-dimensional types listed above, and 99 is below
                // every one-dimensional type, so both return -501 rather than -500.
                Assert.Equal(-501, await session.Sdk.PrintBarcode("123", 201, 80, 3, 0, 2));
                Assert.Equal(-501, await session.Sdk.PrintBarcode("123", 99, 80, 3, 0, 2));

                // The 0x1D 0x6B pair that carried the symbology above must not appear anywhere in
                // what was received.
                Assert.Equal(-1, Bytes.IndexOf(session.ReceivedUpTo("|"), Bytes.Of(0x1D, 0x6B)));
            }
        }
    }
}
