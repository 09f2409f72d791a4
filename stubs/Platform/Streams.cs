// Stand-in for the Windows Runtime stream types (Windows.Storage.Streams) that TelviDex calls:
// DataWriter and DataReader over a socket's NetworkStream, and file streams for the imaging
// stand-in. Not the real platform.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public interface IInputStream
    {
    }

    public interface IOutputStream
    {
    }

    public interface IRandomAccessStream : IDisposable
    {
    }

    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
    }

    public enum UnicodeEncoding
    {
        Utf8 = 0,
    }

    /// <summary>The two directions of one socket's stream; socket failures become WinSock HResults.</summary>
    internal sealed class SocketStream : IInputStream, IOutputStream
    {
        private readonly NetworkStream _stream;

        public SocketStream(NetworkStream stream)
        {
            _stream = stream;
        }

        public async Task<int> ReadAsync(byte[] buffer)
        {
            try
            {
                return await _stream.ReadAsync(buffer, 0, buffer.Length);
            }
            catch (IOException e) when (e.InnerException is SocketException s)
            {
                throw Windows.Networking.Sockets.SocketError.ToException(s);
            }
        }

        public void Write(byte[] data)
        {
            try
            {
                _stream.Write(data, 0, data.Length);
            }
            catch (IOException e) when (e.InnerException is SocketException s)
            {
                throw Windows.Networking.Sockets.SocketError.ToException(s);
            }
        }
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream
    {
        public FileRandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    /// <summary>
    /// Collects what is written; StoreAsync sends it on the socket at once, in call order, before
    /// it returns.
    /// </summary>
    public sealed class DataWriter : IDisposable
    {
        private SocketStream _stream;
        private readonly MemoryStream _pending = new MemoryStream();

        public DataWriter(IOutputStream outputStream)
        {
            // Only this stub's socket stream is accepted; any other IOutputStream fails the cast,
            // unlike the platform.
            _stream = (SocketStream)outputStream;
        }

        public UnicodeEncoding UnicodeEncoding { get; set; }

        public void WriteBytes(byte[] value)
        {
            _pending.Write(value, 0, value.Length);
        }

        public void WriteByte(byte value)
        {
            _pending.WriteByte(value);
        }

        public uint WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteBytes(bytes);
            return (uint)bytes.Length;
        }

        public Task<uint> StoreAsync()
        {
            lock (_pending)
            {
                byte[] data = _pending.ToArray();
                _pending.SetLength(0);
                _stream.Write(data);
                return Task.FromResult((uint)data.Length);
            }
        }

        public IOutputStream DetachStream()
        {
            IOutputStream stream = _stream;
            _stream = null;
            return stream;
        }

        /// <summary>
        /// Disposing only drops the reference and leaves the socket open, whereas the platform's
        /// DataWriter closes its stream unless it was detached.
        /// </summary>
        public void Dispose()
        {
            _stream = null;
        }
    }

    /// <summary>
    /// LoadAsync(n) waits for the socket's next bytes and takes at most n of them, never reading
    /// ahead; 0 means the connection has ended.
    /// </summary>
    public sealed class DataReader : IDisposable
    {
        private SocketStream _stream;
        private readonly MemoryStream _loaded = new MemoryStream();

        public DataReader(IInputStream inputStream)
        {
            _stream = (SocketStream)inputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>
        /// InputStreamOptions is ignored: each call returns after a single socket read, as the
        /// platform does only with Partial; with None the platform waits for all count bytes or the
        /// stream's end.
        /// </summary>
        public async Task<uint> LoadAsync(uint count)
        {
            byte[] buffer = new byte[count];
            int read = count == 0 ? 0 : await _stream.ReadAsync(buffer);
            long position = _loaded.Position;
            _loaded.Seek(0, SeekOrigin.End);
            _loaded.Write(buffer, 0, read);
            _loaded.Position = position;
            return (uint)read;
        }

        public void ReadBytes(byte[] value)
        {
            if (_loaded.Length - _loaded.Position < value.Length)
            {
                throw new InvalidOperationException("Fewer bytes are loaded than asked for.");
            }
            _loaded.Read(value, 0, value.Length);
        }

        public byte ReadByte()
        {
            byte[] value = new byte[1];
            ReadBytes(value);
            return value[0];
        }

        public IInputStream DetachStream()
        {
            IInputStream stream = _stream;
            _stream = null;
            return stream;
        }

        /// <summary>
        /// As with DataWriter, the socket stays open, unlike on the platform.
        /// </summary>
        public void Dispose()
        {
            _stream = null;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>The platform's operations are Tasks here already.</summary>
        public static Task AsTask(this Task operation)
        {
            return operation;
        }
    }
}
