/*
 * Opens a stream-socket connection to a printer, confirms its model, and then prints images and
 * starts card reads over that connection. PrinterConnectAsync parses the address, connects, and
 * runs PrinterCheckAsync, which sends a query and collects the reply until a zero byte arrives or
 * time runs out. Only when a model is recognized does it set the connected flag, reset the cached
 * formatting fields and call InitializePrinter. The stored model number later decides the
 * printable width in printBmpAsPageAsync. _PrinterStatus is cleared on connect and set by
 * MSRReadCheckAsync, and printBmpAsPageAsync checks it before printing. discoverPrinterAsync
 * separately lists paired Bluetooth peers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SelleNex;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Networking;
using Windows.Networking.Proximity;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Media.Imaging;
using System.Threading;
using System.Diagnostics;
using Windows.UI.Core;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using System.Windows;


namespace TelviDex {
    public partial class CyroviaWinPhoneSDK {
        public async Task<int> PrinterConnectAsync(string inputAddr) {
            int nResult = 0;
            string addr;
            string service;
            string[] deviceAddr;

            if (_IsConnectedPrinter) {
                return CYROVIA_NOT_OPENED;
            } else {
                // A leftover socket from an earlier failed or closed attempt is disposed before a
                // new one is created.
                if (null != _Socket) {
                    _Socket.Dispose();
                }
                addr = null;
                service = null;
            }

            try {
                addr = inputAddr.Trim();
                // A dotted address is taken as "host:port" and split on ':'; an input with a dot
                // but no colon throws IndexOutOfRange here and lands in the catch, which returns
                // CYROVIA_NOT_OPENED.
                if (addr.Contains(".")) {
                    deviceAddr = addr.Split(':');
                    addr = deviceAddr[0];
                    service = deviceAddr[1];
                } else if (addr.Contains(":")) {
                    // An address with a colon but no dot is used whole as the host name, with the
                    // fixed service "1".
                    service = "1";
                } else {
                    return CYROVIA_BAD_ARGUMENT;
                }

                // _Addr and _Service are stored before the connect attempt, so they hold the last
                // requested values even if ConnectAsync throws.
                this._Addr = addr;
                this._Service = service;
                var hostname = new HostName(addr);
                _Socket = new StreamSocket();

                await _Socket.ConnectAsync(hostname, service);

                _Output = new DataWriter(_Socket.OutputStream);
                SelleNex = new SelleNexLog();

                // The model check runs only after the socket is connected and the writer and log
                // object exist.
                nResult = await PrinterCheckAsync();
                // On a failed model check the printer is closed and its code returned, so the
                // printer is neither marked connected nor initialized.
                if (nResult != 0) {
                    this.ClosePrinter();
                    return nResult;
                }

                SelleNex.saveLogMsg("Open port.\n");

                // These fields are set only after the model check succeeds. The formatting fields
                // go back to -1 and the page and label modes are turned off on every new
                // connection, before InitializePrinter runs.
                _IsConnectedPrinter = true;

                _IsCheckMSRSetting = false;
                _PrinterStatus = 0;
                _Alignment = -1;
                _FontType = -1;
                _Emphasize = -1;
                _Underline = -1;
                _Reverse = -1;
                _Textsize = -1;
                _Width = -1;
                _TextSize = -1;
                _CharSet = -1;
                _InterCharSet = -1;

                _PageMode = false;
                _LabelMode = false;

                this.InitializePrinter();
            } catch (Exception e) {
                // Any failure, including a refused connection or an unresolvable host, is shown to
                // the user, and the socket is released and nulled.
                MessageBox.Show(e.Message);
                if (this._Socket != null) {
                    this._Socket.Dispose();
                }
                this._Socket = null;
                return CYROVIA_NOT_OPENED;
            }
            return nResult;
        }


        /*******************************************************************
         * 
         * IIF(기능) : 아이피, 블루투스 체크
         * PRM(인수) : 없음
         * RTV(리턴) : (0)성공, (이외)실패
         *
         ******************************************************************/
        private async Task<int> PrinterCheckAsync() {
            // Any nonzero result from ModelCheckAsync, whether a write error or a read error,
            // becomes CYROVIA_CONNECT_ERROR, so callers do not see which step failed.
            if (await ModelCheckAsync() != 0) {
                return CYROVIA_CONNECT_ERROR;
            }

            return 0;
        }

        /// <summary>
        /// Sends a fixed three-byte query and reads the reply in chunks of up to 20 bytes. A
        /// positive model number parsed from that reply is stored in _ModelNumber and gives 0; no
        /// reply or an unparsed reply gives CYROVIA_READ_ERROR.
        /// </summary>
        private async Task<int> ModelCheckAsync() {
            int nResult = 0;

            byte[] command = new byte[3];
            command[0] = 29;
            command[1] = 73;
            command[2] = 67;

            nResult = this.WriteToPrinter(command);
            if (nResult != 0) {
                return CYROVIA_WRITE_ERROR;
            }

            int retLength = 0;
            byte[] sumReadData = new byte[] { };
            byte[] tmpData = new byte[20];
            string retData = null;

            System.Diagnostics.Stopwatch SW = new System.Diagnostics.Stopwatch();
            SW.Start();
            // The loop ends once the last collected byte is zero or more than 5000 ms have passed.
            // The time is checked only after each read returns, so a blocking read can extend the
            // wait.
            do {
                int readLength = await this.ReadFromPrinterAsync(readData => { tmpData = readData; }, 20);
                if (readLength > 0) {
                    sumReadData = this.Combine(sumReadData, tmpData);
                    retLength += readLength;
                }
            } while ((retLength == 0 || 0x00 != sumReadData[retLength - 1]) && 5000 >= SW.ElapsedMilliseconds);
            SW.Stop();
            // The whole accumulated buffer, including the terminating zero, is decoded as UTF-8
            // before GetModel parses it.
            retData = System.Text.Encoding.UTF8.GetString(sumReadData, 0, sumReadData.Length);

            if (retLength > 0) {
                this._ModelNumber = this.GetModel(retData);
                return (this._ModelNumber > 0) ? 0 : CYROVIA_READ_ERROR;
            }
            return CYROVIA_READ_ERROR;
        }

        public async Task<ObservableCollection<PairedPrinterInfo>> discoverPrinterAsync() {
            IReadOnlyList<PeerInformation> pairedDevices;
            PairedPrinterInfo printerinfo;

            // A new collection is created on each call, and it is returned even when an exception
            // occurs, in which case it may be empty or partly filled.
            _pairedPrinters = new ObservableCollection<PairedPrinterInfo>();

            try {
                // Setting this alternate identity makes FindAllPeersAsync list devices already
                // paired over Bluetooth rather than peers found by proximity.
                Windows.Networking.Proximity.PeerFinder.AlternateIdentities["Bluetooth:Paired"] = "";
                pairedDevices = await Windows.Networking.Proximity.PeerFinder.FindAllPeersAsync();

                _pairedPrinters.Clear();

                if (pairedDevices.Count == 0) {
                    MessageBox.Show("No Paired Printer.");
                } else {
                    foreach (var pair in pairedDevices) {
                        printerinfo = new PairedPrinterInfo(pair);
                        _pairedPrinters.Add(printerinfo);
                    }
                }
            } catch (Exception ex) {
                if (ex.HResult == unchecked((int)0x8007048F)) {
                    // The Bluetooth radio is off.
                    MessageBox.Show("Can't connect printer", "Bluetooth Off", MessageBoxButton.OKCancel);
                } else if(ex.HResult == unchecked((int)0x80070005)) {
                    // This HResult is reported with a fixed message instead of the exception text.
                    MessageBox.Show("Unauthorized access.");
                } else{
                    MessageBox.Show(ex.Message);
                }
            }
            return _pairedPrinters;
        }


        /// <summary>
        /// Decodes a JPEG, GIF or BMP file, scales it to a width chosen from the printer model and
        /// the width argument, and sends the BGRA8 pixels through cmdEscStar or cmdGSV. It returns
        /// CYROVIA_STATUS_ERROR while _PrinterStatus is nonzero.
        /// </summary>
        public async Task<int> printBmpAsPageAsync(string fileName, int width, int alignment, int level) {
            int nResult = 0;
            byte ditherMode = 0;
            string upperFileName;
            Guid BitmapDecoderGuid;
            BitmapTransform transformer;
            StorageFile file;
            IRandomAccessStream iRandomStream = null;

            if (_PrinterStatus != 0) {
                return CYROVIA_STATUS_ERROR;
            }

            // level packs the dither choice with the level: values at or above CYROVIA_BMP_ESCSTAR
            // select ESC * output, then values at or above CYROVIA_BMP_DIFFUSION select diffusion,
            // and each base is subtracted off before level is passed on.
            if (CYROVIA_BMP_ESCSTAR <= level) {
                ditherMode = 2;
                level -= CYROVIA_BMP_ESCSTAR;
            }
            if (CYROVIA_BMP_DIFFUSION <= level) {
                ditherMode = 1;
                level -= CYROVIA_BMP_DIFFUSION;
            }

            try {
                upperFileName = fileName.ToUpper();
                // The decoder is chosen from a substring of the upper-cased path, not from the
                // file contents, and any other name falls back to the BMP decoder.
                if (upperFileName.Contains(".JPG") || upperFileName.Contains(".JPEG")) {
                    BitmapDecoderGuid = BitmapDecoder.JpegDecoderId;
                } else if (upperFileName.Contains(".GIF")) {
                    BitmapDecoderGuid = BitmapDecoder.GifDecoderId;
                } else {
                    BitmapDecoderGuid = BitmapDecoder.BmpDecoderId;
                }

                file = await StorageFile.GetFileFromPathAsync(fileName);
                iRandomStream = await file.OpenAsync(FileAccessMode.Read);

                try {
                    BitmapDecoder bitmapDecoder = await BitmapDecoder.CreateAsync(BitmapDecoderGuid, iRandomStream);

                    uint printerWidth = R200_DOT_LEN;    // Default 3inch printable width
                    uint bmpMakeWidth = 0;
                    uint bmpMakeHeight = 0;
                    // Models below SPP_R300 get the R200 width, SPP_R400 and above get the R400
                    // width, and models in between get the R300 width.
                    if (SPP_R300 > _ModelNumber) {
                        printerWidth = R200_DOT_LEN;     // 3inch printable width
                    } else if (SPP_R400 <= _ModelNumber) {
                        printerWidth = R400_DOT_LEN;     // 6inch printable width
                    } else {
                        printerWidth = R300_DOT_LEN;     // 4inch printable width
                    }

                    // A width larger than the printer's width is clamped to it. CYROVIA_WIDTH_NONE
                    // keeps the image's own width, which is not clamped.
                    if (width > printerWidth || CYROVIA_WIDTH_FULL == width) {
                        bmpMakeWidth = printerWidth;
                    } else if (CYROVIA_WIDTH_NONE == width) {
                        bmpMakeWidth = bitmapDecoder.PixelWidth;
                    } else {
                        bmpMakeWidth = (uint)width;
                    }
                    // The height keeps the aspect ratio using integer arithmetic. For example, a
                    // 1000x500 image printed at width 400 gives 500*400/1000 = 200 rows.
                    bmpMakeHeight = (uint)(bitmapDecoder.PixelHeight * bmpMakeWidth / bitmapDecoder.PixelWidth);

                    transformer = new BitmapTransform();
                    transformer.ScaledWidth = bmpMakeWidth;
                    transformer.ScaledHeight = bmpMakeHeight;

                    // Pixels are taken as straight-alpha BGRA8, ignoring the EXIF orientation and
                    // without color management, at the scaled size set in transformer.
                    PixelDataProvider pixelData = await bitmapDecoder.GetPixelDataAsync(
                        BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                        transformer, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

                    byte[] DetachedData = pixelData.DetachPixelData();
                    if (ditherMode == 2) { // CYROVIA_BMP_ESCSTAR
                        nResult = this.cmdEscStar(DetachedData, bmpMakeWidth, bmpMakeHeight, alignment, level);
                    } else {
                        nResult = this.cmdGSV(DetachedData, bmpMakeWidth, bmpMakeHeight, alignment, level);
                    }

                } finally {
                    // The inner finally releases the file stream whether decoding succeeds or
                    // throws. The outer catch then turns the exception into a read error.
                    if (iRandomStream != null)
                        iRandomStream.Dispose();
                }

            } catch (Exception e) {
                // A file that cannot be opened or decoded is shown to the user and returned as a
                // read error.
                MessageBox.Show(e.Message);
                nResult = CYROVIA_READ_ERROR;
            }
            return nResult;
        }


        /// <summary>
        /// The MSR settings are queried once per connection, because PrinterConnectAsync resets
        /// _IsCheckMSRSetting to false. A failed query returns CYROVIA_MSRCHECK_ERROR and leaves
        /// the flag unset, so the next call queries again.
        /// </summary>
        public async Task<int> MSRReadCheckAsync() {
            int nResult;

            if (!this._IsCheckMSRSetting) {
                if (await MSRSettingCheckAsync() != 0) {
                    return CYROVIA_MSRCHECK_ERROR;
                }
                this._IsCheckMSRSetting = true;
            }

            // These three _MsrMode values are refused before any command is sent or any state
            // changes.
            if (56 == this._MsrMode || 72 == this._MsrMode || 96 == this._MsrMode) {
                return CYROVIA_NOT_SUPPORT;
            }

            // Only in MSR_READMODE_1 is a three-byte command carrying MSR_READMODE_2 written
            // first, and a failed write stops the call with CYROVIA_WRITE_ERROR.
            if (MSR_READMODE_1 == this._MsrMode) {
                byte[] command = new byte[3];
                command[0] = 27;
                command[1] = 77;
                command[2] = MSR_READMODE_2;

                nResult = this.WriteToPrinter(command);
                if (nResult != 0) {
                    return CYROVIA_WRITE_ERROR;
                }
            }

            // Status 8 marks a card read in progress; while it is nonzero, printBmpAsPageAsync
            // refuses with CYROVIA_STATUS_ERROR.
            this._PrinterStatus = CYROVIA_STS_MSR_READY;
            // The track flags and the cancel flag are cleared so that the new read starts from a
            // clean state.
            this._MsrTrack1 = false;
            this._MsrTrack2 = false;
            this._MsrTrack3 = false;
            this._MsrFullTrack = false;
            this._CancelMSRRead = false;

            // A fresh CancellationTokenSource is created on each call, and its token is kept in
            // _CancelToken.
            this._TokenSource = new CancellationTokenSource();
            this._CancelToken = _TokenSource.Token;

            // ConfigureAwait(false) lets the rest of the call after MSRReadMain finish without
            // returning to the caller's synchronization context.
            return await MSRReadMain().ConfigureAwait(false);
        }

    }
}
