using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Networking.Proximity;
using Windows.Devices.Enumeration;

namespace TelviDex
{
    public partial class CyroviaWinPhoneSDK
    {
        #region Private Route

        #region - Local Fileds -
        /// <summary>
        /// MSR function
        /// </summary>
        private string[] _MsrSentinelStart = new string[3];
        private string[] _MsrSentinelEnd = new string[3];
        private byte[] _MsrSentinelStart1 = new byte[30];
        private byte[] _MsrSentinelEnd1 = new byte[30];
        private byte[] _MsrSentinelStart2 = new byte[30];
        private byte[] _MsrSentinelEnd2 = new byte[30];
        private byte[] _MsrSentinelStart3 = new byte[30];
        private byte[] _MsrSentinelEnd3 = new byte[30];
        private byte[] _Track1Data = new byte[MSR_TRACK_LEN];
        private byte[] _Track2Data = new byte[MSR_TRACK_LEN];
        private byte[] _Track3Data = new byte[MSR_TRACK_LEN];
        private byte[] _TrackFullData = new byte[MSR_TRACK_LEN * 3];

        private Collection<Task<int>> taskCollection = new Collection<Task<int>>();

        #endregion
        #endregion

        #region Public Route
        #region Implenment PeerToPeer Connection

        public class PairedPrinterInfo
        {
            internal PairedPrinterInfo(PeerInformation peerInformation)
            {
                PeerInfo = peerInformation;
                DisplayName = PeerInfo.DisplayName;
                HostName = PeerInfo.HostName.DisplayName;
                ServiceName = PeerInfo.ServiceName;
            }

            internal PairedPrinterInfo(string displayName, string hostName)
            {
                DisplayName = displayName;
                HostName = hostName;
            }

            /// <summary>
            /// Name of the device (friendly name)
            /// </summary>
            public string DisplayName { get; private set; }

            /// <summary>
            /// host name
            /// </summary>
            public string HostName { get; private set; }

            /// <summary>
            /// Dervied service name of the printer
            /// </summary>
            public string ServiceName { get; private set; }

            /// <summary>
            /// Peer information of the device.
            /// </summary>
            public PeerInformation PeerInfo { get; private set; }
        }
        #endregion

        #region MSR

        /// <summary>
        /// read magnetism card information
        /// </summary>
        /// <param name="track1Data">track1 data read from magnetism card</param>
        /// <param name="track2Data">track2 data read from magnetism card</param>
        /// <param name="track3Data">track3 data read from magnetism card</param>
        /// <returns>error code</returns>
        public int MSRReadTrack(ref byte[] track1Data, ref byte[] track2Data, ref byte[] track3Data)
        {
            // The returned task is not awaited, so this line does not wait for the pending tasks
            // to finish.
            Task.WhenAll(taskCollection.ToArray());

            // Nothing is copied unless at least one track holds data that has not yet been handed
            // out.
            if (!_MsrTrack1 && !_MsrTrack2 && !_MsrTrack3)
            {
                return CYROVIA_MSR_DATAEMPTY;
            }

            // In mode 80 no track is copied and the printer status is not reset, but 0 is still
            // returned.
            if (80 != _MsrMode)
            {
                // Each track is copied only for the modes listed for it; a track flag is cleared
                // only after its data has been copied, so a track left out by the mode or a null
                // buffer keeps its data for a later call.
                if (48 == _MsrMode || 50 == _MsrMode || MSR_READMODE_1 == _MsrMode || MSR_READMODE_12 == _MsrMode ||
                    MSR_READMODE_123 == _MsrMode || 71 == _MsrMode)
                {
                    if (_MsrTrack1 && null != track1Data)
                    {
                        // Copies no more than the shorter of the two arrays, so a short caller
                        // buffer gets a cut-down track and no exception.
                        Array.Copy(_Track1Data, track1Data, _Track1Data.Length <= track1Data.Length ? _Track1Data.Length : track1Data.Length);
                        _MsrTrack1 = false;
                    }
                }

                if (48 == _MsrMode || 49 == _MsrMode || 51 == _MsrMode || 52 == _MsrMode ||
                    53 == _MsrMode || 55 == _MsrMode || MSR_READMODE_2 == _MsrMode ||
                    MSR_READMODE_12 == _MsrMode || MSR_READMODE_23 == _MsrMode || MSR_READMODE_123 == _MsrMode ||
                    71 == _MsrMode)
                {
                    if (_MsrTrack2 && null != track2Data)
                    {
                        Array.Copy(_Track2Data, track2Data, _Track2Data.Length <= track2Data.Length ? _Track2Data.Length : track2Data.Length);
                        _MsrTrack2 = false;
                    }
                }

                if (49 == _MsrMode || 54 == _MsrMode || 55 == _MsrMode || MSR_READMODE_23 == _MsrMode ||
                    MSR_READMODE_3 == _MsrMode || MSR_READMODE_123 == _MsrMode || 71 == _MsrMode)
                {
                    if (_MsrTrack3 && null != track3Data)
                    {
                        Array.Copy(_Track3Data, track3Data, _Track3Data.Length <= track3Data.Length ? _Track3Data.Length : track3Data.Length);
                        _MsrTrack3 = false;
                    }
                }

                // Clearing the status lets the print commands, which refuse to run while it is
                // non-zero, work again after a card read.
                _PrinterStatus = 0;
            }

            return 0;
        }

        #endregion MSR

        #region special function

        /// <summary>
        /// switch standard mode and page mode
        /// </summary>
        /// <param name="enable">true for page mode, other value for standard mode</param>
        /// <returns>error code</returns>
        public int SelectPageMode(bool enable)
        {
            // All print commands refuse to send anything while the printer status is non-zero.
            if (_PrinterStatus != 0)
            {
                return CYROVIA_STATUS_ERROR;
            }

            int ret;
            byte[] selectPageModeCommand = new byte[] { 0x1B, 0x4C };
            if (!enable)
            {
                //set standard mode
                selectPageModeCommand[1] = 0x53;
            }

            ret = WriteToPrinter(selectPageModeCommand);
            if (0 == ret)
            {
                // The page mode flag changes only after the printer has taken the command, so a
                // failed write leaves the state as it was.
                _PageMode = enable;
                if (_PageMode)
                {
                    //clean page data
                    _PageData = new byte[0];
                    Array.Clear(_PageData, 0, _PageData.Length);
                }
            }

            return ret;
        }

        /// <summary>
        /// feed out (feedCount) lines paper
        /// </summary>
        /// <param name="feedCount">actuator feeds paper count</param>
        /// <returns>error code</returns>
        public int FormFeed(int feedCount)
        {
            if (_PrinterStatus != 0)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (!_PageMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            // One command byte is sent per line fed, so feedCount must be zero or more; a negative
            // value makes the array allocation throw.
            byte[] totalData = new byte[feedCount];
            for (int i = 0; i < feedCount; i++)
            {
                totalData[i] = 0x0C;
            }
            //step 1: feed the paper out
            int ret = WriteToPrinter(totalData);
            if (0 == ret)
            {
                //set standard mode and refresh printer
                _PageMode = false;
                ret = WriteToPrinter(_PageData);
            }

            return ret;
        }

        /// <summary>
        /// print data in page mode and back to standard mode
        /// </summary>
        /// <returns>error code</returns>
        public int PrintDataInPM()
        {
            if (_PrinterStatus != 0)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (!_PageMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            byte printCommand = 0x0C;
            int ret = WriteToPrinterInPageMode(printCommand);
            if (0 == ret)
            {
                //set standard mode and refresh printer
                _PageMode = false;

                //clean page data
                Array.Clear(_PageData, 0, _PageData.Length);
            }

            return ret;
        }

        /// <summary>
        /// set printer area and page mode
        /// </summary>
        /// <param name="x">horizontal position of the area</param>
        /// <param name="y">vertical position of the area</param>
        /// <param name="width">area width</param>
        /// <param name="height">area height</param>
        /// <returns>error code</returns>
        public int SetPrintAreaInPM(int x, int y, int width, int height)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (!_PageMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            // Each value goes out as two bytes, so it must fit in 0 to 65535.
            if (65535 < x || 0 > x || 65535 < y || 0 > y || 65535 < width || 0 > width ||
                65535 < height || 0 > height)
            {
                return CYROVIA_BAD_ARGUMENT;
            }
            byte[] totalData = new byte[10];
            totalData[0] = 0x1B;
            totalData[1] = 0x57;
            // Values are little-endian, low byte first; for example x = 300 gives 0x2C, 0x01.
            totalData[2] = (byte)(x % 256);
            totalData[3] = (byte)(x / 256);
            totalData[4] = (byte)(y % 256);
            totalData[5] = (byte)(y / 256);
            totalData[6] = (byte)(width % 256);
            totalData[7] = (byte)(width / 256);
            totalData[8] = (byte)(height % 256);
            totalData[9] = (byte)(height / 256);

            return WriteToPrinter(totalData);
        }

        /// <summary>
        /// when start printing in page mode, setting the direction of printing
        /// </summary>
        /// <param name="direction">printing direction</param>
        /// <returns>error code</returns>
        public int SetPrintDirectionInPM(int direction)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (!_PageMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            // Allowed directions run from CYROVIA_PD_LEFT_TO_RIGHT up to CYROVIA_PD_TOP_TO_BOTTOM,
            // and the value is sent as one byte.
            if (CYROVIA_PD_LEFT_TO_RIGHT > direction || CYROVIA_PD_TOP_TO_BOTTOM < direction)
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            byte[] totalData = new byte[] { 0x1B, 0x54, 0x00 };
            totalData[2] = (byte)direction;

            return WriteToPrinter(totalData);
        }

        /// <summary>
        /// setting horizontal printing position at page mode
        /// </summary>
        /// <param name="position">printing position</param>
        /// <returns>CYROVIA_SUCCESS if success; other value if fail</returns>
        public int SetHorizontalPositionInPM(int position)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (!_PageMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            // The position goes out as a 16-bit little-endian value, so it must be within 0 to
            // 65535.
            if (65535 < position || 0 > position)
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            byte[] totalData = new byte[] { 0x1B, 0x24, 0x00, 0x00 };

            totalData[2] = (byte)(position % 256);
            totalData[3] = (byte)(position / 256);

            return WriteToPrinter(totalData);
        }

        /// <summary>
        /// setting Vartical printing position at page mode
        /// </summary>
        /// <param name="position">printing position</param>
        /// <returns>CYROVIA_SUCCESS if success; other value if fail</returns>
        public int SetVerticalPositionInPM(int position)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (!_PageMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            if (65535 < position || 0 > position)
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            // This command is built like the horizontal one but starts with GS (0x1D), not ESC
            // (0x1B).
            byte[] totalData = new byte[] { 0x1D, 0x24, 0x00, 0x00 };

            totalData[2] = (byte)(position % 256);
            totalData[3] = (byte)(position / 256);

            return WriteToPrinter(totalData);
        }

        /// <summary>
        /// set printer printing position form left border. here the unit is 0.125mm
        /// </summary>
        /// <param name="position">printing offset</param>
        /// <returns>CYROVIA_SUCCESS if success; other value if fail</returns>
        public async Task<int> SetRelationVPositionInPageMode(int position)
        {
            if (CyroviaCommonImplenment.CYROVIA_SUCCESS != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            if (!_PageMode)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            if (0 > position || 65536 <= position)
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            byte[] setVerticalPosition;

            //step 1: set reaction command
            int result;
            // Asks the printer for its current vertical position; the four-byte reply is read
            // next. The query goes out at once instead of into the page.
            _PageMode = false;
            result = WriteToPrinter(new byte[] { 0x1D, 0x49, 0x67, 0x32 });
            _PageMode = true;
            if (0 != result)
            {
                return result;
            }

            //step 2: read vertical position
            byte[] bufferReadPos = new byte[4];
            result = await ReadFromPrinterAsync((readData) => { bufferReadPos = readData; }, 4);
            if (0 > result)
            {
                return result;
            }

            // Byte 1 is 0xFF (-1) when the printer answers with an error.
            if (0xFF == bufferReadPos[1])
            {
                return CyroviaCommonImplenment.CYROVIA_ERROR;
            }

            // The printer reports the current vertical position as a little-endian 16-bit value in
            // bytes 2 and 3, which is doubled here before use; for example bytes 2 = 0x10 and 3 =
            // 0x01 give (1 * 256 + 16) * 2 = 544.
            int originalPosition = ((bufferReadPos[3] * 256) + bufferReadPos[2]) * 2;

            // The requested offset is relative, so it is added to the position just read; a sum
            // past 65535 does not fit the two bytes and is refused.
            position += originalPosition;
            if (65535 < position)
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            //step 3: set vertical position
            setVerticalPosition = new byte[] { 0x1D, 0x5C, 0x00, 0x00 };
            // Positions go out little-endian, low byte first; for example 544 becomes 0x20, 0x02.
            setVerticalPosition[2] = (byte)(position % 256);
            setVerticalPosition[3] = (byte)(position / 256);
            // In page mode the command is held in the page, so no reply can be read here.
            result = WriteToPrinter(setVerticalPosition);
            return result;
        }

        #endregion special function

        #region bar code function

        /// <summary>
        /// print the barcode
        /// </summary>
        /// <param name="data">the barcode data</param>
        /// <param name="barcodeType">type of the barcode</param>
        /// <param name="height">barcode height(unit: pixel)</param>
        /// <param name="width">barcode width(unit: pixel)</param>
        /// <param name="alignment">alignment, namely barcode position</param>
        /// <param name="textPosition">position of export characters(''under'' barcode)</param>
        /// <returns>CYROVIA_SUCCESS if success; other value if fail</returns>
        public async Task<int> PrintBarcode(byte[] data, int barcodeType, int height, int width, int alignment, int textPosition)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            //step 1: set the alignment
            SetAlignment(alignment);

            //step 2: print the barcode
            int error = await PrintBarcode(data, barcodeType, height, width, textPosition);

            return error;
        }

        /// <summary>
        /// print the barcode
        /// </summary>
        /// <param name="data">the barcode data</param>
        /// <param name="barcodeType">type of the barcode</param>
        /// <param name="height">barcode height(unit: pixel)</param>
        /// <param name="width">barcode width(unit: pixel)</param>
        /// <param name="alignment">alignment, namely barcode position</param>
        /// <param name="textPosition">position of export characters(''under'' barcode)</param>
        /// <returns>CYROVIA_SUCCESS if success; other value if fail</returns>
        public async Task<int> PrintBarcode(string data, int barcodeType, int height, int width, int alignment, int textPosition)
        {
            if (0 != _PrinterStatus)
            {
                return CYROVIA_STATUS_ERROR;
            }

            //step 1: set the alignment
            SetAlignment(alignment);
            // The text is sent to the printer as its UTF-8 bytes.
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);

            //step 2: print the barcode
            int error = await PrintBarcode(dataBytes, barcodeType, height, width, textPosition);

            return error;
        }

        #endregion bar code function

        #region Scr function
        /// <summary>
        /// scr card data
        /// </summary>
        public class SCRData
        {
            /// <summary>
            /// The lengths start equal to the buffer sizes and act as the upper limits when reply
            /// data is copied in.
            /// </summary>
            internal SCRData()
            {
                ATR = new byte[128];
                ATRLen = 128;
                APDU = new byte[1024];
                APDULen = 1024;
                ResponseS = 0xFF;
            }
            /// <summary>
            /// ATR data read from SCR
            /// </summary>
            public byte[] ATR { get; set; }
            /// <summary>
            /// ATR data length
            /// </summary>
            public uint ATRLen { get; set; }
            /// <summary>
            /// APDU data read from SCR
            /// </summary>
            public byte[] APDU { get; set; }
            /// <summary>
            /// APDU data length
            /// </summary>
            public uint APDULen { get; set; }
            /// <summary>
            /// power up response code
            /// </summary>
            public byte ResponseS { get; set; }
        }
        /// <summary>
        /// scr status
        /// </summary>
        public class SCRStatus
        {
            internal SCRStatus()
            {
                status = 0;
                ResponseS = 0xFF;
            }
            /// <summary>
            /// scr status
            /// </summary>
            public byte status { get; set; }
            /// <summary>
            /// response code
            /// </summary>
            public byte ResponseS { get; set; }
        }
        /// <summary>
        /// Turn Off SCR power
        /// </summary>
        /// <returns></returns>
        public async Task<byte> ScrPowerDown()
        {
            var writeResult = WriteToPrinter(new byte[] { 0x10, 0x69, 0x10 });
            if (CyroviaCommonImplenment.CYROVIA_SUCCESS != writeResult)
            {
                return CyroviaCommonImplenment.CYROVIA_ERR_FAIL;
            }
            byte response = 0;
            // The byte read back is the reply returned; a failed read is a read error.
            var readResult = await ReadFromPrinterAsync((readAct) => { response = readAct[0]; }, sizeof(byte));
            if (0 > readResult)
            {
                return CyroviaCommonImplenment.CYROVIA_READ_ERROR;
            }
            return response;
        }
        /// <summary>
        /// Turn On SCR power
        /// </summary>
        /// <returns></returns>
        public async Task<SCRData> ScrPowerUp()
        {
            byte[] cmd = new byte[] { 0x10, 0x69, 0x11 };
            byte[] response = new byte[128];
            SCRData readData = new SCRData();

            //step 1: Send Command
            var writeResult = WriteToPrinter(cmd);
            if (CyroviaCommonImplenment.CYROVIA_SUCCESS != writeResult)
            {
                // When the write or read fails, the error is reported through ResponseS and the
                // ATR stays at its defaults.
                readData.ResponseS = CyroviaCommonImplenment.CYROVIA_ERR_FAIL;
                return readData;
            }

            //step 2: Read Data
            var readResult = Task.Factory.StartNew(() => (ReadFromPrinterAsync((readAct) => { response = readAct; }, 128)));
            await readResult;
            var result = await readResult.Result;
            if (0 > result)
            {
                readData.ResponseS = CyroviaCommonImplenment.CYROVIA_ERR_FAIL;
                return readData;
            }

            // Get Result
            var atrResult = await cScrPowerUp(readData);
            readData.ResponseS = (byte)atrResult;
            return readData;
        }
        /// <summary>
        /// inner function, Get SCR Power up Data
        /// </summary>
        /// <param name="scrData"></param>
        /// <returns></returns>
        private async Task<int> cScrPowerUp(SCRData scrData)
        {
            byte[] cmd = new byte[] { 0x10, 0x69, 0x12 };
            byte[] response = new byte[128];

            // Get ReSet Response Data
            var writeResult = WriteToPrinter(cmd);
            if (CyroviaCommonImplenment.CYROVIA_SUCCESS != writeResult)
            {
                return CyroviaCommonImplenment.CYROVIA_ERR_FAIL;
            }
            var readResult = Task.Factory.StartNew(() => (ReadFromPrinterAsync((readAct) => { response = readAct; }, 128)));
            await readResult;
            var result = await readResult.Result;
            if (0 > result)
            {
                return CyroviaCommonImplenment.CYROVIA_READ_ERROR;
            }
            int i = -1;
            // Byte 1 of the reset response gives the ATR length, and zero means use the whole ATR
            // buffer (128 bytes from the SCRData constructor); a length above the buffer size, or
            // one that runs past the end of the response, is rejected below.
            i = (response[1] == 0x00) ? (int)scrData.ATRLen : response[1];

            if (scrData.ATRLen < i || response.Length < 5 + i)
            {
                return CyroviaCommonImplenment.CYROVIA_ERR_SIZE;
            }

            scrData.ATRLen = (uint)i;

            // The ATR starts at offset 5 of the response, which holds at least 5 + ATRLen bytes.
            Array.Copy(response, 5, scrData.ATR, 0, (int)scrData.ATRLen);
            return CyroviaCommonImplenment.CYROVIA_SUCCESS;
        }
        /// <summary>
        /// Exchange with SCR
        /// </summary>
        /// <param name="cmdAPDU">cmd data</param>
        /// <param name="cmdAPDULen">cmd data length</param>
        /// <returns></returns>
        public async Task<SCRData> ScrExchangeAPDU(byte[] cmdAPDU, uint cmdAPDULen)
        {
            // The APDU goes to the card through cScrTransmit, which reads its answer.
            return await cScrTransmit(cmdAPDU, cmdAPDULen);
        }
        /// <summary>
        /// Setting SCR Mode
        /// </summary>
        /// <param name="mode">SCR Operation Mode</param>
        /// <returns></returns>
        public async Task<byte> ScrOperationMode(uint mode)
        {
            byte[] setMode = new byte[] { 0x10, 0x69, 0x00 };
            byte[] getMode = new byte[4];
            setMode[2] = (byte)mode;
            if (CyroviaCommonImplenment.CYROVIA_SUCCESS != WriteToPrinter(setMode))
            {
                return CyroviaCommonImplenment.CYROVIA_ERR_FAIL;
            }
            var readResult = await Task.Factory.StartNew(() => (ReadFromPrinterAsync((readAct) => { getMode = readAct; }, 4)));
            // Success here means exactly four bytes were read, unlike the other reads, which
            // compare against CYROVIA_SUCCESS.
            if (4 != await readResult)
            {
                return CyroviaCommonImplenment.CYROVIA_READ_ERROR;
            }
            // The mode is sent back as an ASCII digit in byte 2, so subtracting 0x30 turns '0' to
            // '9' into 0 to 9.
            int resultData = (getMode[2] - 0x30);
            return (byte)resultData;
        }
        /// <summary>
        /// Check SCR status
        /// </summary>
        /// <returns></returns>
        public async Task<SCRStatus> ScrCheckStatus()
        {
            byte[] getCardStatus = new byte[] { 0x10, 0x04, 0x02 };
            byte[] getPowerStatus = new byte[] { 0x10, 0x04, 0x04 };
            byte[] getStatus = new byte[2];
            SCRStatus sCRstatus = new SCRStatus();
            //step 1: Get Power State
            if (CyroviaCommonImplenment.Power_ON == _PrinterStatus)
            {
                sCRstatus.ResponseS = CyroviaCommonImplenment.CYROVIA_STATUS_ERROR;
                return sCRstatus;
            }
            getStatus[0] = 0;
            _PrinterStatus = 0;
            //step 2: set data flag
            var writeResult = WriteToPrinter(getCardStatus);
            if (CyroviaCommonImplenment.CYROVIA_SUCCESS != writeResult)
            {
                sCRstatus.ResponseS = CyroviaCommonImplenment.CYROVIA_ERR_FAIL;
                return sCRstatus;
            }
            var readResult = Task.Factory.StartNew(() => (ReadFromPrinterAsync((readAct) => { getStatus[0] = readAct; })));
            await readResult;
            var result = await readResult.Result;
            // Each status request must return a result of exactly 0x01 before its byte is tested.
            if (0x01 != result)
            {
                sCRstatus.ResponseS = CyroviaCommonImplenment.CYROVIA_ERR_PARAM;
                return sCRstatus;
            }
            // When no card is present, CYROVIA_NOTREADY is set, and that non-zero status blocks
            // the print commands until it is cleared.
            if (CyroviaCommonImplenment.SCR_NO_CARD_ON == (CyroviaCommonImplenment.SCR_NO_CARD_ON & getStatus[0]))
            {
                _PrinterStatus |= CyroviaCommonImplenment.CYROVIA_NOTREADY;
            }
            //step 3: set data flag
            writeResult = WriteToPrinter(getPowerStatus);
            if (CyroviaCommonImplenment.CYROVIA_SUCCESS != writeResult)
            {
                sCRstatus.ResponseS = CyroviaCommonImplenment.CYROVIA_ERR_FAIL;
                return sCRstatus;
            }
            getStatus[0] = 0;
            readResult = Task.Factory.StartNew(() => (ReadFromPrinterAsync((readAct) => { getStatus[0] = readAct; })));
            await readResult;
            result = await readResult.Result;
            if (0x01 != result)
            {
                sCRstatus.ResponseS = CyroviaCommonImplenment.CYROVIA_ERR_PARAM;
                return sCRstatus;
            }
            if (CyroviaCommonImplenment.SCR_STATUS_OFF == (CyroviaCommonImplenment.SCR_STATUS_OFF & getStatus[0]))
            {
                // The status returned is the set of flags from both queries, cut down to one byte.
                _PrinterStatus |= CyroviaCommonImplenment.Power_ON;
            }
            sCRstatus.status = (byte)_PrinterStatus;
            return sCRstatus;
        }
        /// <summary>
        /// select SCR card
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        public async Task<byte> ScrSelectCard(uint card)
        {
            // Hands on to SelectCardAsync, which returns the reader's answer for the slot.
            return await SelectCardAsync(card);
        }
        #endregion

        #endregion Public Route
    }
}
