using System;

namespace TelviDex
{
    /// <summary>
    /// Result codes of Connect and the printer states it stores in _PrinterStatus. The codes are
    /// the SDK's own CYROVIA_* values; online is the ready status 0 that the print calls require.
    /// </summary>
    public static class CyroviaConstants
    {
        public const int CYROVIA_SUCCESS                        = 0;            // 성공
        public const int CYROVIA_FAIL                           = -105;         // 디바이스와 커넥트 에러.
        public const int CYROVIA_NO_ADDRESS                     = -106;         // 주소 없음.

        public static class CyroviaStatus
        {
            public const int CYROVIA_ST_ONLINE                  = 0;            // 연결됨, 정상 상태.
            public const int CYROVIA_ST_OFFLINE                 = 64;           // 연결되지 않음.
        }
    }
}
