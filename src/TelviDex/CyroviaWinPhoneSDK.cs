/*
 * Turns barcode, text, alignment, width and status requests into ESC/POS-style command packets for
 * a Bluetooth printer, then passes each packet to WriteToPrinter, or to WriteReadPrinter when a
 * reply must be read back. PrintBarcode is the barcode entry point. For two-dimensional symbols it
 * first resets the printing width to the model's full dot width and then calls a GS ( k builder.
 * For one-dimensional symbols it first sends the shared HRI, height and width settings and then
 * calls a GS k builder that checks each data byte before anything is written. The public text and
 * settings methods only act while _PrinterStatus equals CYROVIA_SUCCESS. SetAlignment and
 * SetPrintingWidth skip the write when the requested value matches the cached field. The Combine
 * overloads join packets into new arrays, and the status queries await the reply and return its
 * first byte.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Proximity;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Collections.ObjectModel;
using Windows.Networking.Connectivity;
using System.Threading;
using SelleNex;

namespace TelviDex
{
    public partial class CyroviaWinPhoneSDK
    {

        #region define value

        // 전원 상태.
        public const int CYROVIA_PWR_FULL                       = 0;
        public const int CYROVIA_PWR_HIGH                       = 1;
        public const int CYROVIA_PWR_MIDDLE                     = 2;
        public const int CYROVIA_PWR_LOW                        = 3;

        #endregion

        //needed on Windows8.1
        #region #DEFINE

        private const int CYROVIA_SUCCESS                        = 0;            // 성공
        private const int CYROVIA_NO_ERROR                       = 0;            // 성공
        private const int CYROVIA_NOT_OPENED                     = -101;         // 장치가 오픈되지 않음
        private const int CYROVIA_CREATE_ERROR                   = -102;         // 장치핸들생성 에러.
        private const int CYROVIA_STATUS_ERROR                   = -103;         // 여러가지 상태 이상.
        private const int CYROVIA_WATING_OPEN                    = -104;         // 오픈 대기중.
        private const int CYROVIA_CONNECT_ERROR                  = -105;         // 디바이스와 커넥트 에러.
        private const int CYROVIA_BDADDR_ERROR                   = -106;         // Bluetooth address 에러.
        private const int CYROVIA_NOT_SUPPORT                    = -107;         // 지원되지 않는 기능.
        private const int CYROVIA_BAD_ARGUMENT                   = -108;         // 함수의 인자값이 잘못됨.
        private const int CYROVIA_BUFFER_ERROR                   = -109;         // 버퍼의 크기나 값이 잘못된 경우.
        private const int CYROVIA_MSRCHECK_ERROR                 = -110;         // MSR 감지 에러.
        private const int CYROVIA_WRITE_ERROR                    = -300;         // 데이터 쓰기 실패.
        private const int CYROVIA_READ_ERROR                     = -301;         // 데이터 읽기 실패.
        private const int CYROVIA_BC_DATA_ERROR                  = -500;         // Barcode data 에러
        private const int CYROVIA_BC_NOT_SUPPORT                 = -501;         // 지원하지 않는 Barcode type
        private const int CYROVIA_MSR_FAILEDMODE                 = -601;         // MSR 인식 모드 실패.
        private const int CYROVIA_MSR_NOTREADY                   = -602;         // SetMsrStart 함수가 선언되지 않은 상태에서 사용한 상태.
        private const int CYROVIA_MSR_DATAEMPTY                  = -603;         // MSR 데이터가 없는 상태.
        private const int CYROVIA_SCR_RESPONSE_ERR               = -700;         // 스마트카드 진단 Response 오류.

        // 폰트 스타일.
        private const int CYROVIA_FT_DEFAULT                     = 0;            // 기본 FONT.
        private const int CYROVIA_FT_FONTB                       = 1;            // FONTB.
        private const int CYROVIA_FT_FONTC                       = 16;           // FONTC.
        private const int CYROVIA_FT_BOLD                        = 2;            // 계산에서 10씩 곱해서 사용됨.
        private const int CYROVIA_FT_UNDERLINE                   = 4;            // 계산에서 10씩 곱해서 사용됨.
        private const int CYROVIA_FT_UNDERTHICK                  = 6;            // 계산에서 10씩 곱해서 사용됨.
        private const int CYROVIA_FT_REVERSE                     = 8;            // 계산에서 10씩 곱해서 사용됨.
        private const int CYROVIA_FT_UPSIDEDOWN                  = 10;           // 계산에서 10씩 곱해서 사용됨.

        // 중국용 폰트 스타일.
        private const int CYROVIA_ExFT_CHINA_FONTA               = 0;            // FONTA
        private const int CYROVIA_ExFT_CHINA_FONTB               = 32;           // FONTB

        // 출력폭.
        private const int CYROVIA_WIDTH_FULL                     = 1;            // 전체 폭에 대한 인쇄를 의미함.
        private const int CYROVIA_WIDTH_NONE                     = 2;            // 적용하지 않음.


        // 프린터 상태.
        private const int CYROVIA_STS_NORMAL                    = 0;            // 정상 상태.
        private const int CYROVIA_STS_PAPEREMPTY                = 1;            // 용지가 없는 상태.
        private const int CYROVIA_STS_COVEROPEN                 = 2;            // 커버가 열린 상태.
        private const int CYROVIA_STS_MSR_READY                 = 8;            // MSR 준비상태.
        private const int CYROVIA_STS_NOT_OPEN                  = 64;           // 연결되지 않음.

        // 2D 바코드.
        private const int CYROVIA_BCS_PDF417                    = 200;          // PDF417.
        private const int CYROVIA_BCS_QRCODE_MODEL2             = 202;          // QRCODE Model2.
        private const int CYROVIA_BCS_QRCODE_MODEL1             = 203;          // QRCODE Model1.
        private const int CYROVIA_BCS_DATAMATRIX                = 204;          // DATAMATRIX.
        private const int CYROVIA_BCS_MAXICODE_MODE2            = 205;          // MAXICODE Mode2.
        private const int CYROVIA_BCS_MAXICODE_MODE3            = 206;          // MAXICODE Mode3.
        private const int CYROVIA_BCS_MAXICODE_MODE4            = 207;          // MAXICODE Mode4.

        // 1D 바코드.
        private const int CYROVIA_BCS_UPCA                      = 101;          // UPC-A.
        private const int CYROVIA_BCS_UPCE                      = 102;          // UPC-E.
        private const int CYROVIA_BCS_EAN8                      = 103;          // EAN8.
        private const int CYROVIA_BCS_EAN13                     = 104;          // EAN13.
        private const int CYROVIA_BCS_JAN8                      = 105;          // JAN8.
        private const int CYROVIA_BCS_JAN13                     = 106;          // JAN13.
        private const int CYROVIA_BCS_ITF                       = 107;          // ITF.
        private const int CYROVIA_BCS_CODABAR                   = 108;          // CODABAR.
        private const int CYROVIA_BCS_CODE39                    = 109;          // CODE39.
        private const int CYROVIA_BCS_CODE93                    = 110;          // CODE93.
        private const int CYROVIA_BCS_CODE128                   = 111;          // CODE128.

        // 바코드의 HRI 정렬.
        private const int CYROVIA_BC_TEXT_NONE                  = 0;            // 출력하지 않음.
        private const int CYROVIA_BC_TEXT_ABOVE                 = 1;            // 상단에 출력.    
        private const int CYROVIA_BC_TEXT_BELOW                 = 2;            // 하단에 출력.    

        // 폰트 가로사이즈 정의.
        private const int CYROVIA_TS_0WIDTH = 0;              // 1배.
        /// <summary>
        /// Width multipliers sit in the upper four bits and height multipliers in the lower four,
        /// so one width constant and one height constant can be added into a single size byte; e.g.
        /// CYROVIA_TS_1WIDTH + CYROVIA_TS_2HEIGHT = 16 + 2 = 18 (0x12), meaning double width and
        /// triple height.
        /// </summary>
        private const int CYROVIA_TS_1WIDTH = (1 * 16);       // 2배.
        private const int CYROVIA_TS_2WIDTH = (2 * 16);       // 3배.
        private const int CYROVIA_TS_3WIDTH = (3 * 16);       // 4배.
        private const int CYROVIA_TS_4WIDTH = (4 * 16);       // 5배.
        private const int CYROVIA_TS_5WIDTH = (5 * 16);       // 6배.
        private const int CYROVIA_TS_6WIDTH = (6 * 16);       // 7배.
        private const int CYROVIA_TS_7WIDTH = (7 * 16);       // 8배.

        // 폰트 세로 사이즈 정의.
        private const int CYROVIA_TS_0HEIGHT = 0;             // 1배.
        private const int CYROVIA_TS_1HEIGHT = 1;             // 2배.
        private const int CYROVIA_TS_2HEIGHT = 2;             // 3배.
        private const int CYROVIA_TS_3HEIGHT = 3;             // 4배.
        private const int CYROVIA_TS_4HEIGHT = 4;             // 5배.
        private const int CYROVIA_TS_5HEIGHT = 5;             // 6배.
        private const int CYROVIA_TS_6HEIGHT = 6;             // 7배.
        private const int CYROVIA_TS_7HEIGHT = 7;             // 8배.

        //정렬 상태.
        private const int CYROVIA_ALIGNMENT_LEFT                = 0;            // 왼쪽 정렬.
        private const int CYROVIA_ALIGNMENT_CENTER              = 1;            // 가운데 정렬.
        private const int CYROVIA_ALIGNMENT_RIGHT               = 2;            // 오른쪽 정렬.

        // 폰트 이미지 출력 회전 방향.
        private const int CYROVIA_PD_LEFT_TO_RIGHT              = 48;           // 정상 방향 출력.
        private const int CYROVIA_PD_BOTTOM_TO_TOP              = 49;           // 오른쪽으로 90도 회전 출력.
        private const int CYROVIA_PD_RIGHT_TO_LEFT              = 50;           // 오른쪽으로 180도 회전한 출력.
        private const int CYROVIA_PD_TOP_TO_BOTTOM              = 51;           // 오른쪽으로 270도 회전하여 출력.

        // Internal Codepage.
        private const int CYROVIA_CS_PC437                      = 0;            // PC437 (USA, Standard Europe)
        private const int CYROVIA_CS_KATAKANA                   = 1;            // Katakana
        private const int CYROVIA_CS_PC850                      = 2;            // PC850 (Multilingual Latin Ⅰ)
        private const int CYROVIA_CS_PC860                      = 3;            // PC860 (Portuguese)
        private const int CYROVIA_CS_PC863                      = 4;            // PC863 (Canadian-French)
        private const int CYROVIA_CS_PC865                      = 5;            // PC865 (Nordic)
        private const int CYROVIA_CS_WPC1252                    = 16;           // WPC1252 (Latin Ⅰ)
        private const int CYROVIA_CS_PC866                      = 17;           // PC866 (Cyrillic #2)
        private const int CYROVIA_CS_PC852                      = 18;           // PC852 (Latin Ⅱ)
        private const int CYROVIA_CS_PC858                      = 19;           // PC858 (Euro)
        private const int CYROVIA_CS_PC864                      = 22;           // PC864 Yunicode 지원 시 사용 가능/
        private const int CYROVIA_CS_PC874                      = 23;           // PC874 Yunicode 지원 시 사용 가능/
        private const int CYROVIA_CS_WPC1253                    = 24;           // WPC1253 Yunicode 지원 시 사용 가능/
        private const int CYROVIA_CS_WPC1254                    = 25;           // WPC1254 Yunicode 지원 시 사용 가능/
        private const int CYROVIA_CS_WPC1257                    = 26;           // WPC1257 Yunicode 지원 시 사용 가능/
        private const int CYROVIA_CS_FARSI                      = 27;           // FARESE
        private const int CYROVIA_CS_WPC1251                    = 28;           // WPC1251 (Cyrillic)
        private const int CYROVIA_CS_PC737                      = 29;           // PC737 (Greek)
        private const int CYROVIA_CS_PC775                      = 30;           // PC775
        private const int CYROVIA_CS_THAI14                     = 31;           // THAI14
        private const int CYROVIA_CS_PC862                      = 33;           // PC862
        private const int CYROVIA_CS_PC855                      = 36;           // PC855
        private const int CYROVIA_CS_PC857                      = 37;           // PC857
        private const int CYROVIA_CS_PC928                      = 38;           // PC928 Yunicode 지원 시 사용 가능/
        private const int CYROVIA_CS_THAI16                     = 39;           // THAI16
        private const int CYROVIA_CS_WPC1256                    = 40;           // WPC1256
        private const int CYROVIA_CS_PC1258                     = 41;           // PC1258
        private const int CYROVIA_CS_KHMER                      = 42;           // KHMER
        private const int CYROVIA_CS_PC1250                     = 47;           // Yunicode 지원 시 사용 가능/
        private const int CYROVIA_CS_USER                       = 255;          // 자형 조합 등의 유저 코드 사용.

        // Internal International Character Set.
        private const int CYROVIA_ICS_USA                       = 0;            // (U.S.A.)
        private const int CYROVIA_ICS_FRANCE                    = 1;            // (France)
        private const int CYROVIA_ICS_GERMANY                   = 2;            // (Germany)
        private const int CYROVIA_ICS_UK                        = 3;            // (U.K.)
        private const int CYROVIA_ICS_DENMARK1                  = 4;            // (Denmark I)
        private const int CYROVIA_ICS_SWEDEN                    = 5;            // (Sweden)
        private const int CYROVIA_ICS_ITALY                     = 6;            // (Italy)
        private const int CYROVIA_ICS_SPAIN                     = 7;            // (Spain I)
        private const int CYROVIA_ICS_NORWAY                    = 9;            // (Norway)
        private const int CYROVIA_ICS_DENMARK2                  = 10;           // (Denmark II) 
        private const int CYROVIA_ICS_SPAIN2                    = 11;           // (Spain II)
        private const int CYROVIA_ICS_LATIN                     = 12;           // (Latin)
        private const int CYROVIA_ICS_KOREA                     = 13;           // (Korea)

        // SCR 모드.
        private const int CYROVIA_SCR_MODE_APDU                 = 0;            // APDU 모드.
        private const int CYROVIA_SCR_MODE_TPDU                 = 1;            // TPDU 모드.

        // SCR 상태.
        private const int CYROVIA_SCR_STS_1_8V                  = 0;            // 1.8v 전압제어 상태.
        private const int CYROVIA_SCR_STS_5V                    = 1;            // 5.0v 전압제어 상태.
        private const int CYROVIA_SCR_STS_3V                    = 2;            // 3.0v 전압제어 상태.
        private const int CYROVIA_SCR_STS_POWERED               = 4;            // 전원제어 상태.
        private const int CYROVIA_SCR_STS_INSERTED              = 8;            // 카드 삽입 상태.

        // SLOT 종류.
        private const int CYROVIA_SCR_SMARTCARD                 = 48;           // 스마트 카드(ldx0100)
        private const int CYROVIA_SCR_SAM1                      = 49;           // SAM1 슬롯(ldx0200)
        private const int CYROVIA_SCR_SAM2                      = 50;           // SAM2 슬롯(ldx0300)

        // 프린터 모델
        private const int SPP_R200                          = 200;          // R200
        private const int SPP_R200II                        = 201;          // R200II
        private const int SPP_R210                          = 210;          // R210
        private const int SPP_R300                          = 300;          // R300
        private const int SPP_R400                          = 400;          // R400

        // 1비트 트루컬러 이미지 출력.
        private const int CYROVIA_BMP_ESCSTAR                   = 10000;        // ESCSTAR.
        private const int CYROVIA_BMP_DIFFUSION                 = 1000;         // DIFFUSION.

        // 모델별 출력 도트수 정의.
        private const int R200_DOT_LEN                      = 384;
        private const int R300_DOT_LEN                      = 576;
        private const int R400_DOT_LEN                      = 832;

        // MSR READ MODE
        private const int MSR_READMODE_1                    = (int)'A';     // MSR READ MODE 1(1st Only)
        private const int MSR_READMODE_2                    = (int)'B';     // MSR READ MODE 2(2nd Only)
        private const int MSR_READMODE_3                    = (int)'D';     // MSR READ MODE 3(3rd Only)
        private const int MSR_READMODE_12                   = (int)'C';     // MSR READ MODE 12 (1st,2nd) 
        private const int MSR_READMODE_23                   = (int)'E';     // MSR READ MODE 23 (2nd,3rd)
        private const int MSR_READMODE_123                  = (int)'F';     // MSR READ MODE 123 (1st,2nd,3rd)

        // MSR TRACK LEN
        private const int MSR_TRACK_LEN                     = 120;          // MSR_TRACK_LEN

        #endregion

        // 현재의 상태 (alignment, font attribute, cancharset, int charset)
        private int _PrinterStatus;                                                 // 프린터 상태.
        /// <summary>
        /// Caches the last alignment sent successfully; SetAlignment writes nothing when the
        /// requested value equals it and updates it only after a successful write.
        /// </summary>
        private int _Alignment;                                                     // 정렬 상태.
        private int _FontType;                                                      // 폰트 종류.
        private int _Emphasize;                                                     // 강조.
        private int _Underline;                                                     // 밑줄.
        private int _Reverse;                                                       // 반전.
        /// <summary>
        /// _Textsize and _TextSize below are two distinct fields, because C# names are
        /// case-sensitive.
        /// </summary>
        private int _Textsize;                                                      // 사이즈.
        /// <summary>
        /// Compared with the resolved width in SetPrintingWidth so that a repeated request sends no
        /// packet.
        /// </summary>
        private int _Width;                                                         // print width.
        private int _TextSize;                                                      // (_Emboldening * 2 + _Widthening).
        private int _CharSet;                                                       // Internal codepage.
        private int _InterCharSet;                                                  // Internal International code.

        // for page mode.
        private bool _LabelMode;
        private bool _PageMode;

        // for BT connection
        private StreamSocket _Socket;                                               // listener socket obj for output BT message.
        private DataWriter _Output;                                                 // Writer obj for output BT message.
        /// <summary>
        /// Holds one of the SPP_* model numbers; SetPrintingWidth reads it to choose the default
        /// dot width.
        /// </summary>
        private int _ModelNumber;                                                   // protocol constant
        private bool _IsConnectedPrinter;                                           // connected status
        SelleNexLog SelleNex = new SelleNexLog();                                   // debug.

        // for DiscoverDevices
        private string _Addr;                                                       // discover device rfcomm.
        private string _Service;                                                    // discover device service.
        private ObservableCollection<PairedPrinterInfo> _pairedPrinters;            // list for discovered devices.

        #region variable for MSR

        // for MSR
        private EventMSRDataGet MSRData;                                            // click event for the MSR.
        private int _MsrSentinelMode;                                               // Sential
        private int _MsrMode;                                                       // READ mode.
        private bool _IsCheckMSRSetting = false;                                    // check there is setting for MSR or not.
        private bool _MsrTrack1;                                                    // track 1.
        private bool _MsrTrack2;                                                    // track 2.
        private bool _MsrTrack3;                                                    // track 3.
        private bool _MsrFullTrack;                                                 // must set _msrtrack1,2,3 to true for _MsrFulltrack operation.
        private bool _CancelMSRRead = false;                                        // flag bit.
        private CancellationTokenSource _TokenSource;                               // token for cancel
        private CancellationToken _CancelToken;                                     // token for cancel
        
        #endregion

        private byte[] _PageData;

        #region Barcode functions(add)

        /// <summary>
        /// Returns 0 on success, the first nonzero write code from a 1D settings write, a builder's
        /// error code, or CYROVIA_BC_NOT_SUPPORT. The width is the module or size value for 2D
        /// builders and is sent through BCBarcodeSetting for 1D types, where height and
        /// textPosition (a CYROVIA_BC_TEXT_* value) also apply. The 2D path ignores height and
        /// textPosition.
        /// </summary>
        private async Task<int> PrintBarcode(byte[] data, int barcodeType, int height, int width, int textPosition)
        {
            int ret;

            if (   CYROVIA_BCS_PDF417          == barcodeType
                || CYROVIA_BCS_QRCODE_MODEL1   == barcodeType
                || CYROVIA_BCS_QRCODE_MODEL2   == barcodeType
                || CYROVIA_BCS_MAXICODE_MODE2  == barcodeType
                || CYROVIA_BCS_MAXICODE_MODE3  == barcodeType
                || CYROVIA_BCS_MAXICODE_MODE4  == barcodeType
                || CYROVIA_BCS_DATAMATRIX      == barcodeType)
            {
                   // Passing 0 makes SetPrintingWidth use the model's full dot width, e.g. 576
                   // dots on an R300, and this applies to all seven 2D types in this branch. Its
                   // return value is not examined.
                   SetPrintingWidth(0);   // PDF417 일 경우 출력폭 설정.

                    switch (barcodeType)
                    {
                        case CYROVIA_BCS_PDF417:
                            ret = BCPrintPDF417(data, width);
                            break;

                        case CYROVIA_BCS_QRCODE_MODEL2:
                        case CYROVIA_BCS_QRCODE_MODEL1:
                            ret = BCPrintQRCODE(data, barcodeType, width);
                            break;

                        case CYROVIA_BCS_MAXICODE_MODE2:
                        case CYROVIA_BCS_MAXICODE_MODE3:
                        case CYROVIA_BCS_MAXICODE_MODE4:
                            ret = BCPrintMAXICODE(data, barcodeType, width);
                            break;

                        case CYROVIA_BCS_DATAMATRIX:
                            ret = BCPrintDATAMATRIX(data, width);
                            break;

                        default:
                            return CYROVIA_BC_NOT_SUPPORT;
                    }
            }
            else
            {
                // A failed settings write is reported before any barcode is written.
                ret = BCBarcodeSetting(textPosition, height, width);
                if (ret != 0) return ret;
                switch (barcodeType)
                {
                    case CYROVIA_BCS_UPCA:
                        ret = BCPrintUPCA(data);
                        break;

                    case CYROVIA_BCS_UPCE:
                        ret = BCPrintUPCE(data);
                        break;

                    case CYROVIA_BCS_EAN8:
                    // EAN8 and JAN8 share one builder and one GS k type byte, as do EAN13 and
                    // JAN13 below.
                    case CYROVIA_BCS_JAN8:
                        ret = BCPrintJAN8(data);
                        break;

                    case CYROVIA_BCS_EAN13:
                    case CYROVIA_BCS_JAN13:
                        ret = BCPrintJAN13(data);
                        break;

                    case CYROVIA_BCS_ITF:
                        ret = BCPrintITF(data);
                        break;

                    case CYROVIA_BCS_CODABAR:
                        ret = BCPrintCODABAR(data);
                        break;

                    case CYROVIA_BCS_CODE39:
                        ret = BCPrintCODE39(data);
                        break;

                    case CYROVIA_BCS_CODE93:
                        ret = BCPrintCODE93(data);
                        break;

                    case CYROVIA_BCS_CODE128:
                        ret = BCPrintCODE128(data);
                        break;

                    default:
                        return CYROVIA_BC_NOT_SUPPORT;
                }
            }

            return ret;
        }

        /// <summary>
        /// Columns and rows are sent as 0, and the row height is fixed at 3. The module width from
        /// the caller is reduced to either 2 or 3 before sending. The setup, the store command and
        /// the data go out in one write, and the print command goes out in a second write.
        /// </summary>
        private int BCPrintPDF417(byte[] data, int width)
        {

            // The PDF417 setup packets are GS ( k with symbol byte 0x30 and functions 'A' to 'D':
            // columns, rows, module width and row height.
            byte[] setColumns              = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x41, 0 };
            byte[] setRows                 = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x42, 0 };
            byte[] setModuleWidth          = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x43, (byte)width};
            byte[] setRowHeight            = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x44, 0x03 };
            byte[] setPrintBarcodePOS      = { 0x1d, 0x28, 0x6b, 0x00, 0x00, 0x30, 0x50, 0x30 };
            byte[] printBPDF417            = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x30, 0x51, 0x30 };
            byte[] result;

            // The (byte)width placed in the array above is always overwritten here; e.g. width 5
            // becomes 3, and width 1, 0 or a negative value becomes 2.
            if (width > 2)
            {
                setModuleWidth[7] = 3;
            }
            else
            {
                setModuleWidth[7] = 2;
            }

            result = Combine(setColumns, setRows);
            result = Combine(result, setModuleWidth);
            result = Combine(result, setRowHeight);

            // The store command's two-byte little-endian length counts the three bytes cn, fn and
            // m (0x30, 0x50, 0x30) plus the data. For 100 data bytes, len is 103, giving pL 103
            // and pH 0. For 300 bytes, len is 303, giving pL 47 and pH 1.
            int len = data.Length + 3;
            setPrintBarcodePOS[3] = (byte)(len % 256);
            setPrintBarcodePOS[4] = (byte)(len / 256);

            result = Combine(result, setPrintBarcodePOS);
            // The data bytes follow the store header directly, with no terminator, because the
            // printer takes the count from pL and pH.
            result = Combine(result, data);

            // A failed setup write is returned before the print command is sent.
            int ret = WriteToPrinter(result);
            if (ret != 0) return ret;
            return WriteToPrinter(printBPDF417);
        }

        /// <summary>
        /// Sends the QR model (ASCII '1' or '2', with the trailing byte left at 0), then the module
        /// size, then the stored data, and finally the print command in a separate write. Only the
        /// print command's write result is returned.
        /// </summary>
        private int BCPrintQRCODE(byte[] data, int barcodeType, int width)
        {

            byte[] setQRCodeModel       = { 0x1d, 0x28, 0x6b, 0x04, 0x00, 0x31, 0x41, 0x00, 0x00 };
            byte[] setQRCodeSize        = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x31, 0x43, 0x00 };
            byte[] setPrintBarcodePOS   = { 0x1d, 0x28, 0x6b, 0x00, 0x00, 0x31, 0x50, 0x30 };
            byte[] printBQRCODE         = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x31, 0x51, 0x30 };


            // Every type other than CYROVIA_BCS_QRCODE_MODEL1 is sent as model 2, including any
            // unexpected value.
            if (barcodeType == CYROVIA_BCS_QRCODE_MODEL1)
            {
                setQRCodeModel[7] = 0x31;
            }
            else
            {
                setQRCodeModel[7] = 0x32;
            }

            // The module size is clamped to 0..8; e.g. 12 becomes 8 and -3 becomes 0. A value from
            // 0 to 8 is sent unchanged.
            if (width > 8)
            {
                width = 8;
            }
            else if (width < 0)
            {
                width = 0;
            }

            setQRCodeSize[7] = (byte)width;
            var ret = Combine(setQRCodeModel, setQRCodeSize);

            // Uses the same pL/pH length rule as PDF417, but with symbol byte 0x31 for QR.
            int len = data.Length + 3;
            setPrintBarcodePOS[3] = (byte)(len % 256);
            setPrintBarcodePOS[4] = (byte)(len / 256);
            ret = Combine(ret, setPrintBarcodePOS);
            ret = Combine(ret, data);

            WriteToPrinter(ret);
            return WriteToPrinter(printBQRCODE);
        }

        /// <summary>
        /// The mode byte is ASCII '2', '3' or '4'. Any type that is neither MODE2 nor MODE3 falls
        /// through to '4'. The width parameter is not read in this method. The return value is that
        /// of the print command write.
        /// </summary>
        private int BCPrintMAXICODE(byte[] data, int barcodeType, int width)
        {
            byte[] setMaxiCodeMode = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x32, 0x41, 0x00 };
            byte[] setPrintBarcodePOS = { 0x1d, 0x28, 0x6b, 0x00, 0x00, 0x32, 0x50, 0x30 };
            byte[] printBMAXICODE = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x32, 0x51, 0x30 };


            if (barcodeType == CYROVIA_BCS_MAXICODE_MODE2)
            {
                setMaxiCodeMode[7] = 0x32;
            }
            else if (barcodeType == CYROVIA_BCS_MAXICODE_MODE3)
            {
                setMaxiCodeMode[7] = 0x33;
            }
            else
            {
                setMaxiCodeMode[7] = 0x34;
            }

            // Same length rule as the other GS ( k symbols: data length + 3, split into pL and pH
            // with symbol byte 0x32.
            int len = data.Length + 3;
            setPrintBarcodePOS[3] = (byte)(len % 256);
            setPrintBarcodePOS[4] = (byte)(len / 256);

            var ret = Combine(setMaxiCodeMode, setPrintBarcodePOS);
            ret = Combine(ret, data);

            WriteToPrinter(ret);
            return WriteToPrinter(printBMAXICODE);
        }

        /// <summary>
        /// Uses symbol byte 0x33. The caller's width becomes a size of 3 when it is above 2, and 2
        /// otherwise. The return value is that of the print command write.
        /// </summary>
        private int BCPrintDATAMATRIX(byte[] data, int width)
        {
            byte[] setDataMatrixSize = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x33, 0x43, 0x00 };
            byte[] setPrintBarcodePOS = { 0x1d, 0x28, 0x6b, 0x00, 0x00, 0x33, 0x50, 0x30 };
            byte[] printBDATAMATRIX = { 0x1d, 0x28, 0x6b, 0x03, 0x00, 0x33, 0x51, 0x30 };

            if (width > 2)
            {
                width = 3;
            }
            else
            {
                width = 2;
            }

            setDataMatrixSize[7] = (byte)width;

            int len = data.Length + 3;
            setPrintBarcodePOS[3] = (byte)(len % 256);
            setPrintBarcodePOS[4] = (byte)(len / 256);

            var ret = Combine(setDataMatrixSize, setPrintBarcodePOS);
            ret = Combine(ret, data);

            WriteToPrinter(ret);
            return WriteToPrinter(printBDATAMATRIX);
        }

        private int BCBarcodeSetting(int textPosition, int height, int width)
        {
            // The packet reads as GS H pos, GS f 1, GS h height, GS w width. The two leading zero
            // bytes are sent ahead of it. Height and width are truncated to a byte without any
            // range check.
            byte[] barcodeSettings = { 0x00, 0x00, 0x1d, 0x48, (byte)textPosition, 0x1d, 0x66, 0x01, 0x1d, 0x68, (byte)height, 0x1d, 0x77, (byte)width };

            return WriteToPrinter(barcodeSettings);
        }

        /// <summary>
        /// UPC-A uses type byte 'A' (0x41). The 24-byte buffer holds the 4-byte header and up to 20
        /// data bytes, so the 12-byte maximum fits. A non-digit byte returns CYROVIA_BC_DATA_ERROR
        /// before anything is written.
        /// </summary>
        private int BCPrintUPCA(byte[] data)
        {
            byte[] ret = new byte[24];

            int i = 0;

            // UPC-A accepts only 11 or 12 digits.
            if (data.Length < 11 || data.Length > 12) return CYROVIA_BC_DATA_ERROR;

            ret[0] = 0x1d;
            // Every one-dimensional packet starts with GS k m n followed by the data.
            ret[1] = 0x6b;
            ret[2] = 0x41;
            // n is the data byte count; e.g. "01234567890" gives n = 11.
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                // A byte cast to char is a decimal digit only for '0' to '9' in the 0..255 range,
                // so only ASCII digits pass.
                if (!(char.IsDigit((char)val))) return CYROVIA_BC_DATA_ERROR;

                ret[4 + i] = val;
                i++;
            }

            return WriteToPrinter(ret);
        }

        /// <summary>
        /// Applies the same 11-to-12 digit bounds as UPC-A, with type byte 'B' (0x42).
        /// </summary>
        private int BCPrintUPCE(byte[] data)
        {
            byte[] ret = new byte[24];
            int i = 0;

            if (data.Length < 11 || data.Length > 12)
                return CYROVIA_BC_DATA_ERROR;

            ret[0] = 0x1d;
            ret[1] = 0x6b;
            ret[2] = 0x42;
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                if (!(char.IsDigit((char)val))) return CYROVIA_BC_DATA_ERROR;

                ret[4 + i] = val;
                i++;
            }

            return WriteToPrinter(ret);
        }

        private int BCPrintJAN8(byte[] data)
        {
            byte[] ret = new byte[24];
            int i = 0;

            // EAN8 and JAN8 accept 7 or 8 digits; the type byte is 'D' (0x44).
            if (data.Length < 7 || data.Length > 8) return CYROVIA_BC_DATA_ERROR;

            ret[0] = 0x1d;
            ret[1] = 0x6b;
            ret[2] = 0x44;
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                if (!(char.IsDigit((char)val))) return CYROVIA_BC_DATA_ERROR;

                ret[4 + i] = val;
                i++;
            }

            return WriteToPrinter(ret);
        }

        /// <summary>
        /// EAN13 and JAN13 accept 12 or 13 digits, with type byte 'C' (0x43).
        /// </summary>
        private int BCPrintJAN13(byte[] data)
        {
            byte[] ret = new byte[24];
            int i = 0;

            if (data.Length < 12 || data.Length > 13) return CYROVIA_BC_DATA_ERROR;

            ret[0] = 0x1d;
            ret[1] = 0x6b;
            ret[2] = 0x43;
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                if (!(char.IsDigit((char)val))) return CYROVIA_BC_DATA_ERROR;

                ret[4 + i] = val;
                i++;
            }

            return WriteToPrinter(ret);
        }

        /// <summary>
        /// ITF uses type byte 'F' (0x46). The length must be even and between 1 and 255, so the
        /// accepted counts are 2, 4 and so on up to 254; e.g. 7 digits are rejected, while 8 digits
        /// pass if all are ASCII digits. The 264-byte buffer leaves room for the header plus 255
        /// bytes.
        /// </summary>
        private int BCPrintITF(byte[] data)
        {
            byte[] ret = new byte[264];
            int i = 0;

            if (data.Length < 1 || data.Length > 255 || (data.Length % 2 != 0))
            {
                return CYROVIA_BC_DATA_ERROR;
            }

            ret[0] = 0x1d;
            ret[1] = 0x6b;
            ret[2] = 0x46;
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                if (!(char.IsDigit((char)val))) return CYROVIA_BC_DATA_ERROR;

                ret[4 + i] = val;
                i++;
            }

            return WriteToPrinter(ret);
        }

        /// <summary>
        /// CODABAR uses type byte 'G' (0x47) and accepts 1 to 255 bytes. Each byte is checked as it
        /// is copied, and the first disallowed byte returns CYROVIA_BC_DATA_ERROR with no write.
        /// </summary>
        private int BCPrintCODABAR(byte[] data)
        {
            byte[] ret = new byte[264];
            int i = 0;

            if (data.Length < 1 || data.Length > 255)
                return CYROVIA_BC_DATA_ERROR;
            ret[0] = 0x1d;
            ret[1] = 0x6b;
            ret[2] = 0x47;
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                // Allowed CODABAR characters are digits, 'A' to 'D', '$', '+', '-', '.', '/' and
                // ':'.
                if ((char.IsDigit((char)val)) || (val >= 0x41 && val <= 0x44) || 0x24 == val || 0x2B == val || 0x2D == val || 0x2E == val || 0x2F == val || 0x3A == val)
                {
                    ret[4 + i] = val;
                    i++;
                }
                else
                {
                    return CYROVIA_BC_DATA_ERROR;
                }
            }

            return WriteToPrinter(ret);
        }

        /// <summary>
        /// CODE39 uses type byte 'E' (0x45) and accepts 1 to 255 bytes.
        /// </summary>
        private int BCPrintCODE39(byte[] data)
        {
            byte[] ret = new byte[264];
            int i = 0;

            if (data.Length < 1 || data.Length > 255)
            {
                return CYROVIA_BC_DATA_ERROR;
            }

            ret[0] = 0x1d;
            ret[1] = 0x6b;
            ret[2] = 0x45;
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                // Besides digits, this accepts whatever char.IsUpper accepts, which covers 'A' to
                // 'Z' and also uppercase Latin-1 letters above 0x7F. It also accepts space, '$',
                // '%', '+', '-', '.' and '/'.
                if (char.IsDigit((char)val) || char.IsUpper((char)val) || 0x20 == val || 0x24 == val || 0x25 == val || 0x2B == val || 0x2D == val || 0x2E == val || 0x2F == val)
                {
                    ret[4 + i] = val;
                    i++;
                }
                else
                {
                    return CYROVIA_BC_DATA_ERROR;
                }
            }

            return WriteToPrinter(ret);
        }

        /// <summary>
        /// CODE93 uses type byte 'H' (0x48) and accepts 1 to 255 bytes of 7-bit ASCII.
        /// </summary>
        private int BCPrintCODE93(byte[] data)
        {
            byte[] ret = new byte[264];
            int i = 0;

            if (data.Length < 1 || data.Length > 255)
                return CYROVIA_BC_DATA_ERROR;

            ret[0] = 0x1d;
            ret[1] = 0x6b;
            ret[2] = 0x48;
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                // A byte can never be below 0, so only values above 0x7F are rejected here.
                if (val < 0 || val > 0x7F)
                {
                    return CYROVIA_BC_DATA_ERROR;
                }

                ret[4 + i] = val;
                i++;
            }

            return WriteToPrinter(ret);
        }

        /// <summary>
        /// CODE128 uses type byte 'I' (0x49) and requires at least 2 bytes, up to 255. Each byte
        /// must be 7-bit ASCII, and the bytes are passed through unchanged.
        /// </summary>
        private int BCPrintCODE128(byte[] data)
        {
            byte[] ret = new byte[264];
            int i = 0;

            if (data.Length < 2 || data.Length > 255)
                return CYROVIA_BC_DATA_ERROR;

            ret[0] = 0x1d;
            ret[1] = 0x6b;
            ret[2] = 0x49;
            ret[3] = (byte)data.Length;

            foreach (byte val in data)
            {
                if (val < 0 || val > 0x7F)
                    return CYROVIA_BC_DATA_ERROR;
                ret[4 + i] = val;
                i++;
            }

            return WriteToPrinter(ret);
        }

        /// <summary>
        /// Returns a new array holding first followed by second; neither input is modified. For
        /// example, an 8-byte and a 5-byte packet give 13 bytes, with the second starting at index
        /// 8.
        /// </summary>
        private byte[] Combine(byte[] first, byte[] second)
        {
            byte[] ret = new byte[first.Length + second.Length];

            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);

            return ret;
        }

        /// <summary>
        /// Appends a single byte by allocating one slot more than first and copying first in front
        /// of it.
        /// </summary>
        private byte[] Combine(byte[] first, byte second)
        {
            byte[] ret = new byte[first.Length + 1];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            ret[first.Length] = second;
            return ret;
        }

        /// <summary>
        /// Makes two passes: the first sums the lengths so that one array can be allocated, and the
        /// second copies each part at a running offset. For example, parts of length 3, 0 and 5
        /// give a size of 8, copied at offsets 0, 3 and 3.
        /// </summary>
        private byte[] Combine(params byte[][] bytes)
        {
            int size = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                size += bytes[i].Length;
            }
            byte[] ret = new byte[size];
            int offset = 0;

            for (int i = 0; i < bytes.Length; i++)
            {
                System.Buffer.BlockCopy(bytes[i], 0, ret, offset, bytes[i].Length);
                offset += bytes[i].Length;
            }
            return ret;
        }
        #endregion

        #region Printer functions(add)

        //-----------------------------------------
        //  33. Print text and set font style
        //-----------------------------------------
        public int PrintText(string writeData)
        {

            if (_PrinterStatus != CYROVIA_SUCCESS)
            {         // connect to device
                return CYROVIA_STATUS_ERROR;
            }
            int ret = WriteToPrinter(writeData);
            return ret;
        }

        /// <summary>
        /// Sends the bytes as given, with no added command, so callers can mix their own control
        /// codes into the text.
        /// </summary>
        public int PrintText(byte[] writeData)
        {
            if (_PrinterStatus != CYROVIA_SUCCESS)
            {         // connect to device
                return CYROVIA_STATUS_ERROR;
            }
            int ret = WriteToPrinter(writeData);
            return ret;
        }

        /// <summary>
        /// A single attribute value drives font type, emphasis, underline and reverse, so each
        /// setter picks out its own part of it. The setters' return codes are ignored, and only the
        /// result of the text write is returned.
        /// </summary>
        public int PrintText(string writeData, int alignment, int attribute, int textSize)
        {
            if (_PrinterStatus != CYROVIA_SUCCESS)
            {         // connect to device
                return CYROVIA_STATUS_ERROR;
            }

            SetAlignment(alignment);
            SetFontType(attribute);
            SetEmphasizeMode(attribute);
            SetUnderLine(attribute);
            SetReverseMode(attribute);
            SetCharSize(textSize);

            return WriteToPrinter(writeData);
        }

        public int PrintText(byte[] writeData, int alignment, int attribute, int textSize)
        {
            if (_PrinterStatus != CYROVIA_SUCCESS)
            {         // connect to device
                return CYROVIA_STATUS_ERROR;
            }

            SetAlignment(alignment);
            SetFontType(attribute);
            SetEmphasizeMode(attribute);
            SetUnderLine(attribute);
            SetReverseMode(attribute);
            SetCharSize(textSize);

            return WriteToPrinter(writeData);
        }

        //-----------------------------------
        //  34. Set Alignment
        //-----------------------------------

        public int SetAlignment(int alignment)
        {
            if (_PrinterStatus != CYROVIA_SUCCESS)
            {                    // connect to device
                return CYROVIA_STATUS_ERROR;
            }

            if (alignment == _Alignment)
            {                        // Nothing to do
                return CYROVIA_SUCCESS;
            }

            byte[] setAlignment = { 0x1b, 0x61, 0x00 };
            int ret;

            // An out-of-range value leaves n at 0, so left alignment is sent, yet the value itself
            // is cached. For example, alignment 5 writes ESC a 0 and then stores 5 in _Alignment.
            if (alignment >= CYROVIA_ALIGNMENT_LEFT && alignment <= CYROVIA_ALIGNMENT_RIGHT)
                setAlignment[2] = (byte)alignment;

            ret = WriteToPrinter(setAlignment);

            if (ret == CYROVIA_SUCCESS)
            {                 // Save setting if the Write Successed
                _Alignment = alignment;
                return CYROVIA_SUCCESS;
            }

            // Any write failure is reported as CYROVIA_WRITE_ERROR, whatever code WriteToPrinter
            // returned.
            return CYROVIA_WRITE_ERROR;
        }

        /// <summary>
        /// Sends GS W nL nH with the width in dots. The two-byte field bounds the accepted range to
        /// 0..65535. Width 0 selects the model's full dot width.
        /// </summary>
        public int SetPrintingWidth(int width)
        {
            byte[] setPrinterWidth = { 0x1d, 0x57, 0x00, 0x00 };

            if (_PrinterStatus != CYROVIA_SUCCESS)
            {            // connect to device
                return CYROVIA_STATUS_ERROR;
            }

            if (width > 65535 || width < 0)
            {
                return CYROVIA_BAD_ARGUMENT;
            }

            if (width == 0)
            {
                if (_ModelNumber < SPP_R300)
                {
                    width = R200_DOT_LEN;
                }
                else if (_ModelNumber < SPP_R400)
                {
                    width = R300_DOT_LEN;
                }
                else
                {
                    width = R400_DOT_LEN;
                }
            }

            // The comparison uses the resolved value, so a request for 0 on an R200 is compared as
            // 384.
            if (width == _Width)
            {             // Nothing to do
                return CYROVIA_SUCCESS;
            }

            // The width is split little-endian; e.g. 576 gives nL = 576 % 256 = 64 and nH = 576 /
            // 256 = 2.
            setPrinterWidth[2] = (byte)(width % 256);
            setPrinterWidth[3] = (byte)(width / 256);

            return WriteToPrinter(setPrinterWidth);
        }

        #endregion

        #region Get Status functions(add)

        //-----------------------------------------
        //  38. Check Powers
        //-----------------------------------------
        public async Task<int> CheckPowerAsync()
        {
            // This is a GS ( E query with a one-byte parameter length; the single reply byte is
            // returned as is, and is expected to match the CYROVIA_PWR_* levels.
            byte[] writeData = new byte[5];
            uint len = 1;

            writeData[0] = 0x1d;
            writeData[1] = 0x28;
            writeData[2] = 0x45;
            writeData[3] = 0x01;
            writeData[4] = 0x00;

            // The reply array replaces the request array, so writeData[0] below is the first byte
            // read back, not the 0x1d sent.
            writeData = await WriteReadPrinter(writeData, len);

            return writeData[0];
        }

        //-----------------------------------------
        //  39. Check Printer Status
        //-----------------------------------------

        public async Task<int> CheckPrinterStatusAsync()
        {
            byte[] writeData = new byte[1];
            uint len = 1;

            // EOT (0x04) is a status request; the raw reply byte is returned without being mapped
            // to the CYROVIA_STS_* values.
            writeData[0] = 0x04;

            writeData = await WriteReadPrinter(writeData, len);

            return writeData[0];
        }

        /// <summary>
        /// Passes the caller's bytes straight to WriteReadPrinter with no status check and no
        /// framing, and returns whatever reply of readLen bytes that method produces.
        /// </summary>
        public async Task<byte[]> DirectIOAsync(byte[] writeData, uint readLen)
        {
            return await WriteReadPrinter(writeData, readLen);
        }

        #endregion
    }
}
