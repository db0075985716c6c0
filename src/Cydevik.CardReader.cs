using System;
using System.Runtime.InteropServices;
using System.Threading; // Timer 用

namespace Cydevik.CardReader {
    /// <summary>
    /// RawData 構造体の宣言
    /// </summary>
    public struct RawData {
        public byte[]  Track1; //1024バイトの配列変数Track1を宣言 
        public byte[]  Track2;
        public byte[]  Track3;
        public int     SizeTrack1; //1 ~ 1024
        public int     SizeTrack2; //1 ~ 1024
        public int     SizeTrack3; //1 ~ 1024

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="arg">初期化値 何を入れても良い。オーバーロード定義無視可能</param>
        public RawData( int arg ) {
			Track1    = new byte[1024];	//1024バイトの配列変数Track1を宣言 
			Track2    = new byte[1024];	
			Track3    = new byte[1024];
			SizeTrack1 = 0;
			SizeTrack2 = 0;
			SizeTrack3 = 0;
		}

        /// <summary>
        /// メンバ情報をString化して返す
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			sb.Append( string.Format( "-Track 1 Length : {0}\r\n"  , SizeTrack1 ) );
			// Each byte is appended as its number, so a bit array prints as a string of 0s and 1s.
			for ( int i = 0; i < SizeTrack1; i++ )
				sb.Append( Track1[i] );

			sb.Append( string.Format( "\r\n-Track 2 Length : {0}\r\n" , SizeTrack2 ) );
			for ( int i = 0; i < SizeTrack2; i++ )
				sb.Append( Track2[i] );

			sb.Append( string.Format( "\r\n-Track 3 Length : {0}\r\n" , SizeTrack3 ) );
			for ( int i = 0; i < SizeTrack3; i++ )
				sb.Append( Track3[i] );

			sb.Append( "\r\n" );

			return sb.ToString();
		}
	}

	#region ------------------------- CardreadThread デリゲート用 --------------------------------
	public class CardreadThread {
		public bool m_bThisState;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public CardreadThread() : this( 0, null, 0 ) {
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="cardreaderHandle">カードハンドル</param>
		/// <param name="callback">コールバック</param>
		/// <param name="args">指定引数</param>
		public CardreadThread(uint cardreaderHandle,CardReaderCallbackFunc callback,uint args) {
		}

		/// <summary>
		/// デストラクタ
		/// </summary>
		~CardreadThread(){
		    Kill();
		}

		public void Kill(){
		}

		/// <summary>
		/// スレッド用 内部メソッド
		/// </summary>
		public void ThreadProc(){
		}

		/// <summary>
		/// 読み込み失敗時のスレッド用 内部メソッド
		/// </summary>
		public void ThreadReadFail(){
		}
	}
	#endregion --- CardreadThread デリゲート用

	/// <summary>
	/// CardReader クラス
	/// </summary>
	public class CardReader {
		#region ------------------------------ 初期化 -----------------------------

		public const uint	TRACK1			= 0x00000001;
		public const uint	TRACK2			= 0x00000002;
		public const uint	TRACK3			= 0x00000004;
		public const uint	SUCCESS			= 0x00000000;			    //読み取り成功

		public 	Thread	m_thread;        //デリゲート用
		public	Thread	m_ReadFailthread;//タイムアウト用
		
		public 	uint	m_nCardReaderHandle; // リーダー用ハンドル

		public 	bool	m_bThreadIsRunning;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public CardReader() {
            try
            {
                // Loading the library here keeps it mapped for the object's lifetime. The
                // finalizer frees it only after Close.
                m_ptrDllHandle = LoadLibrary("bbappapi.dll");
            }
            catch
            {
            }
            m_nCardReaderHandle = 0;
			m_bThreadIsRunning	= false;
		}

		/// <summary>
		/// デストラクタ
		/// </summary>
		~CardReader() {
			// The finalizer closes the reader before FreeLibrary so the native close still has the
			// library loaded.
			Close();
            try
            {
                FreeLibrary(m_ptrDllHandle);
            }
            catch
            {
            }
		}
		#endregion ---------------------------- 初期化 -----------------------------


		#region -------------------------アンマネージ ラッパー用-------------------
		/// <summary>
		/// 読み取り装置のオープン
		/// </summary>
		/// <param name="reserved">不使用（０を指定する）</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
		[DllImport("bbappapi.dll")]
		private static extern uint BBCardReaderOpen(uint reserved);

		/// <summary>
		/// 磁気データが読み込まれているトラックの取得
		/// </summary>
		/// <param name="cardreaderHandle">BBCardReaderOpen関数で得たハンドル</param>
		/// <param name="readTrack">磁気データが読み込まれているトラック（0,1,2,3）を格納する変数</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
		[DllImport("bbappapi.dll")]
		private static extern uint BBCardReaderGetReadTrack(uint cardreaderHandle, ref uint readTrack);

		/// <summary>
		/// 指定したトラックの磁気データの取得
		/// </summary>
		/// <param name="cardreaderHandle">BBCardReaderOpen関数で得たハンドル</param>
		/// <param name="track">読み込むトラック（0,1,2,3）</param>
		/// <param name="buffer">磁気データを格納するバッファ</param>
		/// <param name="bufferSize">磁気データを格納するバッファサイズ</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
		[DllImport("bbappapi.dll")]
		private static extern uint BBCardReaderReadCardData(uint cardreaderHandle, uint track, System.Text.StringBuilder buffer, ref int bufferSize);

		/// <summary>
		/// 読み取り装置のクローズ
		/// </summary>
		/// <param name="cardreaderHandle">BBCardReaderOpen関数で得たハンドル</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
		[DllImport("bbappapi.dll")]
		private static extern uint BBCardReaderClose(uint cardreaderHandle);

		/// <summary>
		/// カード読み取りスレッドの開始
		/// </summary>
		/// <param name="handle">BBCardReaderOpen関数で得たハンドル</param>
		/// <param name="callbackfunc">コールバック関数</param>
		/// <param name="callbackargs">スレッド引数</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
		[DllImport("bbappapi.dll")]
		private static extern uint BBCardReaderStartAsyncReadData(uint handle, CardReaderCallbackFunc callbackfunc, uint callbackargs);

		/// <summary>
		/// カード読み取りスレッドの終了
		/// </summary>
		/// <param name="cardreaderHandle">BBCardReaderOpen関数で得たハンドル</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
		[DllImport("bbappapi.dll")]
		private static extern uint BBCardReaderStopAsyncReadData(uint cardreaderHandle);

		/// <summary>
		/// 通知イベントのコールバック（デリゲート関数）
		/// </summary>
		/// <param name="arg">CardReaderクラスの内部で管理してるハンドル情報</param>
		/// <param name="data">磁気データ</param>
		/// <param name="rawdata">原磁気データ</param>
		private delegate void InnerRawCallbackFunc(uint arg, string data, IntPtr rawdata);

		/// <summary>
		/// カード読み取りスレッドの開始
		/// </summary>
		/// <param name="cardreaderhandle">BBCardReaderOpen関数で得たハンドル</param>
		/// <param name="callbackfunc">コールバック関数</param>
		/// <param name="callbackargs">スレッド引数</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
        [DllImport("bbappapi.dll")]
        private static extern uint BBCardReaderStartAsyncReadRawData(uint cardreaderhandle, InnerRawCallbackFunc callbackfunc, uint callbackargs);

		/// <summary>
		/// カード読み取りスレッドを停止
		/// </summary>
		/// <param name="cardreaderhandle">BBCardReaderOpen関数で得たハンドル</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
        [DllImport("bbappapi.dll")]
        private static extern uint BBCardReaderStopAsyncReadRawData(uint cardreaderhandle);

		/// <summary>
		/// 読み取り音の有効／無効設定
		/// </summary>
		/// <param name="cardreaderhandle">BBCardReaderOpen関数で得たハンドル</param>
		/// <param name="track">トラック（1，2，3）</param>
		/// <param name="enable">読み取り音の有効／無効</param>
		/// <returns>HRESULT型のエラーコード。SUCCESS(bool型)で取得するには、ここからリードする。</returns>
        [DllImport("bbappapi.dll")]
        private static extern uint BBCardReaderEnableTrackSound(uint cardreaderhandle, System.Int32 track, System.Boolean enable);

		/// <summary>
		/// DLLモジュールをロードする
		/// </summary>
		[DllImport("CoreDll.dll")]
		private static extern IntPtr LoadLibrary(string dllName);

		/// <summary>
		/// DLLモジュールをフリーする
		/// </summary>
        [DllImport("CoreDll.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        private IntPtr m_ptrDllHandle = IntPtr.Zero;

		#endregion --------------------アンマネージ ラッパー用----------------------

		
		#region ---------------------------カード Lib ラッパー -------------------
		/************************************************
		*	名称			: 最後に取得したエラーコードを取得
		*	機能説明		: 最後に取得したエラーコードを取得する。
		*	引数			: なし
		*	戻り値			: エラーコード
		************************************************/
		public uint GetLastError() {
			return m_unLastError;
		}

		public uint SetLastError( uint unErrorCode )
		{
			m_unLastError = unErrorCode;
			return m_unLastError;
		}

		/************************************************
		*	名称			: カードリーダーデバイス使用の開始
		*	機能説明		: カードリーダーデバイスの使用を開始する。
		*	引数			: int reserved    引数
		*	戻り値			: bool			成功時true
		************************************************/
		public bool Open( int reserved ) {
			if ( IsOpened() ) {
				return true;
			}

			// The reserved argument is ignored and 0 is always passed. A returned handle of 0
			// counts as failure, because IsOpened treats 0 as closed.
			m_nCardReaderHandle = BBCardReaderOpen( 0 );

			if ( IsOpened() ) {
				return true;
			}

			return false;

		}



		/************************************************
		*	名称			: カードリーダーデバイス使用の終了
		*	機能説明		: カードリーダーデバイスの使用を終了する。
		*	引数			: なし
		*	戻り値			: bool  成功時true
		************************************************/
		public bool Close(){

			if ( !IsOpened() ) {
				return true;
			}

			// Any running async read, plain or raw, is stopped before the handle is closed, since
			// both share m_bThreadIsRunning.
			if ( m_bThreadIsRunning ) {
				StopAsyncReadData();
			}

			// The handle is cleared only on SUCCESS. On failure it stays nonzero, so IsOpened
			// stays true and Close can be retried.
			if ( BBCardReaderClose( m_nCardReaderHandle ) == SUCCESS ) {
				m_nCardReaderHandle = 0;
				return true;
			}

			return false;
		}


		/************************************************
		*	名称			: カードリーダーデバイス使用の確認
		*	機能説明		: 現在カードリーダーデバイスを使用しているかを確認する。
		*	引数			: なし
		*	戻り値			: bool		使用中 true
		************************************************/
		public bool IsOpened() {
			// Handle 0 is the only value treated as not opened.
			if ( m_nCardReaderHandle == 0 ) {
				return false;
			}

			return true;
		}


		/************************************************
		*	名称			: カード磁気情報Readスレッドの起動
		*	機能説明		: カード磁気情報Readスレッドを起動する。
		*	引数			: CardReaderCallbackFunc	func		コールバック関数のアドレス
        *				: uint						arg			関数に渡される引数に無視可能
		*	戻り値			: なし
		************************************************/
		public void StartAsyncReadData( CardReaderCallbackFunc f, uint args ) {
			// This returns without any error when the reader is closed or a read is already
			// running, and m_unLastError keeps its previous value.
			if ( !IsOpened() || m_bThreadIsRunning ) {
			    return;
            }
			m_unLastError = BBCardReaderStartAsyncReadData( m_nCardReaderHandle, f, args );

			m_bThreadIsRunning = ( m_unLastError == SUCCESS );
		}

		AutoResetEvent m_autoEvent;
		TimerCallback m_timerDelegate ;
		Timer m_Cardtime;

		/// <summary>
		/// カード磁気情報Readスレッドの起動
		/// </summary>
		/// <param name="f">コールバック関数</param>
		/// <param name="args">関数に渡される引数に無視可能</param>
		/// <param name="nTimeout">磁気スワイプのタイムアウト（後戻りの概念含む）</param>
		public void StartAsyncReadData( CardReaderCallbackFunc f, uint args, int nTimeout ) {
			int nMaxReadTime = 0;
			if( !IsOpened() || m_bThreadIsRunning ) {
			    return;
            }
			//AutoResetEventのインスタンスを生成する
			m_autoEvent = new AutoResetEvent(false) ;

			//タイムアウトが起こった時に呼ばれるメソッドのデリゲートを作成する
			m_timerDelegate = new TimerCallback(this.ReadTimeout) ;
			
			//nMaxReadTimeミリ秒後に、200ミリ秒間隔でタイマを開始する
			if ( nTimeout <= 0 ) {
				nMaxReadTime = 0;
			} else {
				nMaxReadTime = nTimeout;
			}
			// The timer is created stopped and started below once the read runs, with a due time of
			// nMaxReadTime milliseconds and a period of 200 ms. With nTimeout <= 0 the due time is 0,
			// so ReadTimeout stops the read at once.
			m_Cardtime = new Timer(m_timerDelegate,m_autoEvent,Timeout.Infinite,200);

			// The event is signalled here, but ReadTimeout only closes it and never waits on it.
			m_autoEvent.Set();

			m_unLastError = BBCardReaderStartAsyncReadData( m_nCardReaderHandle, f, args ) ;

			m_bThreadIsRunning = ( m_unLastError == SUCCESS );
			if ( m_bThreadIsRunning ) {
				m_Cardtime.Change( nMaxReadTime, 200 );
			}
		}


		/// <summary>
		///カード磁気情報Readスレッドの停止
		/// </summary>
		public void StopAsyncReadData() {
			if ( !IsOpened() ) {				
				return;
			}

			if( m_bThreadIsRunning ) {			
				m_unLastError = BBCardReaderStopAsyncReadData( m_nCardReaderHandle );
				
				m_bThreadIsRunning = false;

				// A timed read's timer and event end with it, so the timer stops no later read.
				if ( m_Cardtime != null ) {
					m_Cardtime.Dispose();
					m_autoEvent.Close();
				}
			}
		}

        /// <summary>
        /// 磁気スワイプタイムアウト処理
        /// </summary>
        /// <param name="stateInfo"></param>

        public void ReadTimeout(Object stateInfo)
        {
            // タイマを停止、破棄する
            StopAsyncReadData();
            m_autoEvent.Close();
            m_Cardtime.Dispose();
        }


		/// <summary>
		/// 磁気データが読み込まれているトラックの取得
		/// </summary>
		/// <param name="readTrack">磁気データが読み込まれているトラック（0,1,2,3）を格納する変数</param>
		/// <returns></returns>
		public bool GetReadTrack( ref uint readTrack ) {

			if ( !IsOpened() ) {
				return false;
			}

			m_unLastError = BBCardReaderGetReadTrack( m_nCardReaderHandle, ref readTrack );

			if ( m_unLastError == SUCCESS ) {
				return true;
			}

			return false;
		}



		/// <summary>
		/// 指定したトラックの磁気データの取得
		/// </summary>
		/// <param name="track">読み込むトラック（0,1,2,3）</param>
		/// <param name="buf">磁気データを格納するバッファ</param>
		/// <param name="bufSize">磁気データを格納するバッファサイズ</param>
		/// <returns></returns>
		public bool GetTrackData(uint track, System.Text.StringBuilder buf, ref int bufSize)
        {
			if ( !IsOpened() ) {				
				return false;
			}
			
			m_unLastError = BBCardReaderReadCardData( m_nCardReaderHandle, track, buf, ref bufSize );
			
			if ( m_unLastError == SUCCESS ) {
				return true;
			}
			
			return false;
		}


        /// <summary>
        /// カード読み取りスレッドの開始（原磁気データ取得用）
        /// </summary>
        /// <param name="callbackfunc">コールバック関数</param>
        /// <param name="callbackargs">スレッド引数</param>
        public void StartAsyncReadRawData(CardReaderRawCallbackFunc callbackfunc, uint callbackargs)
        {
			if ( !IsOpened() || m_bThreadIsRunning ) {				
				return;
			}

			m_rawcallbackfunc = callbackfunc;
			m_innerrawcallbackfunc = this.InnerCallbackFunction;

			m_unLastError = BBCardReaderStartAsyncReadRawData( m_nCardReaderHandle, m_innerrawcallbackfunc, callbackargs );
			
			m_bThreadIsRunning = ( m_unLastError == SUCCESS );
		}


        /// <summary>
        /// カード読み取りスレッドを停止(原磁気データ取得用）
        /// </summary>
        public void StopAsyncReadRawData()
        {
			if ( !IsOpened() ) {
				return;
			}

			if( m_bThreadIsRunning ) {
				m_unLastError = BBCardReaderStopAsyncReadRawData( m_nCardReaderHandle );

				m_bThreadIsRunning = false;
			}
		}


        /// <summary>
        /// 読み取り音の有効／無効設定
        /// </summary>
        /// <param name="track">トラック（1，2，3）</param>
        /// <param name="enable">読み取り音の有効／無効</param>
        /// <returns></returns>
        public bool EnableTrackSound(System.Int32 track, System.Boolean enable)
        {
			if( !IsOpened() ) {				
				return false;
			}
			
			m_unLastError = BBCardReaderEnableTrackSound( m_nCardReaderHandle, track, enable );
			
			// Success means the native call returned exactly SUCCESS (0). Any other code is kept
			// in m_unLastError.
			return ( SUCCESS == m_unLastError );
		}
		#endregion



		#region ------------ 内部メソッド ---------
        /// <summary>
        /// カード読み取りスレッド（内部）
        /// </summary>
        /// <param name="arg">内部ハンドル</param>
        /// <param name="data">磁気データ</param>
        /// <param name="rawdata">原磁気データ</param>
        private void InnerCallbackFunction(System.UInt32 arg, string data, IntPtr rawdata)
        {
            RawData rawdataconvert = new RawData(0);
			Char[]  bufOri = new System.Char[ 1024 * 3 + 6 ];
			
			// The native buffer is read as 3078 UTF-16 chars: 1024*3 = 3072 track chars followed
			// by 6 length chars, two per track. PtrToStringUni copies exactly that count, so the
			// native side must supply at least 6156 bytes.
			bufOri = Marshal.PtrToStringUni( rawdata, 1024 * 3 + 6 ).ToCharArray();
			
			Int32	nLen1 = 0;
			Int32	nLen2 = 0;
			Int32	nLen3 = 0;

			//上位ワードが後ろ
			nLen1 |= bufOri[ 1024 * 3 + 1 ];
			nLen1 <<= 16;
			nLen1 |= bufOri[ 1024 * 3 + 0 ];

			nLen2 |= bufOri[ 1024 * 3 + 3 ];
			nLen2 <<= 16;
			nLen2 |= bufOri[ 1024 * 3 + 2 ];

			nLen3 |= bufOri[ 1024 * 3 + 5 ];
			nLen3 <<= 16;
			nLen3 |= bufOri[ 1024 * 3 + 4 ];

			// The sizes are copied as decoded and are not checked against 1024. ToString loops up
			// to SizeTrackN, so a value above 1024 would throw there.
			rawdataconvert.SizeTrack1 = nLen1;
			rawdataconvert.SizeTrack2 = nLen2;
			rawdataconvert.SizeTrack3 = nLen3;

			// Each char carries two bits, one per byte, and the low byte comes first. So 512 chars
			// fill all 1024 entries of a track array. A char 0x0100 gives Track1[0] = 0 and
			// Track1[1] = 1.
			for ( int i = 0; i < 512; i++ ) {
				// Any nonzero byte becomes 1, so the output holds only 0 or 1 per entry and never
				// the raw byte value.
				rawdataconvert.Track1[ i * 2     ] =  ( bufOri[ i ] & 0x00FF ) == 0 ? (byte)0 : (byte)1 ;
				rawdataconvert.Track1[ i * 2 + 1 ] =  ( bufOri[ i ] & 0xFF00 ) == 0 ? (byte)0 : (byte)1 ;
				rawdataconvert.Track2[ i * 2     ] =  ( bufOri[ 1024 + i ] & 0x00FF ) == 0 ? (byte)0 : (byte)1 ;
				rawdataconvert.Track2[ i * 2 + 1 ] =  ( bufOri[ 1024 + i ] & 0xFF00 ) == 0 ? (byte)0 : (byte)1 ;
				rawdataconvert.Track3[ i * 2     ] =  ( bufOri[ 2048 + i ] & 0x00FF ) == 0 ? (byte)0 : (byte)1 ;
				rawdataconvert.Track3[ i * 2 + 1 ] =  ( bufOri[ 2048 + i ] & 0xFF00 ) == 0 ? (byte)0 : (byte)1 ;
			}
			
			m_rawcallbackfunc( arg, data, rawdataconvert );
		}
		#endregion

		CardReaderRawCallbackFunc m_rawcallbackfunc;
		InnerRawCallbackFunc m_innerrawcallbackfunc;	// held while a raw read runs: native code calls back through it
		private uint m_unLastError;											//直近のエラーコードを格納するローカル変数
	}

	/// <summary>
	/// 通知イベントのコールバック（デリゲート関数）
	/// </summary>
	/// <param name="arg">CardReaderクラスの内部で管理してるハンドル情報</param>
	/// <param name="data">磁気データ</param>
	public delegate void CardReaderCallbackFunc( uint arg, string data );

	/// <summary>
	/// 通知イベントのコールバック（デリゲート関数）
	/// </summary>
	/// <param name="arg">CardReaderクラスの内部で管理してるハンドル情報</param>
	/// <param name="data">磁気データ</param>
	/// <param name="rawdata">原磁気データ</param>
	public delegate void CardReaderRawCallbackFunc( uint arg, string data, RawData rawdata );

}
