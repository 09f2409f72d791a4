// Stand-in for an SPP-R210 mobile printer (TCP), used by the tests, the README and the example; not the real device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrinterStandIn
{
    public class Printer : IDisposable
    {
        static readonly byte[] NoCard = [0x02, 0x15, 0x00, 0xFF];
        static readonly Dictionary<int, int> Lengths = new Dictionary<int, int>
        {
            [0x1B40] = 2, [0x1B4C] = 2, [0x1B53] = 2, [0x1B24] = 4, [0x1B57] = 10,
            [0x1B21] = 3, [0x1B2D] = 3, [0x1B45] = 3, [0x1B47] = 3, [0x1B4A] = 3, [0x1B52] = 3, [0x1B54] = 3,
            [0x1B61] = 3, [0x1B64] = 3, [0x1B74] = 3, [0x1B7B] = 3, [0x1B33] = 3, [0x1B20] = 3,
            [0x1D24] = 4, [0x1D5C] = 4, [0x1D57] = 4, [0x1D4C] = 4,
            [0x1D21] = 3, [0x1D42] = 3, [0x1D48] = 3, [0x1D66] = 3, [0x1D68] = 3, [0x1D77] = 3, [0x084C] = 3,
        };
        static readonly byte[] SentinelQueryHead = [0x08, 0x4D, 0x53, 0x02, 0x00, 0x34];

        readonly object gate = new object();
        readonly List<byte> received = new List<byte>();
        readonly List<TcpClient> open = new List<TcpClient>();
        TcpListener listener;
        volatile bool disposed;
        int connections;
        int closed;

        volatile bool paperEmpty, coverOpen, cardPowered;
        volatile byte powerLevel, readerEnabled = 1;
        volatile int verticalPosition, sentinelMode, scrMode, scrVoltage = 1;
        volatile char readerMode = 'F';
        volatile string[] sentinelStart = { "%", ";", "+" }, sentinelEnd = { "?", "?", "?" };
        volatile byte[] cardAtr = { 0x3B, 0x02, 0x14, 0x50 };

        public Printer(int port = 0)
        {
            Port = port;
        }

        public int Port { get; private set; }
        public string Model { get; set; } = "SPP-R210";
        byte[] ModelReply => [.. Encoding.ASCII.GetBytes("_" + Model), 0x00];
        public int Connections { get { lock (gate) { return connections; } } }
        public int Closed { get { lock (gate) { return closed; } } }

        public bool PaperEmpty { get => paperEmpty; set => paperEmpty = value; }
        public bool CoverOpen { get => coverOpen; set => coverOpen = value; }
        public byte PowerLevel { get => powerLevel; set => powerLevel = value; }
        public int VerticalPosition { get => verticalPosition; set => verticalPosition = value; }
        public char ReaderMode { get => readerMode; set => readerMode = value; }
        public int SentinelMode { get => sentinelMode; set => sentinelMode = value; }
        public string[] SentinelStart { get => sentinelStart; set => sentinelStart = value; }
        public string[] SentinelEnd { get => sentinelEnd; set => sentinelEnd = value; }
        public byte[] CardAtr { get => cardAtr; set => cardAtr = value; }
        public bool CardPowered { get => cardPowered; set => cardPowered = value; }
        public int ScrMode { get => scrMode; set => scrMode = value; }
        public int ScrVoltage { get => scrVoltage; set => scrVoltage = value; }
        public byte ReaderEnabled { get => readerEnabled; set => readerEnabled = value; }

        public byte[] Received
        {
            get { lock (gate) { return received.ToArray(); } }
        }

        public void ClearReceived()
        {
            lock (gate)
            {
                received.Clear();
            }
        }

        public bool WaitFor(Func<byte[], bool> condition, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            bool result = condition(Received);
            while (!result && watch.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(10);
                result = condition(Received);
            }
            return result;
        }

        public bool WaitForBytes(byte[] pattern, int timeoutMs = 5000)
        {
            return WaitFor(data => data.AsSpan().IndexOf(pattern) >= 0, timeoutMs);
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            disposed = true;
            listener?.Stop();
            TcpClient[] all;
            lock (gate)
            {
                all = open.ToArray();
            }
            foreach (TcpClient client in all)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Card data arrives only when this is called, and it goes only to the newest open
        /// connection; false means none is open or the write failed.
        /// </summary>
        public bool Swipe(string track1, string track2, string track3)
        {
            TcpClient client;
            lock (gate)
            {
                client = open.Count > 0 ? open[open.Count - 1] : null;
            }
            if (client == null)
                return false;
            try
            {
                Send(client, SwipeReply(new[] { track1, track2, track3 }));
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("swipe not sent: " + e.Message);
                return false;
            }
        }

        async Task AcceptLoop()
        {
            while (!disposed)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                int id;
                lock (gate)
                {
                    if (disposed)
                    {
                        client.Close();
                        return;
                    }
                    id = ++connections;
                    open.Add(client);
                }
                Console.WriteLine("connection #" + id + " opened");
                _ = Task.Factory.StartNew(() => Serve(client, id), TaskCreationOptions.LongRunning);
            }
        }

        void Serve(TcpClient client, int id)
        {
            byte[] chunk = new byte[4096];
            byte[] pending = [];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    lock (gate)
                    {
                        received.AddRange(chunk.Take(count));
                    }
                    Console.WriteLine("<- #" + id + " " + Dump(chunk, count));
                    pending = [.. pending, .. chunk.AsSpan(0, count)];
                    int pos = 0;
                    while (pos < pending.Length)
                    {
                        int used = Parse(pending.AsSpan(pos), out byte[] reply);
                        if (used == 0)
                            break;
                        pos += used;
                        if (reply != null)
                            Send(client, reply);
                    }
                    pending = pending[pos..];
                }
            }
            catch (Exception e)
            {
                if (!disposed)
                    Console.WriteLine("connection #" + id + ": " + e.Message);
            }
            lock (gate)
            {
                open.Remove(client);
                if (!disposed)
                    closed++;
            }
            client.Close();
            Console.WriteLine("connection #" + id + " closed");
        }

        void Send(TcpClient client, byte[] reply)
        {
            lock (client)
            {
                client.GetStream().Write(reply, 0, reply.Length);
            }
            Console.WriteLine("-> " + Dump(reply, reply.Length));
        }

        // Returns the bytes the command at the start of b takes, or 0 when it is not complete yet.
        int Parse(ReadOnlySpan<byte> b, out byte[] reply)
        {
            reply = null;
            if (b[0] == 0x04)
            {
                reply = [(byte)(PaperEmpty ? 1 : CoverOpen ? 2 : 0)];
                return 1;
            }
            if (b[0] != 0x1B && b[0] != 0x1D && b[0] != 0x08 && b[0] != 0x1F && b[0] != 0x10)
                return 1;
            if (b.Length < 2)
                return 0;
            int key = (b[0] << 8) | b[1];
            if (Lengths.TryGetValue(key, out int length))
                return Need(b, length);
            if (key == 0x1B51)
            {
                reply = ModelReply;
                return 2;
            }
            if (key == 0x1F53)
                return Scr(b, out reply);
            if (key == 0x1069 || key == 0x1004)
                return Dle(b, out reply);
            if (key == 0x084D)
                return TrackSentinels(b, out reply);
            if (key != 0x1B2A && key != 0x1B4D && key != 0x1D49 && key != 0x1D76 && key != 0x1D6B && key != 0x1D28)
                return 1;
            if (b.Length < 3)
                return 0;
            int command = (key << 8) | b[2];
            switch (command)
            {
                case 0x1B4D63:
                    reply = [0x01, 0x0A];
                    return 3;
                case 0x1B4D49:
                    reply = [0x37, 0x80, (byte)ReaderMode, 0x00];
                    return 3;
                case 0x1D4943:
                    reply = ModelReply;
                    return 3;
                case 0x1D4967:
                    if (b.Length < 4)
                        return 0;
                    if (b[3] != 0x32)
                        return 3;
                    int position = VerticalPosition;
                    reply = [0x37, 0x67, (byte)position, (byte)(position >> 8)];
                    return 4;
                case 0x1D7630:
                    if (b.Length < 8)
                        return 0;
                    return Need(b, 8 + (b[4] + b[5] * 256) * (b[6] + b[7] * 256));
                case 0x1D286B:
                case 0x1D2845:
                    if (b.Length < 5)
                        return 0;
                    int size = b[3] + b[4] * 256;
                    if (command == 0x1D2845 && size == 1)
                    {
                        reply = [PowerLevel];
                        return 5;
                    }
                    if (command == 0x1D2845 && size == 2 && b.Length >= 7 && b[5] == 0x04 && b[6] == 0x08)
                    {
                        byte digit = (byte)(SentinelMode == 2 ? '1' : '0');
                        reply = [0x37, 0x21, 0x04, digit, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x00];
                    }
                    return Need(b, 5 + size);
            }
            if (key == 0x1B2A)
            {
                if (b.Length < 5)
                    return 0;
                int columns = b[3] + b[4] * 256;
                return Need(b, 5 + (b[2] == 32 || b[2] == 33 ? columns * 3 : columns));
            }
            if (key == 0x1D6B)
            {
                if (b[2] >= 0x41)
                    return b.Length < 4 ? 0 : Need(b, 4 + b[3]);
                int end = b.Slice(3).IndexOf((byte)0x00);
                return end < 0 ? 0 : end + 4;
            }
            return key == 0x1B4D || key == 0x1D49 ? 3 : 1;
        }

        int TrackSentinels(ReadOnlySpan<byte> b, out byte[] reply)
        {
            reply = null;
            int known = Math.Min(b.Length, SentinelQueryHead.Length);
            if (!b.Slice(0, known).SequenceEqual(SentinelQueryHead.AsSpan(0, known)))
                return 1;
            if (b.Length < 7)
                return 0;
            int track = b[6] - 0x31;
            if (track >= 0 && track <= 2)
            {
                reply = [0x37, 0x81, b[6], .. Encoding.Latin1.GetBytes(SentinelStart[track]), 0x1F,
                    .. Encoding.Latin1.GetBytes(SentinelEnd[track]), 0x00];
            }
            return 7;
        }

        int Scr(ReadOnlySpan<byte> b, out byte[] reply)
        {
            reply = null;
            if (b.Length < 3)
                return 0;
            byte[] atr = CardAtr;
            switch (b[2])
            {
                case 0x11:
                    reply = Frame([PowerLevel]);
                    return 3;
                case 0x16:
                    if (b.Length < 4)
                        return 0;
                    ReaderEnabled = b[3];
                    reply = Frame([b[3]]);
                    return 4;
                case 0x12:
                    if (atr != null)
                        CardPowered = true;
                    reply = atr == null ? NoCard : Frame(atr);
                    return 3;
                case 0x15:
                    if (b.Length < 4 || b.Length < 4 + b[3])
                        return 0;
                    reply = atr == null ? NoCard : Frame(CardPowered ? CardAnswer(b.Slice(4, b[3])) : [0x69, 0x85]);
                    return 4 + b[3];
                case 0x17:
                    reply = Frame([0x00, (byte)((atr != null ? 8 : 0) | (CardPowered ? 4 : 0) | (ScrVoltage & 3))]);
                    return 3;
                case 0x20:
                    if (b.Length < 4)
                        return 0;
                    reply = Frame([b[3]]);
                    return 4;
            }
            return 3;
        }

        int Dle(ReadOnlySpan<byte> b, out byte[] reply)
        {
            reply = null;
            if (b.Length < 3)
                return 0;
            byte[] atr = CardAtr;
            switch ((b[1] << 8) | b[2])
            {
                case 0x6911:
                    if (atr != null)
                        CardPowered = true;
                    reply = [(byte)(atr != null ? 0x06 : 0x15)];
                    break;
                case 0x6912:
                    if (atr != null)
                        CardPowered = true;
                    reply = atr == null ? [0x15, 0xFF] : [0x02, (byte)atr.Length, 0x00, 0x00, 0x00, .. atr];
                    break;
                case 0x6910:
                    CardPowered = false;
                    reply = [0x06];
                    break;
                case 0x0402:
                    reply = [(byte)(atr == null ? 0x08 : 0x00)];
                    break;
                case 0x0404:
                    reply = [(byte)(CardPowered ? 0x04 : 0x00)];
                    break;
                default:
                    // DLE i n with any other n sets the operation mode n.
                    if (b[1] != 0x69)
                        break;
                    ScrMode = b[2];
                    reply = [0x02, 0x00, (byte)(0x30 + ScrMode), 0x03];
                    break;
            }
            return 3;
        }

        byte[] SwipeReply(string[] tracks)
        {
            char mode = ReaderMode;
            int[] read = mode switch
            {
                'A' => [0],
                'B' => [1],
                'D' => [2],
                'C' => [0, 1],
                'E' => [1, 2],
                _ => [0, 1, 2],
            };
            StringBuilder text = new StringBuilder();
            if (SentinelMode == 2)
            {
                foreach (int i in read)
                {
                    text.Append(SentinelStart[i]).Append(tracks[i] ?? "").Append(SentinelEnd[i]);
                }
                text.Append('\n');
            }
            else
            {
                text.Append('\u0002').Append(mode).Append(read.Length == 1 ? "000" : "0000");
                text.Append(string.Join("\u001C", read.Select(i => tracks[i] ?? "")));
                text.Append("\u0003\n");
            }
            return Encoding.Latin1.GetBytes(text.ToString());
        }

        static byte[] CardAnswer(ReadOnlySpan<byte> apdu)
        {
            ReadOnlySpan<byte> data = apdu.Length > 5 ? apdu.Slice(5, Math.Min(apdu[4], apdu.Length - 5)) : [];
            return [.. data, 0x90, 0x00];
        }

        static byte[] Frame(byte[] data)
        {
            return [0x02, 0x80, (byte)data.Length, .. data, 0xFF];
        }

        static int Need(ReadOnlySpan<byte> b, int length)
        {
            return b.Length >= length ? length : 0;
        }

        static string Dump(byte[] data, int count)
        {
            int shown = Math.Min(count, 256);
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < shown; i++)
            {
                text.Append(data[i] >= 0x20 && data[i] < 0x7F ? (char)data[i] : '.');
            }
            string more = count > shown ? " ... (" + count + " bytes)" : "";
            return BitConverter.ToString(data, 0, shown).Replace('-', ' ') + more + "  |" + text + "|";
        }
    }
}
