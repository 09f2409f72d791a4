/*
 * Drives the printer's MSR through the SDK's printer channel, and also sets the page-mode area. A
 * read collects chunks from ReadFromPrinterAsync until the data ends with a line feed. It then
 * either hands the data to NormalTrackRead or, when _MsrSentinelMode is 2, splits it into tracks
 * using per-track start and end sentinel strings. CreateTrashForCancel queries the reader mode and
 * then calls CheckSentinel and GetSentinelCode, which fetch that mode and those strings.
 * CancelMsrRead stops a waiting read and then runs that same query chain, with the shared status,
 * cancel flag, track buffers and sentinel arrays linking all the steps.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;

namespace TelviDex
{
    /// <summary>
    /// CyroviaSDK의 모든 Public 메서드는 외부응용프로그램(Activity)에서 접근하여 실행 가능
    /// </summary>
    public partial class CyroviaWinPhoneSDK
    {
        /// <summary>
        /// MSR Read 취소
        /// </summary>
        /// <returns>메서드 실행 결과 반환</returns>
        /// <description>
        /// 메서드 실행 결과는 다음과 같다.
        ///  >= 0 : 함수 실행 성공.
        ///   -1 : 명령 실패.
        ///   -2 : 전송 실패.
        ///   -3 : 응답 실패.
        ///   -4 : 파라미터 오류.
        ///   -5 : 프린터 지원 안됨.
        ///   -6 : 프린터의 상태 오류, 종이 없음.
        ///   -7 : 파일 쓰기 오류
        ///   -8 : MSR 읽기 대기중
        ///   -9 : MSR 데이터 체크 오류
        ///</description>
        public async Task<int> CancelMsrRead()
        {
            // Only a read that is waiting (status CYROVIA_STS_MSR_READY) can be cancelled; any
            // other state returns CYROVIA_MSR_NOTREADY without sending anything to the printer.
            if (CYROVIA_STS_MSR_READY != _PrinterStatus)
                return CYROVIA_MSR_NOTREADY;

            // Clears the status, sets the flag that both read loops test on each pass, and cancels
            // the token source.
            _PrinterStatus = 0;
            _CancelMSRRead = true;
            _TokenSource.Cancel();

            byte[] MSRCmd = new byte[3] { 0x1B, 0x4D, 0x63 };

            int ret = WriteToPrinter(MSRCmd);

            if (0 != ret)
                return CYROVIA_WRITE_ERROR;

            // Waits 300 ms before the follow-up query; the result of CreateTrashForCancel is
            // ignored, so success is reported whenever the write succeeded.
            await Task.Delay(300);
            await CreateTrashForCancel();

            return CYROVIA_NO_ERROR;
        }
        
        /// <summary>
        /// MSR Read
        /// </summary>
        /// <returns>메서드 실행 결과 반환</returns>
        /// <description>
        /// 메서드 실행 결과는 다음과 같다.
        ///  >= 0 : 함수 실행 성공.
        ///  -6 : 프린터 상태 오류, 종이 없음.
        ///  -8 : MSR 읽기 대기중.
        ///  -9 : MSR 데이터 체크 오류.
        ///  -10 : MSR 읽기 실패
        /// </description>
        public async Task<int> ReadMsrData()
        {
            // Mode 2 comes from CheckSentinel; the whole read then goes through
            // MultiSentinelTrackRead, and any failure there becomes CYROVIA_MSRCHECK_ERROR.
            if (2 == _MsrSentinelMode) //Sentinel Track1,2,3 혼용 체크.
            {
                bool ret2 = await MultiSentinelTrackRead();

                if (false == ret2)
                    return CYROVIA_MSRCHECK_ERROR;

                return CYROVIA_NO_ERROR;
            }

            byte DataInx = 0;
            byte[] AllData = new byte[0];
            byte[] tmpData = new byte[512];
            int iRetryCnt = 5;

            UInt32 timeoutCount = 0;
            while (0 != iRetryCnt && false == _CancelMSRRead)
            {
                // StartNew with an async lambda yields a task of a task, hence the double await to
                // reach the byte count; each call asks for up to 360 bytes, and the callback
                // replaces tmpData with the received array.
                int ReadByte = await await Task.Factory.StartNew(() => ReadFromPrinterAsync((readData) => { tmpData = readData; }, 360), _CancelToken);

                // Only empty reads use up a retry, so five empty reads end the loop while any
                // number of non-empty chunks may arrive; the loop also ends on cancellation or
                // once the data ends with a line feed (10).
                if (0 < ReadByte)
                {
                    AllData = Combine(AllData, tmpData);
                    timeoutCount += (UInt32)ReadByte;
                }
                else
                    iRetryCnt--;
                if (0 < AllData.Length && AllData[AllData.Length - 1] == 10)
                    break;
            }

            // timeoutCount holds the total bytes received; receiving none, or data whose last byte
            // is not a line feed, counts as an incomplete read.
            if (0 >= timeoutCount || AllData[AllData.Length - 1] != 10)
                return CYROVIA_MSRCHECK_ERROR;

            // The first byte selects the format: 0x02 data is parsed by NormalTrackRead, 0x01 is
            // accepted without parsing, and any other value is an error.
            DataInx = AllData[0];

            if (0x02 == DataInx)
            {
                if (false == NormalTrackRead(AllData))
                    return CYROVIA_MSRCHECK_ERROR;
            }
            else if (0x01 != DataInx)
                return CYROVIA_MSRCHECK_ERROR;

            return CYROVIA_NO_ERROR;
        }

        /// <summary>
        /// Page Mode Area Set
        /// </summary>
        /// <returns>메서드 실행 결과 반환</returns>
        /// <description>
        /// 메서드 실행 결과는 다음과 같다.
        ///  >= 0 : 함수 실행 성공.
        ///   -1 : 명령 실패.
        ///   -2 : 전송 실패.
        ///   -3 : 응답 실패.
        ///   -4 : 파라미터 오류.
        ///   -5 : 프린터 지원 안됨.
        ///   -6 : 프린터의 상태 오류, 종이 없음.
        ///</description>
        public async Task<int> SetPageModeArea(int position)
        {
            // Status is checked before page mode, so a non-zero status reports
            // CYROVIA_STATUS_ERROR even when page mode is off.
            if (0 != _PrinterStatus)
                return CYROVIA_STATUS_ERROR;

            if (!_PageMode)
                return CYROVIA_NOT_SUPPORT;

            if (position > 65535 || position < 0)
                return CYROVIA_BAD_ARGUMENT;

            byte[] pCommand = null;
            pCommand = new byte[4];

            pCommand[0] = 0x1D;
            pCommand[1] = 0x5C;
            // The position is sent low byte first, so 300 gives 300 % 256 = 44 (0x2C) and then 300
            // / 256 = 1; the 0 to 65535 range check keeps it within two bytes.
            pCommand[2] = (byte)(position % 256);
            pCommand[3] = (byte)(position / 256);

            // The write result is returned unchanged, and zero means the command was written.
            return WriteToPrinter(pCommand);
        }
        ////////////////////////////////////////////////////////////////////////////////////////
        //Private Method
        ////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// MSR Data의 정상 체크
        /// </summary>
        /// <returns>MSR Data의 정상 여부</returns>
        private async Task<bool> MultiSentinelTrackRead()
        {
            byte[] getdata = new byte[0];
            bool normalData = false;

            string sentinel;

            byte[] tmpData = new byte[512];

            int iRetryCnt = 5;
            UInt32 timeoutCount = 0;
            while (0 != iRetryCnt && false == _CancelMSRRead)
            {
                // Task.Run unwraps the async lambda's inner task, so a single await yields the
                // byte count; empty reads use up the five retries, and a trailing line feed ends
                // the data, as in ReadMsrData.
                int ReadByte = await Task.Run(() => ReadFromPrinterAsync((readData) => { tmpData = readData; }, 360), _CancelToken);

                if (0 < ReadByte)
                {
                    getdata = Combine(getdata, tmpData);
                    timeoutCount += (UInt32)ReadByte;
                }
                else
                    iRetryCnt--;
                if (0 < getdata.Length && getdata[getdata.Length - 1] == 10)
                    break;
            }

            if (0 >= timeoutCount || getdata[getdata.Length - 1] != 10)
                return false;

            // All track buffers are zeroed before parsing, so shorter data cannot leave bytes from
            // an earlier card.
            Array.Clear(_Track1Data, 0, MSR_TRACK_LEN);
            Array.Clear(_Track2Data, 0, MSR_TRACK_LEN);
            Array.Clear(_Track3Data, 0, MSR_TRACK_LEN);
            Array.Clear(_TrackFullData, 0, MSR_TRACK_LEN * 3);


            sentinel = Encoding.UTF8.GetString(getdata, 0, getdata.Length);

            normalData = false;

            string[] sentinelCode = new string[6];

            bool[] track = new bool[3];

            // A track counts as present only when both its start and end sentinel occur somewhere
            // in the text; its pair goes into separator slots 2i and 2i+1.
            for (int index = 0; index < 3; index++)
                if (sentinel.Contains(_MsrSentinelStart[index]) && sentinel.Contains(_MsrSentinelEnd[index]))
                {
                    sentinelCode[index * 2] = _MsrSentinelStart[index];
                    sentinelCode[(index * 2) + 1] = _MsrSentinelEnd[index];
                    track[index] = true;
                    normalData = true;
                }

            if (false == normalData)
                return false;

            // Dropping empty pieces leaves the track contents in order, and the code below assigns
            // them to tracks 1, 2 and 3 in turn. With sentinels '%'/'?', ';'/'?' and '+'/'?', the
            // text "%A?;1?+9?\n" gives "A", "1", "9" and a trailing line feed that is not used.
            string[] tempData = sentinel.Split(sentinelCode, StringSplitOptions.RemoveEmptyEntries);

            int actArrayNum = 0;

            if (track[0])
            {
                _MsrTrack1 = true;
                // GetBytes copies the piece's UTF-8 bytes into the track buffer from index 0;
                // actArrayNum moves to the next piece only when a track was found.
                Encoding.UTF8.GetBytes(tempData[actArrayNum], 0, tempData[actArrayNum].Length, _Track1Data, 0);
                actArrayNum++;
            }
            if (track[1])
            {
                _MsrTrack2 = true;
                Encoding.UTF8.GetBytes(tempData[actArrayNum], 0, tempData[actArrayNum].Length, _Track2Data, 0);
                actArrayNum++;
            }
            if (track[2])
            {
                _MsrTrack3 = true;
                Encoding.UTF8.GetBytes(tempData[actArrayNum], 0, tempData[actArrayNum].Length, _Track3Data, 0);
                actArrayNum++;
            }

            return true;
        }

        /// <summary>
        /// MSR Read 대기
        /// </summary>
        /// <returns>MSR Data의 정상 체크</returns>
        public async Task<int> CreateTrashForCancel()
        {
            int ReadByte = 0;
            byte[] MSRInfo;

            byte[] TrashCmd = new byte[3] { 0x1B, 0x4D, 0x49 };

            // A failed write returns CYROVIA_WRITE_ERROR before any reply is awaited.
            int ret = WriteToPrinter(TrashCmd);

            if (0 != ret)
                return CYROVIA_WRITE_ERROR;

            Stopwatch timer = new Stopwatch();
            MSRInfo = new byte[4];

            ReadByte = 0;

            timer.Start();
            // Polls for up to 5000 ms, reading up to 4 bytes each time, and stops once a read
            // returns data ending in a zero byte. Each read replaces MSRInfo, so only the last
            // read counts, and it must be exactly 4 bytes.
            do
            {
                ReadByte = await ReadFromPrinterAsync((readData) => { MSRInfo = readData; }, 4);
            }
            while (timer.ElapsedMilliseconds <= 5000 &&
                   (ReadByte == 0 || (0 < ReadByte && MSRInfo[ReadByte - 1] != 0)));
            timer.Stop();

            if (4 != ReadByte)
                return CYROVIA_READ_ERROR;

            // A valid reply is 0x37, 0x80, mode, 0x00; the third byte is kept as _MsrMode before
            // the sentinel settings are read.
            if (0x37 == MSRInfo[0] && 0x80 == MSRInfo[1] && 0x00 == MSRInfo[3])
                _MsrMode = MSRInfo[2];
            else
                return CYROVIA_READ_ERROR;

            ret = await CheckSentinel();

            return ret;
        }

        /// <summary>
        /// MSR Data의 정상 체크
        /// </summary>
        /// <returns>MSR Data의 정상 여부</returns>
        private async Task<int> CheckSentinel()
        {
            // Bytes 0 and 1 are set per model below: 8 and 94 for SPP_R200, 0x1D and 0x28 for any
            // other model.
            byte[] pCommand = new byte[7] { 0x00, 0x00, 0x45, 0x02, 0x00, 0x04, 0x08 };

            if (SPP_R200 == _ModelNumber)
            {
                pCommand[0] = 8;
                pCommand[1] = 94;
            }
            else
            {
                pCommand[0] = 0x1D;
                pCommand[1] = 0x28;
            }


            //MSR MODE
            byte[] getData = new byte[11];

            // The write result is not checked; the reply is judged by the length of the array
            // supplied by the callback, which must be 11.
            WriteToPrinter(pCommand);
            await ReadFromPrinterAsync((readData) => { getData = readData; }, 11); 

            if (11 != getData.Length)
                return CYROVIA_READ_ERROR;

            // The reply must start with 0x37, 0x21 and end with a zero byte.
            if (0x37 != getData[0] || 0x21 != getData[1] || 0x00 != getData[10])
                return CYROVIA_READ_ERROR;

            // Bytes 3 and 4 are ASCII digits combined as byte4 + 2 × byte3. For example, '1','0'
            // gives 0 + 1 × 2 = 2 (the multi-sentinel mode), while '0','1' gives 1.
            _MsrSentinelMode = getData[4] - 0x30 + ((getData[3] - 0x30) * 2);

            if (2 != _MsrSentinelMode) //싱글 모드인 경우
                return CYROVIA_NO_ERROR;

            // Sentinels are fetched for tracks 1, 2 and 3 in order, stopping at the first non-zero
            // result, which is returned.
            int retval = await GetSentinelCode(1);
            if (0 != retval)
                return retval;

            retval = await GetSentinelCode(2);
            if (0 != retval)
                return retval;

            retval = await GetSentinelCode(3);
            if (0 != retval)
                return retval;

            return CYROVIA_NO_ERROR;
        }

        /// <summary>
        /// 실드 데이터 읽기
        /// </summary>
        /// <param name="track">트랙 번호 (1 ~ 3)</param>
        /// <returns>메서드 실행 결과 반환</returns>
        private async Task<int> GetSentinelCode(byte track)
        {
            byte[] pCommand = new byte[7] { 0x08, 0x4D, 0x53, 0x02, 0x00, 0x34, 0x31 };
            // The last command byte is the track number as an ASCII digit: track 2 gives 2 + 48 =
            // 50, which is '2'.
            pCommand[6] = (byte)(track + 48);

            WriteToPrinter(pCommand);

            byte[] MSRInfo = new byte[30];
            byte[] GetTemp = new byte[30];

            int i, inx = 0;
            bool headerNotFound = true;

            int ReadByte = 0;

            ReadByte = await ReadFromPrinterAsync((readData) => { GetTemp = readData; }, 30);

            if (0 < ReadByte)
            {
                // Copies received bytes up to and including the first zero byte, so inx ends as
                // the number of bytes copied.
                for (i = 0; i < ReadByte; i++)
                {
                    MSRInfo[inx++] = GetTemp[i];
                    if (MSRInfo[inx - 1] == 0)
                    {
                        break;
                    }
                }

                int start = 0;
                // Searches for the header 55, 129 (0x37, 0x81) and shifts the data left so the
                // header sits at index 0, dropping any leading bytes.
                while (start < inx)
                {
                    if (55 == MSRInfo[start] && 129 == MSRInfo[start + 1])
                    {
                        headerNotFound = false;
                        break;
                    }
                    start++;
                }

                if (headerNotFound)
                    return CYROVIA_READ_ERROR;

                if (start > 0)
                {
                    for (i = 0; i < inx - start; i++)
                        MSRInfo[i] = MSRInfo[start + i];
                    inx -= start;
                }

                // The byte after the header must match the track digit that was sent; otherwise
                // the method returns CYROVIA_STATUS_ERROR.
                if (55 != MSRInfo[0] || 129 != MSRInfo[1] || MSRInfo[2] != pCommand[6])
                    return CYROVIA_STATUS_ERROR;

                string[] tempData = new string[2];
                // Text from index 3 to the end of the 30-byte buffer is split at 0x1F and NUL into
                // at most three parts. The first two parts, trimmed, become the start and end
                // sentinels, so ';' 0x1F '?' 0x00 gives ';' and '?'.
                string getTrackData = Encoding.UTF8.GetString(MSRInfo, 3, MSRInfo.Length - 3);

                tempData = getTrackData.Split(new char[] { '\x1F', '\0' }, 3, StringSplitOptions.None);

                // A track number outside 1 to 3 stores nothing but still returns CYROVIA_NO_ERROR.
                switch (track)
                {
                    case 1:
                        _MsrSentinelStart[0] = tempData[0].Trim();
                        _MsrSentinelEnd[0] = tempData[1].Trim();
                        break;
                    case 2:
                        _MsrSentinelStart[1] = tempData[0].Trim();
                        _MsrSentinelEnd[1] = tempData[1].Trim();
                        break;
                    case 3:
                        _MsrSentinelStart[2] = tempData[0].Trim();
                        _MsrSentinelEnd[2] = tempData[1].Trim();
                        break;
                }
                return CYROVIA_NO_ERROR;
            }
            // A read that returns no bytes gives CYROVIA_READ_ERROR.
            return CYROVIA_READ_ERROR;
        }
    }
}
