// The library's example: a timed read of one swipe, its tracks and their text, then a raw read of one
// swipe. On the stand-in (stubs/bbappapi.c) a swipe is a file swipe.txt in the working directory.
using System;
using System.Text;
using System.Threading;
using Cydevik.CardReader;

class Program {
	const int Timeout = 10000;

	static int Main() {
		CardReader reader = new CardReader();
		if ( !reader.Open( 0 ) ) {
			Console.WriteLine( "Open failed: error {0}", reader.GetLastError() );
			return 1;
		}
		reader.EnableTrackSound( 3, false );	// no read sound for track 3

		// The delegates are handed to native code: they stay referenced until the reads have stopped.
		CardReaderCallbackFunc onSwipe = ( arg, data ) => Console.WriteLine( "Swiped: {0}", data );
		Console.WriteLine( "Swipe a card within {0} s (timed read)...", Timeout / 1000 );
		reader.StartAsyncReadData( onSwipe, 0, Timeout );
		Thread.Sleep( Timeout + 500 );	// the timed read stops by itself

		uint tracks = 0;
		if ( reader.GetReadTrack( ref tracks ) ) {
			for ( uint track = 1; track <= 3; track++ ) {
				StringBuilder text = new StringBuilder( 256 );
				int size = text.Capacity;
				if ( ( tracks & ( 1u << (int)( track - 1 ) ) ) != 0 && reader.GetTrackData( track, text, ref size ) )
					Console.WriteLine( "Track {0}: {1}", track, text );
			}
		}

		ManualResetEvent rawSwiped = new ManualResetEvent( false );
		CardReaderRawCallbackFunc onRawSwipe = ( arg, data, raw ) => { Console.Write( raw.ToString() ); rawSwiped.Set(); };
		Console.WriteLine( "Swipe a card within {0} s (raw read)...", Timeout / 1000 );
		reader.StartAsyncReadRawData( onRawSwipe, 0 );
		rawSwiped.WaitOne( Timeout );
		reader.StopAsyncReadRawData();

		reader.Close();
		GC.KeepAlive( onSwipe );
		GC.KeepAlive( onRawSwipe );
		return 0;
	}
}
