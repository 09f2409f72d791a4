/*
 * Tests magnetic stripe reading against a test printer, connected through a Session. Each test
 * arms the reader with MSRReadReadyAsync and has the printer simulate a swipe. The tracks then
 * come back through the eventMSRRead handler, through ReadMsrData followed by MSRReadTrack, or
 * through MSRReadFullTrack. Track buffers are fixed-size byte arrays whose text ends at the first
 * zero byte. The tracks of one swipe are handed out once; a later read returns -603.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TelviDex.Tests
{
    public class MsrTests
    {
        /// <summary>
        /// Cuts a zero-padded track buffer at its first zero byte and decodes the rest as ASCII.
        /// For example, bytes 'T','1',0,0… give "T1", and an untouched buffer gives an empty
        /// string.
        /// </summary>
        static string Text(byte[] track) => Encoding.ASCII.GetString(track.TakeWhile(b => b != 0).ToArray());

        /// <summary>
        /// Passes three 120-byte buffers by ref to MSRReadTrack and asserts its return code against
        /// expected, which defaults to 0. It returns the three decoded tracks so a test can compare
        /// them as one array.
        /// </summary>
        static string[] ReadTracks(CyroviaWinPhoneSDK sdk, int expected = 0)
        {
            byte[] track1 = new byte[120], track2 = new byte[120], track3 = new byte[120];
            Assert.Equal(expected, sdk.MSRReadTrack(ref track1, ref track2, ref track3));
            return new[] { Text(track1), Text(track2), Text(track3) };
        }

        [Fact]
        public async Task EverySwipeRaisesTheEventWhileReading()
        {
            using (Session session = await Session.Connected())
            {
                BlockingCollection<string> swipes = new BlockingCollection<string>();
                // The handler joins the three tracks with "|" and returns 0. A BlockingCollection
                // lets the test wait for swipes that are raised on another thread.
                session.Sdk.eventMSRRead += (t1, t2, t3) => { swipes.Add(Text(t1) + "|" + Text(t2) + "|" + Text(t3)); return 0; };
                Assert.Equal(0, await session.Sdk.MSRReadReadyAsync());
                // The check is not awaited here, so it keeps running in the background and raises
                // the event for each swipe until it is cancelled.
                Task<int> reading = session.Sdk.MSRReadCheckAsync();
                // Printing is refused with -103 while the check is running.
                Assert.Equal(-103, session.Sdk.PrintText("blocked\n"));

                Assert.True(session.Printer.Swipe("%B4111?", ";4111=25?", "+99?"));
                // TryTake waits up to 5000 ms, so a missing event fails the test instead of
                // hanging it.
                Assert.True(swipes.TryTake(out string first, 5000));
                Assert.Equal("%B4111?|;4111=25?|+99?", first);
                // A second swipe during the same check also raises the event, so the check does
                // not stop after the first swipe.
                Assert.True(session.Printer.Swipe("A", "B", "C"));
                Assert.True(swipes.TryTake(out string second, 5000));
                Assert.Equal("A|B|C", second);

                // Cancelling ends the background check, which then completes with 0.
                Assert.Equal(0, await session.Sdk.CancelMsrRead());
                Assert.Equal(0, await reading);
            }
        }

        [Fact]
        public async Task TracksOfTheLastSwipeAreHandedOutOnce()
        {
            using (Session session = await Session.Connected())
            {
                Assert.Equal(0, await session.Sdk.MSRReadReadyAsync());
                session.Printer.Swipe("T1", "T2", "T3");
                // ReadMsrData waits for the swipe's data and stores the tracks that MSRReadTrack
                // then hands out.
                Assert.Equal(0, await session.Sdk.ReadMsrData());

                Assert.Equal(new[] { "T1", "T2", "T3" }, ReadTracks(session.Sdk));
                // The stored tracks are gone after the first read. This call returns -603 and
                // leaves the buffers zero, so they decode to empty strings.
                Assert.Equal(new[] { "", "", "" }, ReadTracks(session.Sdk, -603));
            }
        }

        [Fact]
        public async Task FullTrackJoinsTheTracksOnce()
        {
            using (Session session = await Session.Connected())
            {
                Assert.Equal(0, await session.Sdk.MSRReadReadyAsync());
                session.Printer.Swipe("T1", "T2", "T3");
                Assert.Equal(0, await session.Sdk.ReadMsrData());

                byte[] full = new byte[360];
                // The full track holds each track followed by 0x1C. With tracks "T1", "T2" and
                // "T3" the result is "T1\x1CT2\x1CT3\x1C"; 360 is the buffer length passed along.
                Assert.Equal(0, session.Sdk.MSRReadFullTrack(ref full, 360));
                Assert.Equal("T1\x1CT2\x1CT3\x1C", Text(full));
                // The joined tracks are also handed out once, so a second call returns -603.
                Assert.Equal(-603, session.Sdk.MSRReadFullTrack(ref full, 360));
            }
        }

        [Fact]
        public async Task TheReadersModeChoosesTheTracks()
        {
            using (Session session = await Session.Connected())
            {
                // With the reader's mode set to 'E', track 1 comes back empty while tracks 2 and 3
                // are kept.
                session.Printer.ReaderMode = 'E';
                Assert.Equal(0, await session.Sdk.MSRReadReadyAsync());
                session.Printer.Swipe("T1", "T2", "T3");
                Assert.Equal(0, await session.Sdk.ReadMsrData());
                Assert.Equal(new[] { "", "T2", "T3" }, ReadTracks(session.Sdk));
            }
        }

        [Fact]
        public async Task CancelEndsReadingAndReadsTheSettingsBack()
        {
            using (Session session = await Session.Connected())
            {
                // Cancelling when no read has been started returns -602.
                Assert.Equal(-602, await session.Sdk.CancelMsrRead());
                Assert.Equal(0, await session.Sdk.MSRReadReadyAsync());
                Task<int> reading = session.Sdk.MSRReadCheckAsync();
                // The delay lets the background check start before the received bytes are cleared,
                // so ReceivedUpTo sees only what cancelling sends.
                await Task.Delay(100);
                session.Printer.ClearReceived();

                Assert.Equal(0, await session.Sdk.CancelMsrRead());
                Assert.Equal(0, await reading);
                // The test pins the exact byte sequence sent after the cancel, up to the marker.
                // PrintText returning 0 for the marker also shows that the reading has ended.
                Assert.Equal(Bytes.Of(0x1B, 0x4D, 0x63, 0x1B, 0x4D, 0x49, 0x1D, 0x28, 0x45, 0x02, 0x00, 0x04, 0x08), session.ReceivedUpTo("printing again\n"));

                Task<int> again = session.Sdk.MSRReadCheckAsync();
                await Task.Delay(100);
                // MSRReadCancel ends a running check the same way CancelMsrRead does, and printing
                // then works again.
                Assert.Equal(0, await session.Sdk.MSRReadCancel());
                Assert.Equal(0, await again);
                Assert.Equal(0, session.Sdk.PrintText("and again\n"));
            }
        }

        [Fact]
        public async Task DataThatDoesNotEndTheReadIsRefused()
        {
            using (Session session = await Session.Connected())
            {
                Assert.Equal(0, await session.Sdk.MSRReadReadyAsync());
                // A status reply (no line feed) arrives, then the printer goes away.
                Assert.Equal(0, session.Sdk.PrintText(Bytes.Of(0x04)));
                // Waiting for the 0x04 byte and then briefly pausing ensures the printer handled
                // the request before it is disposed. ReadMsrData therefore meets a reply without a
                // line feed followed by a closed connection, and returns -110.
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x04)));
                await Task.Delay(100);
                session.Printer.Dispose();
                Assert.Equal(-110, await session.Sdk.ReadMsrData());
            }
        }

        [Fact]
        public async Task MixedSentinelsSplitTheTracks()
        {
            using (Session session = await Session.Connected())
            {
                // In sentinel mode 2 each track has its own start and end character. The SDK still
                // splits the swipe into the three tracks with the sentinels removed.
                session.Printer.SentinelMode = 2;
                session.Printer.SentinelStart = new[] { "%", ";", "|" };
                session.Printer.SentinelEnd = new[] { "?", "=", "!" };
                Assert.Equal(0, await session.Sdk.MSRReadReadyAsync());
                session.Printer.Swipe("ABC", "123", "XYZ");
                Assert.Equal(0, await session.Sdk.ReadMsrData());
                Assert.Equal(new[] { "ABC", "123", "XYZ" }, ReadTracks(session.Sdk));
            }
        }

        [Fact]
        public async Task ReaderControlAnswersTheReadersByte()
        {
            using (Session session = await Session.Connected())
            {
                // MSRControlAsync returns the reader's answer byte. That byte matches the enabled
                // state it sets on the printer: 0 for off and 1 for on.
                Assert.Equal(0, await session.Sdk.MSRControlAsync(0));
                Assert.Equal(0, session.Printer.ReaderEnabled);
                Assert.Equal(1, await session.Sdk.MSRControlAsync(1));
                Assert.Equal(1, session.Printer.ReaderEnabled);
            }
        }
    }
}
