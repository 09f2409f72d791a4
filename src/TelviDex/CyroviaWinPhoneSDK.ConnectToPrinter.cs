/*
 * Opens the class's shared printer socket from a typed address, treating an address with a dot as
 * "host:port" over the network and anything else as a Bluetooth host on service "1". It then sends
 * one greeting line, reports each step in a message box, and leaves the socket null on any
 * failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Windows.Networking.Sockets;
using System.Windows;

namespace TelviDex
{
    /// <summary>
    /// One socket for the SDK object, shared with the other parts of the class; each connect
    /// replaces the previous one, so only one printer link exists at a time.
    /// </summary>
    public partial class CyroviaWinPhoneSDK
    {
        public async Task ConnectToPrinter(string inputAddr)
        {
            if (_Socket != null)
                _Socket.Dispose();

            string Addr = null;
            string Port = null;

            try
            {
                Addr = inputAddr.Trim();
                MessageBox.Show(Addr);

                if (Addr.Contains(".") == true)
                {
                    MessageBox.Show("Ethernet");
                    string[] values = Addr.Split(':');
                    Addr = values[0];
                    Port = values[1];
                }
                else
                {
                    MessageBox.Show("Bluetooth");
                    Port = "1";
                }

                Windows.Networking.HostName hostname = new Windows.Networking.HostName(Addr);
                _Socket = new StreamSocket();

                await _Socket.ConnectAsync(hostname, Port);

                Windows.Storage.Streams.DataWriter writer = new Windows.Storage.Streams.DataWriter(_Socket.OutputStream);

                writer.WriteString("Seltetec Printer Connected.\n");
                // StoreAsync pushes the buffered text onto the socket.
                await writer.StoreAsync();
            }
            catch (Exception e)
            {
                // Parsing, connect and write failures all land here.
                MessageBox.Show(e.Message);
                if (_Socket != null)
                    _Socket.Dispose();
                _Socket = null;
            }
        }
    }
}
