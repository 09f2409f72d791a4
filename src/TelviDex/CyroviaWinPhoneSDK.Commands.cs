/*
 * Sends printer commands as byte sequences over a TCP stream socket, and reads replies,
 * magnetic-card track data and model information back from the same socket. Most public setters
 * check _PrinterStatus, build a short byte array and pass it through WriteToPrinter. The caching
 * setters update their field only when the write returns 0, so a repeat call with the same value
 * sends nothing. WriteToPrinter either sends at once or, while _PageMode is set, appends to
 * _PageData. ConnectToPrinterAsync must run first, because it creates _Socket and _Output and then
 * queries the model, which can close the connection again. The MSR methods share
 * _IsCheckMSRSetting, _PrinterStatus and the track buffers that GetTrackData fills.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls; 
using System.Collections.ObjectModel;
using System.Threading;

using Windows.Devices.Enumeration;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Diagnostics;

namespace TelviDex
{
    public partial class CyroviaWinPhoneSDK
    {
        #region //MSR Variable
        /// <summary>
        /// Raised by MSRReadMain after each card read, with the three per-track buffers as
        /// arguments. Subscribers must be attached before the read loop starts to see the first
        /// card.
        /// </summary>
        public event EventMSRDataGet eventMSRRead;
        #endregion

        #region //Basic
        #region //InitializePrinter
        /// <summary>
        /// Unlike the other commands, this one is refused only while the reader is in
        /// CYROVIA_STS_MSR_READY. It is still sent for any other nonzero status. No cached style
        /// field is reset here, so the cached values in the setters below keep their last value.
        /// </summary>
        public int InitializePrinter()
        {
            byte[] cmd = { 0x1B, 0x40 };

            //MSR mode
            if (CYROVIA_STS_MSR_READY == _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            return WriteToPrinter(cmd);
        }
        #endregion

        #region //LineFeed
        /// <summary>
        /// Builds one 0x0A byte per requested feed and sends them in a single write, so feedCount 3
        /// sends three bytes. A count of 0 writes an empty array.
        /// </summary>
        public int LineFeed(int feedCount)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            byte[] cmd = new byte[feedCount];
            for (int i = 0; i < feedCount; i++)
            {
                cmd[i] = 0x0A;
            }

            SelleNex.saveLogMsg("Line Feed" + "\n");
            return WriteToPrinter(cmd);
        }
        #endregion

        #region//SelectLabelMode
        /// <summary>
        /// The third byte chooses the mode: 0x4C when enabling and 0x52 when disabling. _LabelMode
        /// follows the request only after a successful write. AutoCalibration and NextPosition
        /// refuse to run until it is true.
        /// </summary>
        public int SelectLabelMode(bool enable)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            byte[] cmd = { 0x08, 0x4C, 0x4C };
            int writeRet;

            if (enable)
            {
                cmd[2] = 0x4C;
            }
            else
            {
                cmd[2] = 0x52;
            }

            writeRet = WriteToPrinter(cmd);
            if (writeRet == 0)
            {
                _LabelMode = enable;
            }

            return writeRet;
        }
        #endregion

        #region //AbosolutePosition
        /// <summary>
        /// The position is limited to 0 to 65535 because it is sent as two bytes, low byte first.
        /// </summary>
        public int AbosolutePosition(int position)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if ((position > 65535) || (position < 0))
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            byte[] cmd = { 0x1B, 0x24, 0x00, 0x00 };

            // Low byte then high byte. For example, 300 gives 44 and 1, and 65535 gives 255 and
            // 255.
            cmd[2] = (byte)(position % 256);
            cmd[3] = (byte)(position / 256);

            return WriteToPrinter(cmd);
        }
        #endregion

        #endregion

        #region // TextStyle
        #region //SetCharacterSet
        /// <summary>
        /// The value is cast straight to one byte without a range check, so values above 255 keep
        /// only their low 8 bits. The cache compares the full int, so 256 and 0 are treated as
        /// different even though both send 0.
        /// </summary>
        public int SetCharacterSet(int charSet)
        {
             if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            // Returning 0 here skips the write entirely. This depends on _CharSet matching the
            // printer's real state, which holds only if every change goes through this method.
            if (charSet == _CharSet)
            {
                return 0;
            }

            byte[] cmd = { 0x1B, 0x74, 0x00 };
            int writeRet;

            cmd[2] = (byte)charSet;
            writeRet = WriteToPrinter(cmd);
            if (writeRet == 0)
            {
                _CharSet = charSet;
            }
            
            return writeRet;
        }

        public int GetCharacterSet()
        {
            return _CharSet;
        }
        #endregion

        #region //SetInterCharSet
        /// <summary>
        /// Same caching pattern as SetCharacterSet, with its own cached field _InterCharSet. A
        /// successful page-mode write also counts, because WriteToPrinter returns 0 after
        /// buffering.
        /// </summary>
        public int SetInterCharSet(int interCharSet)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (interCharSet == _InterCharSet)
            {
                return 0;
            }

            byte[] cmd = { 0x1B, 0x52, 0x00 };
            int writeRet;

            cmd[2] = (byte)interCharSet;
            writeRet = WriteToPrinter(cmd);
            if (writeRet == 0)
            {
                _InterCharSet = interCharSet;
            }
            
            return writeRet;
        }

        public int GetInterCharSet()
        {
            return _InterCharSet;
        }
        #endregion

        #region //SetCharSize
        /// <summary>
        /// The size is sent as a single byte, truncated like the character set. The cached
        /// _Textsize is compared before the cast.
        /// </summary>
        public int SetCharSize(int size)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (size == _Textsize)
            {
                return 0;
            }

            byte[] cmd = { 0x1D, 0x21, 0x00 };
            int writeRet;          

            cmd[2] = (byte)size;
            writeRet = WriteToPrinter(cmd);
            if (writeRet == 0)
            {
                _Textsize = size;
            }

            return writeRet;
        }
        #endregion

        #region //CYROVIA_ConfigEmphasizedModeEx
        /// <summary>
        /// Only the CYROVIA_FT_BOLD bit of mode matters, and other bits are ignored. The cached
        /// _Emphasize is compared with the computed byte (0 or 1), not with mode, so two different
        /// modes with the same bold bit send nothing the second time.
        /// </summary>
        public int SetEmphasizeMode(int mode)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            byte[] cmd = { 0x1B, 0x45, 0x00 };
            int writeRet;

            if (CYROVIA_FT_BOLD == (mode & CYROVIA_FT_BOLD))
            {
                cmd[2] = 1;
            }
            else
            {
                cmd[2] = 0;
            }
            
            if (cmd[2] == _Emphasize)
            {
                return 0;
            }

            writeRet = WriteToPrinter(cmd);
            if (writeRet == 0)
            {
                _Emphasize = cmd[2];
            }

            return writeRet;
        }
        #endregion

        #region //SetFontType
        /// <summary>
        /// Font B is tested before font C. If both bits are set, font B wins. With neither bit set,
        /// the third byte stays 0 and CYROVIA_FT_DEFAULT is cached.
        /// </summary>
        public int SetFontType(int type)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            byte[] cmd = { 0x1B, 0x4D, 0x00 };
            int setVal;
            int writeRet;

            if (CYROVIA_FT_FONTB == (type & CYROVIA_FT_FONTB))
            {
                cmd[2] = 1;
                setVal = CYROVIA_FT_FONTB;
            }
            else if (CYROVIA_FT_FONTC == (type & CYROVIA_FT_FONTC))
            {
                cmd[2] = 2;
                setVal = CYROVIA_FT_FONTC;
            }
            else
            {
                setVal = CYROVIA_FT_DEFAULT;
            }

            if (_FontType == setVal)
            {
                return 0;
            }

            writeRet = WriteToPrinter(cmd);
            if (writeRet == 0)
            {
                _FontType = setVal;
            }

            return writeRet;
        }
        #endregion

        #region //SetLeftMargin
        /// <summary>
        /// Same two-byte, low-first encoding as AbosolutePosition. This value is not cached, so
        /// every call sends.
        /// </summary>
        public int SetLeftMargin(int margin)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if ((margin > 65535) || (margin < 0))
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            byte[] cmd = { 0x1D, 0x4C, 0x00, 0x00 };
            
            cmd[2] = (byte)(margin % 256);
            cmd[3] = (byte)(margin / 256);
            
            return WriteToPrinter(cmd);
        }
        #endregion

        #region //CYROVIA_ConfigReverseModeEx
        /// <summary>
        /// The third byte stays 0 unless the CYROVIA_FT_REVERSE bit is set, so any mode without
        /// that bit turns reverse printing off.
        /// </summary>
        public int SetReverseMode(int mode)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            byte[] cmd = { 0x1D, 0x42, 0x00 };
            int writeRet;

            if (CYROVIA_FT_REVERSE == (mode & CYROVIA_FT_REVERSE))
            {
                cmd[2] = 1;
            }
            
            if (_Reverse == cmd[2])
            {
                return 0;
            }

            writeRet = WriteToPrinter(cmd);
            if (writeRet == 0)
            {
                _Reverse = cmd[2];
            }

            return writeRet;
        }

        #endregion

        #region // SetUnderLine
        /// <summary>
        /// The result is 0 with no underline bit, 1 for underline, and 2 for underline plus
        /// CYROVIA_FT_UNDERTHICK. The thick bit alone, without the underline bit, gives 0.
        /// </summary>
        public int SetUnderLine(int attr)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            byte[] cmd = { 0x1B, 0x2D, 0x00 };
            int writeRet;

            if (CYROVIA_FT_UNDERLINE == (attr & CYROVIA_FT_UNDERLINE))
            {
                if ((attr & CYROVIA_FT_UNDERTHICK) == CYROVIA_FT_UNDERTHICK)
                {
                    cmd[2] = 2;
                }
                else
                {
                    cmd[2] = 1;
                }
            }

            if (_Underline == cmd[2])
            {
                return 0;
            }

            writeRet = WriteToPrinter(cmd);
            if (writeRet == 0)
            {
                _Underline = cmd[2];
            }

            return writeRet;
        }
        #endregion

        #region //SetUpsideDown
        /// <summary>
        /// This uses an equality test, not a bit test: attr must equal CYROVIA_FT_UPSIDEDOWN
        /// exactly, and any combined flags turn the mode off. The value is not cached, so it is
        /// always sent.
        /// </summary>
        public int SetUpsideDown(int attr)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            byte[] cmd = { 0x1B, 0x7B, 0x00 };

            if (attr == CYROVIA_FT_UPSIDEDOWN)
            {
                cmd[2] = 1;
            }
            
            return WriteToPrinter(cmd);
        }
        #endregion
        #endregion

        #region //WritePrinter function

        /// <summary>
        /// All command methods funnel through here. A return of 0 means the data was sent or, in
        /// page mode, only appended to _PageData. This is the only overload that reconnects after a
        /// disposed writer.
        /// </summary>
        int WriteToPrinter(byte[] writeData)
        {
            // Write command to the printer
            try
            {
                if (_PageMode == false)
                {
                    _Output.WriteBytes(writeData);
                    // The store is waited for, so the next write never starts while it is pending.
                    // A return of 0 means the bytes were sent, not that the printer received them.
                    _Output.StoreAsync().AsTask().GetAwaiter().GetResult();
                }
                else
                {
                    // Nothing reaches the socket in page mode. The bytes only accumulate in
                    // _PageData for a later whole-page send.
                    _PageData = Combine(_PageData, writeData);
                }
            }
            catch (System.ObjectDisposedException)
            {
                // After a disposed stream, a new socket is connected to the same address and
                // service, and the data that was being written is sent through a new writer.
                HostName hostName = new HostName(_Addr);
                // Any exception thrown while reconnecting is not handled by the general catch
                // below, because a catch clause never handles exceptions raised in a sibling
                // catch. It therefore propagates to the caller.
                _Socket = new Windows.Networking.Sockets.StreamSocket();
                _Socket.ConnectAsync(hostName, _Service).AsTask().GetAwaiter().GetResult();
                _Output = new Windows.Storage.Streams.DataWriter(_Socket.OutputStream);
                _Output.WriteBytes(writeData);
                _Output.StoreAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                // An Unknown socket status is treated as fatal and passed up. Any other failure is
                // shown to the user and returned as CYROVIA_WRITE_ERROR.
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_WRITE_ERROR;
            }
            return 0;
        }

        /// <summary>
        /// A single-byte variant used by NextPosition. It has no disposed-stream reconnect path, so
        /// an ObjectDisposedException falls into the general handler and becomes
        /// CYROVIA_WRITE_ERROR.
        /// </summary>
        int WriteToPrinter(byte writeData)
        {
            // Write command to the printer
            try
            {
                if (_PageMode == false)
                {
                    _Output.WriteByte(writeData);
                    _Output.StoreAsync().AsTask().GetAwaiter().GetResult();
                }
                else
                {
                    _PageData = Combine(_PageData, writeData);
                }
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_WRITE_ERROR;
            }
            return 0;
        }

        /// <summary>
        /// A direct write encodes with the writer's UnicodeEncoding, which ConnectToPrinterAsync
        /// sets to UTF-8. The page-mode branch encodes with UTF-8 explicitly, so both paths produce
        /// the same bytes.
        /// </summary>
        int WriteToPrinter(string writeData)
        {
            // Write command to the printer
            try
            {
                if (_PageMode == false)
                {
                    _Output.WriteString(writeData);
                    _Output.StoreAsync().AsTask().GetAwaiter().GetResult();
                }
                else
                {
                    _PageData = Combine(_PageData, Encoding.UTF8.GetBytes(writeData));
                }
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_WRITE_ERROR;
            }
            return 0;
        }

        /// <summary>
        /// Appends the byte to _PageData and then sends the whole accumulated buffer in one write,
        /// ending with the new byte. _PageData keeps its contents afterwards.
        /// </summary>
        int WriteToPrinterInPageMode(byte writeData)
        {
            // Write command to the printer
            try
            {
                _PageData = Combine(_PageData, writeData);
                _Output.WriteBytes(_PageData);
                _Output.StoreAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_WRITE_ERROR;
            }
            return 0;
        }

        #endregion

        #region // ReadPrinter function
        /// <summary>
        /// LoadAsync(1) yields at most one byte, so the callback runs at most once per call. Returns
        /// the count read.
        /// </summary>
        async Task<int> ReadFromPrinterAsync(Action<byte> SaveReadData)
        {
            int retSize;
            byte[] buffer = new byte[1];

            SelleNex.saveLogMsg("Enter to ReadFromPrinterAsync(byte)!!\n");
            try
            {
                DataReader reader = new DataReader(_Socket.InputStream);
                uint count = await reader.LoadAsync(1);

                if (0 == count)
                {
                    // A count of 0 means nothing arrived. This is reported as
                    // CYROVIA_MSR_DATAEMPTY, not as an error.
                    return CYROVIA_MSR_DATAEMPTY;
                }

                retSize = (int)count;
                buffer = new byte[retSize];

                reader.ReadBytes(buffer);
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }
                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_READ_ERROR;
            }

            for (int i = 0; i < retSize; i++)
            {
                SaveReadData(buffer[i]);
            }

            return retSize;
        }

        /// <summary>
        /// Returns 0 on success, not the byte count. ModelInfoCheckAsync relies on this by
        /// comparing the result with 0. The callback receives an array sized exactly to the bytes
        /// that arrived.
        /// </summary>
        async Task<int> ReadFromPrinterAsync(Action<byte[]> SaveReadData)
        {
            int retSize;
            byte[] buffer = null;

            try
            {
                DataReader reader = new DataReader(_Socket.InputStream);
                // Up to 255 bytes are requested, the size of the model information buffer.
                uint count = await reader.LoadAsync(255);

                if (0 == count)
                {
                    return CYROVIA_MSR_DATAEMPTY;
                }

                retSize = (int)count;
                buffer = new byte[retSize];

                reader.ReadBytes(buffer);
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }
                
                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_READ_ERROR;
            }

            SaveReadData(buffer);
            return 0;
        }

        /// <summary>
        /// Unlike the overload above, success returns the number of bytes read, so callers must
        /// test for a positive value rather than 0.
        /// </summary>
        async Task<int> ReadFromPrinterAsync(Action<byte[]> SaveReadData, uint readLen)
        {
            int retSize;
            byte[] buffer = new byte[readLen];

            try
            {
                DataReader reader = new DataReader(_Socket.InputStream);
                // LoadAsync may return fewer bytes than readLen. The buffer is resized to the
                // count that arrived, and that count is returned.
                uint count = await reader.LoadAsync(readLen);
                
                if (0 == count)
                {
                    return CYROVIA_MSR_DATAEMPTY;
                }
                 
                retSize = (int)count;
                buffer = new byte[retSize];

                reader.ReadBytes(buffer);
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }
                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_READ_ERROR;
            }

            SaveReadData(buffer);

            return retSize;
        }

        /// <summary>
        /// readLen must lie between 1 and MSR_TRACK_LEN, checked before any read. Success returns 0
        /// rather than the count, so the callback's array length is the only way to learn how much
        /// arrived.
        /// </summary>
        async Task<int> ReadFromPrinterAsyncM(Action<byte[]> SaveReadData, uint readLen)
        {
            int retSize;
            byte[] buffer = new byte[readLen];

            if ((readLen < 1) || (readLen>MSR_TRACK_LEN))
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            SelleNex.saveLogMsg("Enter to ReadFromPrinterAsync(byte[])!!\n");
            try
            {
                DataReader reader = new DataReader(_Socket.InputStream);
                uint count = await reader.LoadAsync(readLen);

                if (0 == count)
                {
                    return CYROVIA_MSR_DATAEMPTY;
                }
                 
                retSize = (int)count;
                buffer = new byte[retSize];

                reader.ReadBytes(buffer);
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }
                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_READ_ERROR;
            }

            SaveReadData(buffer);

            return 0;
        }
        #endregion


        #region //Connection
        /// <summary>
        /// Every connection uses service 9100 on the given host. A fresh log object is created on
        /// each call.
        /// </summary>
        public async Task<int> ConnectToPrinterAsync(string inputAddr)
        {
            this._Addr = inputAddr;            
            this._Service = "9100";
            SelleNex = new SelleNex.SelleNexLog();

            try
            {
                // Create the StreamSocket and establish a connection to the printer.
                _Socket = new Windows.Networking.Sockets.StreamSocket();
                // NoDelay is set before connecting so small command writes go out without being
                // held back for coalescing.
                _Socket.Control.NoDelay = true;
                var hostName = new HostName(_Addr);

                SelleNex.saveLogMsg("Connecting to: " + hostName.CanonicalName + "\n");

                await _Socket.ConnectAsync(hostName, _Service);

                // Mark the socket as being connected, and create a new DataWriter object to
                // be used later to write to the socket.
                _IsConnectedPrinter = true;

                _Output = new Windows.Storage.Streams.DataWriter(_Socket.OutputStream);
                _Output.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;

                // The model check can close the connection itself. This method still returns 0
                // afterwards, so callers must check _IsConnectedPrinter to know whether the link
                // survived.
                await ModelInfoCheckAsync();
            }
            catch (Exception exception)
            {
                _IsConnectedPrinter = false;
                // The socket made above is closed and cleared.
                ClosePrinter();

                // If this is an unknown status it means that the error is fatal, retry will likely fail.
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageBox.Show("Error: " + exception.Message);

                // Connection failures are reported with the read error code, not a distinct
                // connect code.
                return CYROVIA_READ_ERROR;
            }

            return 0;
        }

        /// <summary>
        /// Sends a first query and parses a '_'-separated reply. If that reply is empty or the read
        /// fails, it sends a second query and compares the second token of its reply with two
        /// accepted names. Unrecognised models lead to ClosePrinter. Always returns 0.
        /// </summary>
        async Task<int> ModelInfoCheckAsync()
        {
            string modelName = "";
            string firmwareVersion = "";
            byte[] writeCmd = { CYROVIA_CS_FARSI, 0x51 };
            byte[] writeCmd2 = { CYROVIA_CS_PC737, 0x49, 0x26, 0x00 };
            byte[] infoArr = new byte[255];
            string[] TokenList;
            int model;

            {
                WriteToPrinter(writeCmd);
                // The lambda replaces infoArr with the array that was read, so the decoding below
                // covers exactly the bytes received, not the whole 255-byte array.
                if (0 == await ReadFromPrinterAsync(r => infoArr = r))
                {
                    TokenList = Encoding.UTF8.GetString(infoArr, 0, infoArr.Length).Split('_');
                    if (TokenList.Length > 5)
                    {
                        modelName = TokenList[1];
                        // Firmware is token 5, plus "." and token 6 when there are more than six
                        // tokens. For example, with seven tokens the result is "t5.t6".
                        firmwareVersion = TokenList[5] + ((TokenList.Length > 6) ? "." + TokenList[6] : "");
                        model = GetModel(modelName);
                    }
                    else
                    {
                        model = GetModel(Encoding.UTF8.GetString(infoArr, 0, infoArr.Length)); ;
                    }

                    Debug.WriteLine(modelName + ":" + firmwareVersion);
                    SelleNex.saveLogMsg(modelName + ":" + firmwareVersion);

                    //If model is different from current one, print error message and then close connection.
                    if(model == SPP_R300)
                    {
                        SelleNex.saveLogMsg("Connect() OK : SPP-R300" + "\n");
                        // DemoModelCheckAsync is not awaited, so this method returns while that check
                        // is still running.
                        DemoModelCheckAsync();
                    }
                    else if (model == SPP_R400)
                    {
                        SelleNex.saveLogMsg("This Model can not support by this SDK" + "\n");
                        ClosePrinter();
                    }
                    else
                    {
                        SelleNex.saveLogMsg("Connect() OK : SPP-R210" + "\n");
                    }
                }
                else
                {
                    // The fallback query runs only when the first read returned nonzero, meaning
                    // the read was empty or failed.
                    WriteToPrinter(writeCmd2);
                    if (0 == await ReadFromPrinterAsync(r => infoArr = r))
                    {
                        TokenList = Encoding.UTF8.GetString(infoArr, 0, infoArr.Length).Split('_');
                        // A reply with only one token leaves the connection open with no model
                        // logged.
                        if (TokenList.Length > 1)
                        {
                            modelName = TokenList[1];
                            Debug.WriteLine(modelName);
                            SelleNex.saveLogMsg(modelName + "\n");

                            //If model is different from current one, print error message and then close connection.
                            if (modelName == "SPP-R200II")
                            {
                                SelleNex.saveLogMsg("Connect() OK : SPP-R200II" + "\n");
                            }
                            else if (modelName == "SPP-R200")
                            {
                                SelleNex.saveLogMsg("Connect() OK : SPP-R200" + "\n");
                            }
                            else
                            {
                                SelleNex.saveLogMsg("This Model can not support by this SDK" + "\n");
                                ClosePrinter();
                            }
                        }
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// If the user answers Cancel, the connection is closed and CYROVIA_NOT_SUPPORT is
        /// returned. If the user answers OK, the two byte sequences are sent and the callback's
        /// result decides whether the connection stays open.
        /// </summary>
        async Task<int> DemoModelCheckAsync()
        {
            byte[] decRawData = { 0x24, 0x55, 0x3D, 0x01, 0x51, 0x4B, 0x41, 0x4C };
            byte[] encRawData= { 0x2A, 0x25, 0xEA, 0x08, 0xEE, 0xE5, 0xED, 0xE0 };

            if(MessageBoxResult.Cancel == MessageBox.Show("Are you use DEMO version?.","Demo",MessageBoxButton.OKCancel))
            {
                SelleNex.saveLogMsg("This Model can not support by this SDK" + "\n");
                ClosePrinter();
                return CYROVIA_NOT_SUPPORT;
            }
            else
            {
                // The two arrays are sent in this order, and the reply is read only after a 20 ms
                // pause. If no data arrives, the callback is never called, and the flag keeps the
                // true value set here.
                WriteToPrinter(encRawData);
                WriteToPrinter(decRawData);
                _IsCheckMSRSetting = true;

                await Task.Delay(20);
                await ReadMSRSettingCheckAsync(r => this._IsCheckMSRSetting = r);
                if (true == _IsCheckMSRSetting)
                {
                    SelleNex.saveLogMsg("Model Name Test is OK" + "\n");
                }
                else
                {
                    SelleNex.saveLogMsg("Model Name Test is FAIL" + "\n");
                    ClosePrinter();
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns CYROVIA_STATUS_ERROR unless the text starts with '_'. Text that starts with '_'
        /// but names no known model returns 0.
        /// </summary>
        int GetModel(string modelInfo)
        {
            // Starts at 0, so text that passes the leading '_' test but names no model returns 0.
            int model =0;

            // Looks only at the first character. IndexOf with count 1 returns -1 unless
            // modelInfo[0] is '_'.
            if(-1 == modelInfo.IndexOf('_',0,1))
            {
                return CYROVIA_STATUS_ERROR;
            }

            // The longer name is tested before its shorter prefix, because Contains on the prefix
            // would also match the longer name.
            if(modelInfo.Contains("SPP-R200II"))
            {
                model = SPP_R200II;
            }
            else if(modelInfo.Contains("SPP-R200"))
            {
                model =SPP_R200II-1;
            }
            else if(modelInfo.Contains("SPP-R210"))
            {
                model =SPP_R210;
            }
            else if(modelInfo.Contains("SPP-R300"))
            {
                model =SPP_R300;
            }
            else if(modelInfo.Contains("SPP-R400"))
            {
                model =SPP_R400;
            }

            return model;
        }

        /// <summary>
        /// Clears both flags first, so a later MSRReadReadyAsync runs the settings check again.
        /// Calling it twice is harmless because each resource is nulled after disposal.
        /// </summary>
        public void ClosePrinter()
        {
            _IsCheckMSRSetting = false;
            _IsConnectedPrinter = false;
            if (null != _Output)
            {
                // DetachStream comes before Dispose, so disposing the writer does not close the
                // socket's output stream separately. The socket disposal below closes it.
                _Output.DetachStream();
                _Output.Dispose();
                _Output = null;
            }

            if (null != _Socket)
            {
                _Socket.Dispose();
                _Socket = null;
                // Blocks the calling thread for 300 ms after disposing the socket, before a new
                // connection can be opened.
                System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>
        /// FindAllAsync with no selector lists every device the system reports. A name is kept if
        /// it contains "R2" followed by two digits anywhere. Each entry's label gets a "(WLAN)"
        /// suffix, and its id is the device id.
        /// </summary>
        public async Task<ObservableCollection<PairedPrinterInfo>> GetPairedPrinterList()
        {
            ObservableCollection<PairedPrinterInfo> PrinterList = new ObservableCollection<PairedPrinterInfo>();

            DeviceInformationCollection pairedDevices = await DeviceInformation.FindAllAsync();

            foreach (var device in pairedDevices)
            {
                if (Regex.IsMatch(device.Name, "R2[0-9][0-9]"))
                {
                    try
                    {
                        PairedPrinterInfo PrinterInfo = new PairedPrinterInfo(device.Name + "(WLAN)", device.Id);

                        if (null != PrinterInfo)
                        {
                            PrinterList.Add(PrinterInfo);
                        }
                    }
                    catch (Exception err)
                    {
                        MessageBoxButton okButton = MessageBoxButton.OK;
                        MessageBoxResult Result = MessageBox.Show("Please try again(02)", "Error", okButton);
                    }
                }

            }

            return PrinterList;
        }
        #endregion

        #region //PrintImage
        /// <summary>
        /// The pixel callback runs cmdEscStar and discards its result. This method returns 0 once
        /// the conversion await finishes, whether or not the write succeeded.
        /// </summary>
        public async Task<int> PrintImage(string fileName, int width, int alignment, int level)
        {
            Image imageRenderTarget = new Image();
            SelleNex.saveLogMsg("PrintImage() was executed file:" + fileName + ",Width:"+ width + "\n");
            await imageRenderTarget.ConvertToBmp(fileName, width, async (pixels, w, h) =>
            {
                cmdEscStar(pixels, w, h, alignment, level);
                SelleNex.saveLogMsg("PrintImage() was executed w:" + w + ",h:" + h + "!!!!!!\n");
            });
            
            return 0;
        }


        /// <summary>
        /// Prints the image as bands 24 dots tall, each column of a band packed into 3 bytes with
        /// the top dot in the high bit. Each band has a 5-byte header and a 3-byte trailer. The
        /// pixel buffer must hold 4 bytes per pixel, and only the first three are tested.
        /// </summary>
        int cmdEscStar(byte[] pixelImg, uint width, uint height, int alignment, int level)
        {
            // Maps a 0 to 100 percentage onto 0 to 255 with integer division. For example, 50
            // gives 12750 / 100 = 127.
            level = level * 255 / (100);

            uint iterator = 0;
            uint targetIterator = 0;
            uint bufferSize = 0;
            uint vLines = 0;

            // Rounds the band count up. Height 50 gives 2 + 1 = 3 bands, and with width 384 the
            // buffer is (5 + 1152 + 3) * 3 = 3480 bytes.
            vLines = (height / 24) + ((height % 24 == 0) ? 0u : 1u);
            bufferSize = (5 + width * 3 + 3) * vLines;
            byte[] sendData = new byte[bufferSize];
            byte[] vData = new byte[24];
            for (uint y = 0; y < height; y += 24)
            {
                iterator = 0;

                sendData[targetIterator++] = 0x1B;
                sendData[targetIterator++] = 0x2A;
                sendData[targetIterator++] = 0x21;
                // The column count is sent as two bytes, low byte first.
                sendData[targetIterator++] = (byte)(width % 256);
                sendData[targetIterator++] = (byte)(width / 256);

                for (uint x = 0; x < width; x++)
                {
                    byte bits = 0x00;

                    vData.Initialize();

                    for (uint vi = 0; vi < 24; vi++)
                    {
                        if ((y + vi) < height)
                        {
                            iterator = 0x04 * (x + (width * (y + vi)));
                            // A pixel stays blank only when all three tested channels are brighter
                            // than level. Any darker channel makes it a printed dot.
                            if ((pixelImg[iterator] > level) && (pixelImg[iterator + 1] > level) && (pixelImg[iterator + 2] > level))
                            {
                                vData[vi] = 0x00;
                            }
                            else
                            {
                                vData[vi] = 0x01;
                            }
                        }
                        else
                        {
                            // Rows past the image bottom in the last band are padded as blank
                            // dots, so a partial band still fills 24 dots.
                            vData[vi] = 0x00;
                        }
                    }

                    for (uint vvi = 0; vvi < 3; vvi++)
                    {
                        // vData entries 0 to 7 form the first byte, 8 to 15 the second and 16 to
                        // 23 the third. In each group the first, topmost entry sets 0x80 and the
                        // last sets 0x01.
                        if (vData[ 8 * vvi] == 0x01)
                        {
                            bits += (0x80);
                        }
                        if (vData[1 + 8 * vvi] == 0x01)
                        {
                            bits += (0x40);
                        }
                        if (vData[2 + 8 * vvi] == 0x01)
                        {
                            bits += (0x20);
                        }
                        if (vData[3 + 8 * vvi] == 0x01)
                        {
                            bits += (0x10);
                        }
                        if (vData[4 + 8 * vvi] == 0x01)
                        {
                            bits += (0x08);
                        }
                        if (vData[5 + 8 * vvi] == 0x01)
                        {
                            bits += (0x04);
                        }
                        if (vData[6 + 8 * vvi] == 0x01)
                        {
                            bits += (0x02);
                        }
                        if (vData[7 + 8 * vvi] == 0x01)
                        {
                            bits += (0x01);
                        }
                        sendData[targetIterator++] = bits;
                        bits = 0x00;
                    }
                }
                // After every band, three bytes are appended, and each band's header starts right
                // after them.
                sendData[targetIterator++] = 0x1B;
                sendData[targetIterator++] = 0x4A;
                sendData[targetIterator++] = 0x18;
            }

            // The alignment is sent before the image bytes and takes effect for them.
            SetAlignment(alignment);

            return WriteToPrinter(sendData);
        }
        
        /// <summary>
        /// Sends the image as one raster block: an 8-byte header, then each row packed 8 pixels per
        /// byte with the leftmost pixel in the high bit. Rows are padded to whole bytes. The buffer
        /// has 3 more bytes than needed, and they stay 0 and are sent as well.
        /// </summary>
        int cmdGSV(byte[] pixelImg, uint width, uint height, int alignment, int level)
        {
            level = level * 255 / (100);

            uint iterator = 0;
            uint targetIterator = 0;
            uint bufferSize = 0;
            uint hLines = 0;

            // Bytes per row, rounded up. Width 10 gives 1 + 1 = 2.
            hLines = (width / 8) + ((width % 8 == 0) ? 0u : 1u);
            bufferSize = 11 + hLines * height;
            byte[] sendData = new byte[bufferSize];
            byte dot = 0;
            byte bitMask = 0;

            // Pixel data starts after the 8 header bytes, which are filled in once all rows are
            // packed.
            targetIterator = 8;
            for (uint y = 0; y < height; y++)
            {
                uint x_8 = 0;
                for (uint x = 0; x < width; x++)
                {
                    iterator = 0x04 * (x + (width * (y)));
                    if ((pixelImg[iterator] > level) && (pixelImg[iterator + 1] > level) && (pixelImg[iterator + 2] > level))
                    {
                        dot = 0x00;
                    }
                    else
                    {
                        dot = 0x01;
                    }

                    // Pixel x goes to bit 7 - x % 8. With width 10, pixels 8 and 9 land in bits 7
                    // and 6 of the row's second byte.
                    bitMask = (byte)((0x07 - (x % 8)));
                    // The byte is built with += on a zero-initialised buffer. This works because
                    // each bit position is written at most once.
                    sendData[targetIterator] += (byte)((dot << bitMask));

                    if (x_8 == 7)
                    {
                        targetIterator++;
                        x_8 = 0;
                    }
                    else
                    {
                        x_8 += 1;
                    }
                }

                // A partial last byte, such as x_8 = 2 for width 10, still advances the target, so
                // the next row starts on a fresh byte.
                if (x_8 != 0)
                {
                    targetIterator++;
                }
            }

            sendData[0] = 0x1D;
            sendData[1] = 0x76;
            sendData[2] = 0x30;
            sendData[3] = 0x00;
            // Width is given in bytes and height in dots, each as two bytes with the low byte
            // first.
            sendData[4] = (byte)(hLines % 256);
            sendData[5] = (byte)(hLines / 256);
            sendData[6] = (byte)(height % 256);
            sendData[7] = (byte)(height / 256);

            SetAlignment(alignment);

            return WriteToPrinter(sendData);
        }
        #endregion
        #region //Extra
        #region //AutoCalibration
        public int AutoCalibration()
        {
            byte[] cmd = { 0x08, 0x4C, 0x41 };

            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            // Needs label mode from a successful SelectLabelMode(true). Otherwise
            // CYROVIA_NOT_SUPPORT is returned and nothing is sent.
            if (false == _LabelMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            return WriteToPrinter(cmd);
        }
        #endregion

        #region //NextPosition
        public int NextPosition()
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (false == _LabelMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            // A single byte goes through the byte overload. In page mode it is appended to
            // _PageData like any other command.
            byte cmd = 0x0C;

            return WriteToPrinter(cmd);
        }
        #endregion
        #endregion


        #region //MSR 

        #region // MSR Read task setting
        /// <summary>
        /// The flag is set to true before the check runs, so the check sees it set unless something
        /// clears it during the wait. If the flag is already true, nothing is sent. The check's
        /// result is discarded.
        /// </summary>
        public async Task<int> MSRReadReadyAsync()
        {
            if (_IsCheckMSRSetting == false)
            {
                _IsCheckMSRSetting = true;
                await MSRSettingCheckAsync();
            }

            return 0;
        }

        /// <summary>
        /// CancelMsrRead is awaited only while the status is CYROVIA_STS_MSR_READY. Otherwise
        /// nothing happens and 0 is returned.
        /// </summary>
        public async Task<int> MSRReadCancel()
        {
            if (CYROVIA_STS_MSR_READY == _PrinterStatus)
            {
                await CancelMsrRead();
            }
            return 0;
        }

        /// <summary>
        /// Runs the settings check when it has not yet passed. The loop only runs if the status is
        /// CYROVIA_STS_MSR_READY after that check.
        /// </summary>
        async Task<int> MSRReadMain()
        {
            if (_IsCheckMSRSetting == false)
            {
                await MSRSettingCheckAsync();
            }

            if (_PrinterStatus == CYROVIA_STS_MSR_READY)
            {
                SelleNex.saveLogMsg("Read Wait~~~~~~~~~~~~~~~~~~\n");
                // The loop ends when _IsCheckMSRSetting becomes false or a cancel sets
                // _CancelMSRRead. The event is raised once after every read.
                while (true)
                {
                    // ReadMsrData reads one card into the track buffers.
                    await ReadMsrData();
                    if (false == _IsCheckMSRSetting || _CancelMSRRead)
                    {
                        break;
                    }

                    if (eventMSRRead != null)
                    {
                        // Handlers receive the shared track arrays themselves, not copies.
                        // GetTrackData clears and refills these arrays on the next read, so a
                        // handler that keeps a reference will see it change.
                        eventMSRRead(_Track1Data, _Track2Data, _Track3Data);
                    }

                    await Task.Delay(30);
                }
                // The flag is set back to true on exit, even when the loop stopped because the
                // flag was false. A later MSRReadMain therefore skips the settings check.
                _IsCheckMSRSetting = true;
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// The read mode is taken from the reply's second byte. Null or one-byte input is rejected
        /// before GetTrackData touches any buffer.
        /// </summary>
        bool NormalTrackRead(byte[] MSRData)
        {
            byte readMode = 0;

            if ((null == MSRData) || (MSRData.Length < 2))
            {
                return false;
            }

            readMode = MSRData[1];
            GetTrackData(MSRData, readMode);
            return true;
        }

        /// <summary>
        /// The reply starts with a header: 5 bytes for single-track modes and 6 for multi-track
        /// modes. Each track runs until byte 3 or 0x1C. In multi-track modes one
        /// separator byte is skipped between tracks.
        /// </summary>
        bool GetTrackData(byte[] MSRData, byte readMode)
        {
            uint iRet = 0;
            uint iFullTrackData = 0;
            bool iDoubleStart = false;

            // All four buffers are cleared first, so tracks absent from this read come back as
            // zeros, not leftovers from the previous card.
            Array.Clear(_Track1Data, 0, MSR_TRACK_LEN);
            Array.Clear(_Track2Data, 0, MSR_TRACK_LEN);
            Array.Clear(_Track3Data, 0, MSR_TRACK_LEN);
            Array.Clear(_TrackFullData, 0, MSR_TRACK_LEN * 3);

            if ((MSR_READMODE_1 == readMode) || (MSR_READMODE_2 == readMode) || (MSR_READMODE_3 == readMode))
            {
                iRet += 5;
                iDoubleStart = false;
            }
            else
            {
                iRet += 6;
                iDoubleStart = true;
            }

            // Worked trace for MSR_READMODE_12 with data being the header followed by A B 0x1C C
            // 3: track 1 gets A B. The 0x1C byte is then skipped, and track 2 gets C. The combined
            // buffer holds A B 0x1C C 0x1C.
            if ((MSR_READMODE_1 == readMode) || (MSR_READMODE_12 == readMode) || (MSR_READMODE_123 == readMode))
            {
                for (int i = 0; i < MSR_TRACK_LEN; i++)
                {
                    // A track also stops at MSR_TRACK_LEN bytes or at the end of the input. A
                    // reply cut short leaves the remaining tracks empty without error.
                    if ((iRet >= MSRData.Length) || (iFullTrackData >= _TrackFullData.Length))
                    {
                        break;
                    }
                    if ((3 == MSRData[iRet]) ||
                            (0x1C == MSRData[iRet]))
                    {
                        break;
                    }
                    _Track1Data[i] = MSRData[iRet];
                    _TrackFullData[iFullTrackData] = MSRData[iRet];
                    // The per-track flags are only ever set here, never cleared. They become true
                    // only when at least one byte is copied.
                    _MsrTrack1 = true;
                    iRet++;
                    iFullTrackData++;
                }
                // A 0x1C byte is added after each track in the combined buffer as a
                // delimiter, but only if there is room.
                if (iFullTrackData < _TrackFullData.Length)
                {
                    _TrackFullData[iFullTrackData++] = 0x1C;
                }

                if (iDoubleStart)
                {
                    iRet++;
                }
            }
            if ((MSR_READMODE_2 == readMode) || (MSR_READMODE_12 == readMode) || (MSR_READMODE_23 == readMode) || (MSR_READMODE_123 == readMode))
            {
                for (int i = 0; i < MSR_TRACK_LEN; i++)
                {
                    if ((iRet >= MSRData.Length) || (iFullTrackData >= _TrackFullData.Length))
                    {
                        break;
                    }
                    if ((3 == MSRData[iRet]) || (0x1C == MSRData[iRet]))
                    {
                        break;
                    }
                    _Track2Data[i] = MSRData[iRet];
                    _TrackFullData[iFullTrackData] = MSRData[iRet];
                    _MsrTrack2 = true;
                    iRet++;
                    iFullTrackData++;
                }
                if (iFullTrackData < _TrackFullData.Length)
                {
                    _TrackFullData[iFullTrackData++] = 0x1C;
                }

                if (iDoubleStart)
                {
                    iRet++;
                }
            }

            if ((MSR_READMODE_3 == readMode) || (MSR_READMODE_23 == readMode) || (MSR_READMODE_123 == readMode))
            {
                for (int i = 0; i < MSR_TRACK_LEN; i++)
                {
                    if ((iRet >= MSRData.Length) || (iFullTrackData >= _TrackFullData.Length))
                    {
                        break;
                    }
                    if ((3 == MSRData[iRet]) || (0x1C == MSRData[iRet]))
                    {
                        break;
                    }
                    _Track3Data[i] = MSRData[iRet];
                    _TrackFullData[iFullTrackData] = MSRData[iRet];
                    _MsrTrack3 = true;
                    iRet++;
                    iFullTrackData++;
                }
                if (iFullTrackData < _TrackFullData.Length)
                {
                    _TrackFullData[iFullTrackData++] = 0x1C;
                }
            }

            // Set even when no track bytes were found. This lets MSRReadFullTrack return a zeroed
            // buffer instead of CYROVIA_MSR_DATAEMPTY.
            _MsrFullTrack = true;
            return true;
        }

        async Task<int> MSRSettingCheckAsync()
        {
            byte[] sendCmd = { 0x24, 0x55, 0x3D, 0x02, 0x57, 0x55, 0x31, 0x39, 0x36, 0x34 };

            try
            {
                // The write's return value is ignored. A failed send still goes on to the wait and
                // the read-back below.
                WriteToPrinter(sendCmd);

                await Task.Delay(10);
                // The reader's mode and sentinel settings are read back for the track reads.
                await CreateTrashForCancel();

                // The result depends only on the flag after the wait: 1 if it is set, -301 if
                // not.
                return _IsCheckMSRSetting ? 1 : -301;
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }

                MessageBox.Show("Error: " + exception.Message);
                return CYROVIA_READ_ERROR;
            }
        }

        /// <summary>
        /// Hands SaveResult true only if the pair 0x25 0x3F appears anywhere in the bytes read, else
        /// false. A read with no data returns early and hands on nothing.
        /// </summary>
        async Task<int> ReadMSRSettingCheckAsync(Action<bool> SaveResult)
        {
            bool status = false;
            byte[] beginSentinel = { 0x25, 0x3F };
            byte[] endSentinel = { 0x3F, 0x5C };
            byte[] readBuffer = new byte[160];
            try
            {
                DataReader reader = new DataReader(_Socket.InputStream);
                // Asks for up to MSR_TRACK_LEN bytes but keeps at most 160. Any bytes beyond 160
                // stay loaded in this reader, which is discarded when the method returns.
                uint count = await reader.LoadAsync(MSR_TRACK_LEN);
                if (0 == count)
                {
                    return CYROVIA_MSR_DATAEMPTY;
                }

                readBuffer = new byte[Math.Min(count, (uint)readBuffer.Length)];
                reader.ReadBytes(readBuffer);
                // Scans each adjacent pair, stopping one byte short of the end so that i + 1 stays
                // in range. A single-byte reply can never match.
                for (uint i = 0; (i + 1) < readBuffer.Length; i++)
                {
                    if ((beginSentinel[0] == readBuffer[i]) &&
                            (beginSentinel[1] == readBuffer[i + 1]))
                    {
                        status = true;
                    }
                }
            }
            catch (Exception exception)
            {
                if (Windows.Networking.Sockets.SocketError.GetStatus(exception.HResult) == SocketErrorStatus.Unknown)
                {
                    throw;
                }
                MessageBox.Show("Error: " + exception.Message);
                // A non-fatal exception returns 0 without calling SaveResult, the same result as
                // success. The caller's flag is left as it was.
                return 0;
            }
            SaveResult(status);

            return 0;
        }

        /// <summary>
        /// Copies dataLen bytes, capped at the size of the combined buffer. msrData must be at
        /// least that long. The flag is cleared after the copy, so a second call without a new read
        /// returns CYROVIA_MSR_DATAEMPTY.
        /// </summary>
        public int MSRReadFullTrack(ref byte[] msrData, int dataLen)
        {
            if (false == _MsrFullTrack)
            {
                return CYROVIA_MSR_DATAEMPTY;
            }

            // msrData is written in place and never replaced, despite being passed by ref. A
            // negative dataLen makes Array.Copy throw before the flag is cleared.
            Array.Copy(_TrackFullData, msrData, dataLen > MSR_TRACK_LEN * 3 ? MSR_TRACK_LEN * 3 : dataLen);
            _MsrFullTrack = false;
            return 0;
        }
        #endregion
    }
}
