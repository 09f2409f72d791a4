using System;

namespace TelviDex
{
    /// <summary>
    /// Codes of the smart card (SCR) calls. They are handed back in byte results and in the
    /// ResponseS byte of SCRData and SCRStatus, so each fits a byte; the status bits are those that
    /// ScrCheckStatus reads from the printer and adds to _PrinterStatus.
    /// </summary>
    public static class CyroviaCommonImplenment
    {
        public const byte CYROVIA_SUCCESS                       = 0;            // 성공.
        public const byte CYROVIA_ERROR                         = 1;            // 명령 실패.
        public const byte CYROVIA_ERR_FAIL                      = 2;            // 전송 실패.
        public const byte CYROVIA_READ_ERROR                    = 3;            // 응답 실패.
        public const byte CYROVIA_ERR_PARAM                     = 4;            // 파라미터 오류.
        public const byte CYROVIA_STATUS_ERROR                  = 6;            // 프린터의 상태 오류.
        public const byte CYROVIA_ERR_SIZE                      = 11;           // ATR 길이가 버퍼보다 큼.

        // SCR 상태 (DLE EOT 2 / DLE EOT 4 응답 비트와 _PrinterStatus 비트).
        public const byte SCR_NO_CARD_ON                        = 0x08;         // DLE EOT 2: 카드 없음.
        public const byte SCR_STATUS_OFF                        = 0x04;         // DLE EOT 4: 전원제어 상태.
        public const byte Power_ON                              = 0x04;         // 전원제어 상태 (CYROVIA_SCR_STS_POWERED).
        public const byte CYROVIA_NOTREADY                      = 0x10;         // 카드 없음, 준비 안됨.
    }
}
