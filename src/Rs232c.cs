/*
 * Opens and drives a serial port through native calls into coredll, the Windows CE system library.
 * The constructor fills a DCB and a COMMTIMEOUTS with defaults, and the Set methods change only
 * the DCB held in memory. Open creates the handle, then hands both structures to SetCommState and
 * SetCommTimeouts through pinned pointers. ReadBytes and WriteBytes do synchronous transfers on
 * that handle. Settings therefore take effect only if made before Open; the expected order is
 * construct, set, Open, read or write, Close.
 */
using System.Runtime.InteropServices;

namespace SimpleLogger
{
    public class Rs232c
    {
        #region 変数

        /// <summary>
        /// Holds a name without the colon, such as "COM1"; Open appends ":" to form "COM1:" for
        /// CreateFile.
        /// </summary>
        private string port; // 通信ポート

        #endregion

        #region 列挙定義

        // ストップビット数
        public enum StopBits
        {
            /// <summary>
            /// SetStopBits maps these to the native codes 0, 1 and 2.
            /// </summary>
            B10,          // 1
            B15,          // 1.5
            B20           // 2
        }

        // パリティ
        public enum ParityBits
        {
            None,
            Odd,
            Even
        }

        // データ長
        public enum ByteSize
        {
            B7,
            B8
        }

        // フロー制御
        public enum FlowControl
        {
            /// <summary>
            /// SetFlowControl turns each choice into a whole fixed fBitFields value, not into
            /// single flags.
            /// </summary>
            None,
            Hardware,
            Software
        }

        #endregion

        #region 構造体定義

        // COMMTIMEOUTS;タイムアウトパラメータ
        struct COMMTIMEOUTS
        {
            /// <summary>
            /// Values are milliseconds; SetCommTimeouts reads this struct through a pointer, so the
            /// field order and int sizes must stay as they are.
            /// </summary>
            public int ReadIntervalTimeout;
            public int ReadTotalTimeoutMultiplier;
            public int ReadTotalTimeoutConstant;
            public int WriteTotalTimeoutMultiplier;
            public int WriteTotalTimeoutConstant;
        }

        // DCB; デバイスコントロールブロック構造体
        struct DCB
        {
            /// <summary>
            /// SetCommState reads these fields in this order and at these sizes through a pointer,
            /// so reordering or resizing them changes what the port receives.
            /// </summary>
            public int DCBLength;           //長さ
            public int BaudRate;            // ボーレート
            public int fBitFields;          // ビットフィールド
                                            //fBinary
                                            //fParity
                                            //fOutxCtsFlow
                                            //fOutxDsrFlow
                                            //fDtrControl
                                            //fDsrSensitivity
                                            //fTXContinueOnXoff
                                            //fOutX
                                            //fInX
                                            //fErrorChar
                                            //fNull
                                            //fRtsControl
                                            //fAbortOnError
                                            //fDummy2
            public short wReserved; 	    // 予約済み	
            public short XonLim;	        // Xon送信待ちの最小値
            public short XoffLim;	        // Xoff送信開始点
            public byte ByteSize;	        // データ長
            public byte Parity; 	        // パリティビット
            public byte StopBits;	        // ストップビット
            public byte XonChar;	        // Xon制御キャラクタ
            public byte XoffChar;	        // Xoff制御キャラクタ
            public byte ErrorChar;	        // エラー制御キャラクタ
            public byte EofChar;	        // EOF(END OF FILE)制御キャラクタ
            public byte EvtChar;	        // EVT(EVENT)制御キャラクタ
        }

        #endregion

        #region 定数

        // ビットフィールド
        struct DCBBitFields
        {
            public const int fBinary = 0x00000001;		// バイナリモード
            public const int fParity = 0x00000002;
            public const int fOutxCtsFlow = 0x00000004;
            public const int fOutxDsrFlow = 0x00000008;
            /// <summary>
            /// fDtrControl and fRtsControl are two-bit fields, so their values come from the
            /// pre-shifted DTR_ and RTS_ constants rather than a single bit.
            /// </summary>
            public const int fDtrControl = 0x00000030;
            public const int fDsrSensitivity = 0x00000040;
            public const int fTXContinueOnXoff = 0x00000080;
            public const int fOutX = 0x00000100;
            public const int fInX = 0x00000200;
            public const int fErrorChar = 0x00000400;
            public const int fNull = 0x00000800;
            public const int fRtsControl = 0x00003000;
            public const int fAbortOnError = 0x00004000;
            public const int fDummy2 = 0x00008000;
        }

        // 定数
        struct Constants
        {
            /// <summary>
            /// DTR values are already shifted into bits 4 and 5 to fit under the fDtrControl mask
            /// 0x30.
            /// </summary>
            public const int DTR_CONTROL_DISABLE = 0x00;
            public const int DTR_CONTROL_ENABLE = 0x10;

            public const int DTR_CONTROL_HANDSHAKE = 0x20;

            /// <summary>
            /// RTS values sit at bits 12 and 13 to fit under the fRtsControl mask 0x3000.
            /// </summary>
            public const int RTS_CONTROL_DISABLE = 0x0000;
            public const int RTS_CONTROL_ENABLE = 0x1000;
            public const int RTS_CONTROL_HANDSHAKE = 0x2000;
            public const int RTS_CONTROL_TOGGLE = 0x3000;

            public const int DATABITS_7 = 7;
            public const int DATABITS_8 = 8;

            /// <summary>
            /// Native stop bit codes: 0 is 1 bit, 1 is 1.5 bits and 2 is 2 bits.
            /// </summary>
            public const int STOPBITS_10 = 0;
            public const int STOPBITS_15 = 1;
            public const int STOPBITS_20 = 2;

            public const int PARITY_NONE = 0;
            public const int PARITY_ODD = 1;
            public const int PARITY_EVEN = 2;
        }

        #endregion

        #region コンストラクタ(デストラクタ)

        // コンストラクタ
        public Rs232c(string port,int baudRate,int rxBufferSize)
        {
            openFlag = false;
            this.port = port;
            this.rxBufferSize = rxBufferSize;
            
            //DCBの設定
            dcb = new DCB();
            dcb.BaudRate = baudRate;	// 通信速度
            dcb.ByteSize = Constants.DATABITS_8;			// データビット長
            dcb.Parity = Constants.PARITY_NONE;         // パリティビット
            dcb.StopBits = Constants.STOPBITS_10;			// ストップビット
            // Cleared and then set to 0x1090, which is RTS_CONTROL_ENABLE 0x1000,
            // fTXContinueOnXoff 0x80 and DTR_CONTROL_ENABLE 0x10; this is the same value
            // SetFlowControl(None) gives.
            dcb.fBitFields = 0;							// ビットフィールドのクリア

            // DTR信号・RTS信号は通信中に送信したままになる
            // Xoff送信後も送信を継続する
            dcb.fBitFields = 0x1090;

            // Xon/Xoff制御キャラクタ
            dcb.XonChar = 0x11;	//DC1 受信側の受信バッファがまだ余裕がある事を伝えるコード
            // The XonChar and XoffChar characters come into play only when
            // SetFlowControl(Software) sets fOutX and fInX. The limits below are cut to short:
            // with an rxBufferSize of 1024, XonLim is 256 and XoffLim is 768, and XoffLim fits
            // only for rxBufferSize up to 43690.
            dcb.XoffChar = 0x13;//DC3	受信側の受信バッファがいっぱいで受信できない事を伝えるコード

            // 送信が再開される受信バッファの最小の空きバイト数
            dcb.XonLim = (short)(rxBufferSize / 4);

            // 送信が中断される受信バッファの残りバイト数
            dcb.XoffLim = (short)(rxBufferSize * 3 / 4);

            // タイムアウトの設定
            commTimeOuts.ReadIntervalTimeout = 50;
            // With the multiplier at zero, the total read timeout is just the 50 ms constant
            // whatever the byte count, and a 50 ms gap between bytes also ends a read.
            commTimeOuts.ReadTotalTimeoutMultiplier = 0;
            commTimeOuts.ReadTotalTimeoutConstant = 50;
            commTimeOuts.WriteTotalTimeoutMultiplier = 0;
            // A write is likewise limited to 50 ms in total, however long the buffer is.
            commTimeOuts.WriteTotalTimeoutConstant = 50;
        }

        #endregion

        #region プロパティ

        #region フィールド

        /// <summary>
        /// Passed to the port only inside Open, so Set calls made after Open change nothing until
        /// the port is reopened.
        /// </summary>
        private DCB dcb;

        private COMMTIMEOUTS commTimeOuts;

        /// <summary>
        /// Native handle from CreateFile; -1 means the open failed.
        /// </summary>
        private int hComm;

        private bool openFlag;

        /// <summary>
        /// Used only in the constructor to derive XonLim and XoffLim.
        /// </summary>
        private int rxBufferSize;

        #endregion

        /// <summary>通信ポート</summary>
        public string Port
        {
            get
            {
                return port;
            }
            set
            {
                // Changing the name doesn't affect a handle that is already open; it is read at
                // the next Open.
                port = value;
            }
        }

        /// <summary>ポートが開いているか</summary>
        public bool IsOpen
        {
            get
            {
                return openFlag;
            }
        }

        #endregion

        #region メソッド

        #region 設定

        /// <param name="baudRate">ボーレート</param>
        public void SetBaudRate(int baudRate)
        {
            // Stored without any check; the device sees it only at the next Open.
            dcb.BaudRate = baudRate;
        }

        /// <param name="bs">データ長</param>
        public void SetByteSize(ByteSize bs)
        {
            // Any value other than B7 or B8, for example one cast from an int, leaves the data
            // length unchanged.
            if (bs == ByteSize.B7)
            {//bs == "7"
                dcb.ByteSize = Constants.DATABITS_7;
            }
            else if (bs == ByteSize.B8)
            {//bs == "8"
                dcb.ByteSize = Constants.DATABITS_8;
            }
        }

        /// <param name="pb">パリティビット</param>
        public void SetParity(ParityBits pb)
        {
            // A value outside the three members leaves the parity unchanged.
            if (pb == ParityBits.None)
            {//pb == None
                dcb.Parity = Constants.PARITY_NONE;
            }
            else if (pb == ParityBits.Even)
            {//pb == Even
                dcb.Parity = Constants.PARITY_EVEN;
            }
            else if (pb == ParityBits.Odd)
            {//pb == Odd
                dcb.Parity = Constants.PARITY_ODD;
            }
        }

        /// <param name="sb">ストップビット</param>
        public void SetStopBits(StopBits sb)
        {
            // A value outside the three members leaves the stop bits unchanged.
            if (sb == StopBits.B10)
            {//sb == "1(10)"
                dcb.StopBits = Constants.STOPBITS_10;
            }
            else if (sb == StopBits.B15)
            {//sb == "1.5(15)"
                dcb.StopBits = Constants.STOPBITS_15;
            }
            else if (sb == StopBits.B20)
            {//sb == "2(20)"
                dcb.StopBits = Constants.STOPBITS_20;
            }
        }

        /// <param name="fc">フロー制御</param>
        public void SetFlowControl(FlowControl fc)
        {
            // Each branch overwrites all of fBitFields. None keeps 0x1090, since the ORed DTR and
            // RTS enable bits are already part of it. Hardware uses 0x2094, which is
            // RTS_CONTROL_HANDSHAKE 0x2000, fTXContinueOnXoff 0x80, DTR enable 0x10 and
            // fOutxCtsFlow 0x04. Software uses 0x1390, which is RTS enable 0x1000, fInX 0x200,
            // fOutX 0x100, 0x80 and DTR enable 0x10.
            if (fc == FlowControl.None)
            {//fc == "なし"
                // フロー制御を行わない
                dcb.fBitFields = 0x1090;

                // DTR(送信準備完了信号)信号は通信中に送信したままになる
                dcb.fBitFields = dcb.fBitFields | Constants.DTR_CONTROL_ENABLE;

                // RTS(送信要求信号)信号は通信中に送信したままになる
                dcb.fBitFields = dcb.fBitFields | Constants.RTS_CONTROL_ENABLE;
            }
            else if (fc == FlowControl.Hardware)
            {//fc == "ハードウエア制御"
                // ハードウエアで制御する場合

                // CTS信号で送信を制御し、RTS信号はハンドシェイクに使う
                // DTR信号は通信中に送信したままになる
                dcb.fBitFields = 0x2094;
            }
            else if (fc == FlowControl.Software)
            {//fc == "ソフトウエア制御"
                // ソフトウエアで制御する場合

                // Xon/Xoffキャラクタで送受信を制御する
                // DTR信号・RTS信号は通信中に送信したままになる
                dcb.fBitFields = 0x1390;
            }
        }
        #endregion

        /// <summary>通信ポートに接続する</summary>
        /// <returns>成功フラグ</returns>
        public bool Open()
        {
            // ポートの初期化
            hComm = CreateFile(
                port + ":",
                0xC0000000, //COM*を読書両用で得るために必要 (CEOS.h・WinBase.h参照)
                0,		    //共有しない(排他的に使うため)
                0,
                3,		    //COM*を開くためには、OPEN_EXISTINGを指定する (CEOS.h・WinBase.h参照)
                0,		    //フラグなし(同期入出力)
                0);
            // ポート取得に失敗
            if (hComm == -1)
            {
                // No handle exists here, so there is nothing to close.
                openFlag = false;
                return false;
            }

            // シリアルポート設定
            int stateResult;
            unsafe
            {
                // dcb is a field of a heap object, so it must be pinned to take its address; the
                // pointer is valid only inside this block.
                fixed (DCB* pdcb = &dcb)
                {
                    stateResult = SetCommState(hComm, pdcb);
                }
            }

            // タイムアウトの設定
            int timeoutsResult;
            unsafe
            {
                fixed (COMMTIMEOUTS* pCommTimeouts = &commTimeOuts)
                {
                    // Runs even when SetCommState failed; both results are checked together below.
                    timeoutsResult = SetCommTimeouts(hComm, pCommTimeouts);
                }
            }

            // 設定に失敗
            if ((stateResult == 0) || (timeoutsResult == 0))
            {
                // The port was opened with share mode 0, so the handle is closed on failure to
                // free the port for a later Open.
                CloseHandle(hComm);
                openFlag = false;
                return false;
            }

            // ポートオープンに成功
            openFlag = true;
            return true;
        }

        /// <summary>ポートへの接続を切断する</summary>
        public void Close()
        {
            // ポートの切断
            CloseHandle(hComm);
            // Resets the flag so that IsOpen reports false.
            openFlag = false;
        }

        #region 送受信

        /// <summary>受信データをバッファの先頭から読み込む</summary>
        /// <returns>成功フラグ</returns>
        public bool ReadBytes(ref byte[] buffer)
        {
            int nBytesRead = 0;
            unsafe
            {
                fixed (byte* pBuffer = buffer)
                {
                    // Asks for buffer.Length bytes. The count actually read goes to the local
                    // nBytesRead and is not returned, so the result is only ReadFile's success
                    // flag, which can be true after the 50 ms timeout even with fewer bytes.
                    return ReadFile(hComm, pBuffer, buffer.Length, &nBytesRead, 0);
                }
            }
        }

        /// <summary>データを送信する</summary>
        /// <returns>成功フラグ</returns>
        public bool WriteBytes(byte[] buffer)
        {
            int nBytesWritten = 0;
            unsafe
            {
                fixed (byte* pBuffer = buffer)
                {
                    // Sends the whole array; the count written stays in the local nBytesWritten,
                    // and only the success flag comes back.
                    return WriteFile(hComm, pBuffer, buffer.Length, &nBytesWritten, 0);
                }
            }
        }

        #endregion

        #region Windows API ライブラリ


        /// <summary>
        /// SetLastError = true keeps the native error code for Marshal.GetLastWin32Error after a
        /// failed call.
        /// </summary>
        [DllImport("coredll", SetLastError = true)]
        private static extern int CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            uint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, uint hTemplateFile);
        [DllImport("coredll", SetLastError = true)]
        private unsafe static extern bool ReadFile(int hFile, void* lpBuffer, int nBytesToRead, int* nBytesRead, int lpOverlapped);
        [DllImport("coredll", SetLastError = true)]
        private unsafe static extern bool WriteFile(int hFile, void* lpBuffer, int nBytesToWrite, int* nBytesWrite, int lpOverlapped);
        [DllImport("coredll", SetLastError = true)]
        private static extern int CloseHandle(int hObject);
        /// <summary>
        /// Returns zero on failure, which Open tests for together with the SetCommTimeouts result.
        /// </summary>
        [DllImport("coredll", SetLastError = true)]
        private unsafe static extern int SetCommState(int hCommDev, DCB* lpDCB);
        [DllImport("coredll", SetLastError = true)]
        private unsafe static extern int SetCommTimeouts(int hCommDev, COMMTIMEOUTS* lpCommTimeouts);

        #endregion

        #endregion

    }
}
