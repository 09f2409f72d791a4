using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PrinterStandIn;
using Xunit;

// The tests share one machine-wide log file, console and paired-devices setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviDex.Tests
{
    /// <summary>A printer stand-in on a free loopback port and an SDK object for it.</summary>
    public sealed class Session : IDisposable
    {
        public readonly Printer Printer = new Printer();
        public readonly CyroviaWinPhoneSDK Sdk = new CyroviaWinPhoneSDK();

        public Session()
        {
            Printer.Start();
        }

        public string Address => "127.0.0.1:" + Printer.Port;

        /// <summary>Connected through PrinterConnectAsync, with the connect's own bytes cleared.</summary>
        public static async Task<Session> Connected()
        {
            Session session = new Session();
            Assert.Equal(0, await session.Sdk.PrinterConnectAsync(session.Address));
            Assert.True(session.Printer.WaitForBytes(new byte[] { 0x1B, 0x40 }));
            session.Printer.ClearReceived();
            return session;
        }

        /// <summary>A loopback port where nothing listens any more.</summary>
        public static int DeadPort()
        {
            using (Printer gone = new Printer())
            {
                gone.Start();
                return gone.Port;
            }
        }

        /// <summary>Everything the printer received once the given text has arrived after it.</summary>
        public byte[] ReceivedUpTo(string marker)
        {
            Assert.Equal(0, Sdk.PrintText(marker));
            Assert.True(Printer.WaitForBytes(Encoding.ASCII.GetBytes(marker)));
            byte[] received = Printer.Received;
            return received.Take(received.Length - marker.Length).ToArray();
        }

        public void Dispose()
        {
            Sdk.ClosePrinter();
            Printer.Dispose();
        }
    }

    public static class Shown
    {
        /// <summary>What the SDK showed in message boxes (the stand-in writes them to the console) while action ran.</summary>
        public static async Task<string> While(Func<Task> action)
        {
            System.IO.TextWriter console = Console.Out;
            System.IO.StringWriter shown = new System.IO.StringWriter();
            Console.SetOut(shown);
            try
            {
                await action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return shown.ToString();
        }
    }

    public static class Bytes
    {
        public static byte[] Of(params int[] values) => values.Select(v => (byte)v).ToArray();

        public static byte[] Of(string text) => Encoding.ASCII.GetBytes(text);

        public static int IndexOf(byte[] data, byte[] pattern) => data.AsSpan().IndexOf(pattern);
    }
}
