/*
 * Drives an R210 model's power query, smart card reader and magnetic stripe reader over the
 * printer link. Each method first returns a failure value unless _ModelNumber equals SPP_R210. It
 * then writes a frame of 31, 83 and a command byte (plus any arguments) through WriteToPrinter,
 * waits, and reads through ReadFromPrinterAsync, whose callback replaces the local reply buffer.
 * Replies are checked for a 2, 128 header and a 255 trailer before the byte at index 3 is taken as
 * the device response. Failure is reported as 255, a CYROVIA_* code, or an object left at its
 * defaults, depending on the method.
 */
using System;
using System.Threading.Tasks;

using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

using SelleNex;

namespace TelviDex
{
    public partial class CyroviaWinPhoneSDK
    {
        /// <summary>
        /// Callback shape for magnetic stripe data: one byte array for each of tracks 1, 2 and 3,
        /// returning an int.
        /// </summary>
        public delegate int EventMSRDataGet(byte[] track1Data, byte[] track2Data, byte[] track3Data);

        #region public function

        /// <summary>
        /// Returns 255 for any failure (other model, write error, short or malformed reply), so
        /// callers cannot tell a failure apart from a device status byte equal to that value.
        /// </summary>
        public async Task<byte> GetPowerStatusAsync()
        {
            byte powerStatus = 255;
            byte[] sendData;
            byte[] response;
            int readLength;

            if (SPP_R210 != _ModelNumber)
            {
                return powerStatus;
            }

            sendData = new byte[] { 31, 83, 17 };

            // Preallocated so the length and header checks still have an array if the read
            // callback never runs; the callback swaps in the buffer actually read.
            response = new byte[5];
            int serialError = WriteToPrinter(sendData);
            if (serialError != 0)
            {
                return powerStatus;
            }
            // Wait before reading so the printer has time to reply; the delay is 30 milliseconds.
            await Task.Delay(30);
            readLength = await ReadFromPrinterAsync(
                (readData) =>
                {
                    response = readData;
                }, 5);

            // Only an exact 5-byte reply is parsed; a shorter or longer read is treated as
            // failure.
            if (5 != readLength)
            {
                return powerStatus;
            }

            // A valid reply starts with 2, 128 and ends with 255; the status is the byte at index
            // 3.
            if (2 != response[0] ||
                128 != response[1] ||
                255 != response[4])
            {
                return powerStatus;
            }

            powerStatus = response[3];

            return powerStatus;
        }

        // SCR

        public async Task<SCRData> cScrPowerUp()
        {
            SCRData scrData = new SCRData();

            // The overload's int result is narrowed to a byte, so only its low 8 bits reach
            // ResponseS; both branches return the same object, so callers must inspect ResponseS
            // themselves.
            scrData.ResponseS = (byte)await cScrPowerUp(scrData);
            if (0 != scrData.ResponseS)
            {
                return scrData;
            }

            return scrData;
        }

        /// <summary>
        /// Powers the card and copies its ATR into scrData; returns 0 on success or an CYROVIA_*
        /// error code.
        /// </summary>
        public async Task<int> SPPR210_cScrCtrl(SCRData scrData)
        {
            byte[] send;
            byte[] response;
            // 128 serves both as the maximum read size and as the value required in the reply's
            // second byte.
            const int nResponseLength = 128;
            int readLength;
            int index = 0;
            bool trailerOk = true;

            if (SPP_R210 != _ModelNumber)
            {
                return CYROVIA_NOT_SUPPORT;
            }

            send = new byte[] { 31, 83, 18 };
            response = new byte[nResponseLength];

            int serialError = WriteToPrinter(send);
            if (serialError != 0)
            {
                return CYROVIA_WRITE_ERROR;
            }

            await Task.Delay(30);

            readLength = await ReadFromPrinterAsync(
                (readData) =>
                {
                    response = readData;
                }, nResponseLength);

            // The trailing byte must be 255 for the payload to be accepted; an empty read counts as
            // bad.
            index = readLength;

            if (index != 0 && 255 == response[index - 1])
            {
                trailerOk = true;
            }
            else
            {
                trailerOk = false;
            }

            if (2 != response[0] || nResponseLength != response[1])
            {
                return CYROVIA_SCR_RESPONSE_ERR;
            }

            // ResponseS is stored before the trailer check, so it is set even when
            // CYROVIA_READ_ERROR is returned.
            scrData.ResponseS = response[3];
            if (trailerOk)
            {
                // Copies the smaller of reply byte 2 and the current ATRLen: with response[2] = 40
                // and ATRLen 32, 32 bytes are copied from index 3 and ATRLen stays 32.
                scrData.ATRLen = response[2] > scrData.ATRLen ? scrData.ATRLen : response[2];
                Array.Copy(response, 3, scrData.ATR, 0, scrData.ATRLen);
            }
            else
            {
                return CYROVIA_READ_ERROR;
            }

            return 0;
        }

        public async Task<SCRData> cScrTransmit(byte[] cmdAPDU, uint cmdAPDULen)
        {
            byte[] send;
            byte[] receive;
            SCRData SCRRcvData = new SCRData();
            int index = 0;
            int readLength;
            bool trailerOk = true;

            if (SPP_R210 != _ModelNumber)
            {
                return SCRRcvData;
            }

            // The frame is the four header bytes followed by the APDU, so a 5-byte APDU gives a
            // 9-byte frame.
            send = new byte[cmdAPDULen + 4];

            send[0] = 31;
            send[1] = 83;
            send[2] = 21;
            // The cast keeps only the low 8 bits of the length, so the byte sent matches
            // cmdAPDULen only when it is at most 255.
            send[3] = (byte)cmdAPDULen;
            // cmdAPDU must hold at least cmdAPDULen bytes or Array.Copy throws.
            Array.Copy(cmdAPDU, 0, send, 4, cmdAPDULen);

            int serialError = WriteToPrinter(send);
            if (serialError != 0)
            {
                // A write failure returns a freshly constructed SCRData with nothing filled in.
                return SCRRcvData;
            }
            else
            {
                // Uses a fixed 100 ms wait instead of 30 ms, and allows up to 1024 reply bytes.
                await Task.Delay(100);
                receive = new byte[1024];
                readLength = await ReadFromPrinterAsync(
                    (readData) =>
                    {
                        receive = readData;
                    }, 1024);

                index = readLength;

                if (index != 0 && 255 == receive[index - 1])
                {
                    trailerOk = true;
                }
                else
                {
                    trailerOk = false;
                }

                if (2 != receive[0] || 128 != receive[1])
                {
                    return SCRRcvData;
                }

                SCRRcvData.ResponseS = receive[3];
                if (trailerOk)
                {
                    // APDULen is clamped the same way as ATRLen in SPPR210_cScrCtrl, taking the
                    // smaller of reply byte 2 and the current APDULen.
                    SCRRcvData.APDULen = receive[2] > SCRRcvData.APDULen ? SCRRcvData.APDULen : receive[2];
                    Array.Copy(receive, 3, SCRRcvData.APDU, 0, SCRRcvData.APDULen);
                }
                else
                {
                    // With a bad trailer, ResponseS is already set but APDU and APDULen are left
                    // untouched.
                    return SCRRcvData;
                }
            }

            return SCRRcvData;
        }

        public async Task<byte> MSRControlAsync(uint mode)
        {
            byte[] sendData = null;
            byte[] response;
            int readLength;

            byte ret = 255;
            if (SPP_R210 != _ModelNumber)
            {
                return ret;
            }

            sendData = new byte[] { 31, 83, 22, 0 };

            response = new byte[5];
            // Any mode other than 1 sends 0 in the argument byte.
            if (1 == mode)
            {
                sendData[3] = 0x01;
            }
            else
            {
                sendData[3] = 0x00;
            }
            int serialError = WriteToPrinter(sendData);
            if (serialError != 0)
            {
                return ret;
            }
            await Task.Delay(30);
            readLength = await ReadFromPrinterAsync(
                (readData) =>
                {
                    response = readData;
                }, 5);

            if (5 != readLength)
            {
                return ret;
            }

            if (2 != response[0] ||
                128 != response[1] ||
                255 != response[4])
            {
                return ret;
            }

            ret = response[3];
            return ret;
        }

        public async Task<SCRStatus> cScrStatus()
        {
            byte[] send;
            byte[] response;
            int readLength;

            SCRStatus scrGetStatus = new SCRStatus();

            if (SPP_R210 != _ModelNumber)
            {
                return scrGetStatus;
            }

            send = new byte[] { 31, 83, 23 };
            // The status reply is one byte longer than the others: a flags byte at index 4 and the
            // 255 trailer at index 5.
            response = new byte[6];

            int serialError = WriteToPrinter(send);
            if (serialError != 0)
            {
                return scrGetStatus;
            }
            await Task.Delay(30);
            readLength = await ReadFromPrinterAsync(
                (readData) =>
                {
                    response = readData;
                }, 6);

            if (6 != readLength)
            {
                return scrGetStatus;
            }

            if (2 != response[0] ||
                128 != response[1] ||
                255 != response[5])
            {
                return scrGetStatus;
            }

            scrGetStatus.ResponseS = response[3];
            // The low two flag bits select voltage: 3 adds no voltage flag, 1 adds 5V, and 0 or 2
            // add 3V. For flags 13, 13 & 3 = 1 gives 5V, 13 & 4 = 4 adds powered and 13 & 8 = 8
            // adds inserted.
            if (3 == (response[4] & 3))
            {
            }
            else if (1 == (response[4] & 3))
            {
                scrGetStatus.status |= CYROVIA_SCR_STS_5V;
            }
            else
            {
                scrGetStatus.status |= CYROVIA_SCR_STS_3V;
            }

            if (4 == (response[4] & 4))
            {
                scrGetStatus.status |= CYROVIA_SCR_STS_POWERED;
            }

            if (8 == (response[4] & 8))
            {
                scrGetStatus.status |= CYROVIA_SCR_STS_INSERTED;
            }

            return scrGetStatus;
        }

        public async Task<byte> SelectCardAsync(uint card)
        {
            byte[] sendData;
            byte[] response;
            int readLength;

            byte ret = 255;
            if (SPP_R210 != _ModelNumber)
            {
                return ret;
            }

            sendData = new byte[] { 31, 83, 32, 0 };

            response = new byte[5];
            // Only the low 8 bits of card are sent, so 257 selects the same value as 1.
            sendData[3] = (byte)card;
            int serialError = WriteToPrinter(sendData);
            if (serialError != 0)
            {
                return ret;
            }
            await Task.Delay(30);
            readLength = await ReadFromPrinterAsync(
                (readData) =>
                {
                    response = readData;
                }, 5);

            if (5 != readLength)
            {
                return ret;
            }

            if (2 != response[0] ||
                128 != response[1] ||
                255 != response[4])
            {
                return ret;
            }

            // The device response byte is returned unchanged, so a device reply of 255 cannot be
            // told apart from the failure default.
            ret = response[3];
            return ret;
        }

        #endregion  // end public function

    }
}
