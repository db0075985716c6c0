using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Cydevik.CardReader;
using Xunit;

// The tests run on the stand-in for the card reader (stubs/bbappapi.c), where a swipe is the file
// swipe.txt. They share its one reader, so they stay in this one class, which xunit runs one test at a time.
public class CardReaderTests : IDisposable {
	readonly CardReader m_reader = new CardReader();
	readonly BlockingCollection<string> m_swipes = new BlockingCollection<string>();
	readonly CardReaderCallbackFunc m_onSwipe;

	public CardReaderTests() {
		m_onSwipe = ( arg, data ) => m_swipes.Add( data );
	}

	public void Dispose() {
		m_reader.Close();
		File.Delete( "swipe.txt" );
	}

	static void Swipe( params string[] tracks ) {
		File.WriteAllLines( "swipe.tmp", tracks );
		File.Move( "swipe.tmp", "swipe.txt", true );
	}

	// The data of the next swipe that reaches m_onSwipe, or null when none does in time.
	string NextSwipe( int milliseconds = 5000 ) {
		m_swipes.TryTake( out string data, milliseconds );
		return data;
	}

	string OpenAndSwipe( params string[] tracks ) {
		Assert.True( m_reader.Open( 0 ) );
		m_reader.StartAsyncReadData( m_onSwipe, 0 );
		Swipe( tracks );
		return NextSwipe();
	}

	[Fact]
	public void OpenAndClose_HoldTheOneReader() {
		Assert.True( m_reader.Open( 0 ) );
		Assert.True( m_reader.IsOpened() );
		Assert.False( new CardReader().Open( 0 ) );

		m_reader.StartAsyncReadData( m_onSwipe, 0 );
		Assert.True( m_reader.Close() );
		Assert.False( m_reader.IsOpened() );
		uint tracks = 0;
		int size = 16;
		Assert.False( m_reader.GetReadTrack( ref tracks ) );
		Assert.False( m_reader.GetTrackData( 1, new StringBuilder( 16 ), ref size ) );
		Assert.False( m_reader.EnableTrackSound( 1, true ) );

		// Close stopped the read it found running, so a new one starts after reopening.
		Assert.Equal( "%A?", OpenAndSwipe( "%A?" ) );
	}

	[Fact]
	public void PlainRead_DeliversSwipesUntilStopped() {
		Assert.Equal( "%B1^X?;1=2?", OpenAndSwipe( "%B1^X?", ";1=2?" ) );
		Assert.Equal( 0u, m_reader.GetLastError() );

		m_reader.StopAsyncReadData();
		Swipe( "%C?" );
		Assert.Null( NextSwipe( 500 ) );
	}

	[Fact]
	public void TimedRead_StopsByItself() {
		Assert.True( m_reader.Open( 0 ) );
		m_reader.StartAsyncReadData( m_onSwipe, 0, 1500 );
		Swipe( "%A?" );
		Assert.Equal( "%A?", NextSwipe( 1000 ) );

		Thread.Sleep( 2000 );
		Swipe( "%B?" );
		Assert.Null( NextSwipe( 500 ) );
		File.Delete( "swipe.txt" );	// the swipe that no read took

		// A timeout of 0 stops the read at once, every time.
		for ( int i = 0; i < 20; i++ ) {
			m_reader.StartAsyncReadData( m_onSwipe, 0, 0 );
			Assert.True( SpinWait.SpinUntil( () => !m_reader.m_bThreadIsRunning, 1000 ) );
		}

		// A timed read stopped by the caller leaves no timer to stop the next read.
		m_reader.StartAsyncReadData( m_onSwipe, 0, 500 );
		m_reader.StopAsyncReadData();
		m_reader.StartAsyncReadData( m_onSwipe, 0 );
		Thread.Sleep( 1000 );
		Swipe( "%D?" );
		Assert.Equal( "%D?", NextSwipe() );
	}

	[Fact]
	public void GetReadTrack_GivesTheTracksOfTheLastSwipe() {
		OpenAndSwipe( "", ";1=2?", ";3?" );
		uint tracks = 0;
		Assert.True( m_reader.GetReadTrack( ref tracks ) );
		Assert.Equal( CardReader.TRACK2 | CardReader.TRACK3, tracks );
	}

	[Fact]
	public void GetTrackData_GivesATracksText_AndFailsForATrackNotRead() {
		OpenAndSwipe( "%B1^X?", ";1=2?" );
		StringBuilder text = new StringBuilder( 64 );
		int size = text.Capacity;
		Assert.True( m_reader.GetTrackData( 2, text, ref size ) );
		Assert.Equal( ";1=2?", text.ToString() );
		Assert.Equal( 5, size );

		size = text.Capacity;
		Assert.False( m_reader.GetTrackData( 3, text, ref size ) );
		Assert.NotEqual( 0u, m_reader.GetLastError() );
	}

	[Fact]
	public void RawRead_DecodesEachTracksBitsUntilStopped() {
		BlockingCollection<RawData> raws = new BlockingCollection<RawData>();
		Assert.True( m_reader.Open( 0 ) );
		m_reader.StartAsyncReadRawData( ( arg, data, raw ) => raws.Add( raw ), 0 );
		GC.Collect();
		GC.WaitForPendingFinalizers();

		Swipe( "%A?", ";1?", ";2?" );
		Assert.True( raws.TryTake( out RawData swiped, 5000 ) );
		Assert.Equal( "-Track 1 Length : 21\r\n101000110000111111100\r\n"
			+ "-Track 2 Length : 15\r\n110101000011111\r\n"
			+ "-Track 3 Length : 15\r\n110100100011111\r\n", swiped.ToString() );

		m_reader.StopAsyncReadRawData();
		Swipe( ";1?" );
		Assert.False( raws.TryTake( out swiped, 500 ) );
	}

	[Fact]
	public void EnableTrackSound_TakesTracksOneToThree() {
		Assert.True( m_reader.Open( 0 ) );
		Assert.True( m_reader.EnableTrackSound( 2, false ) );
		Assert.Equal( 0u, m_reader.GetLastError() );
		Assert.False( m_reader.EnableTrackSound( 9, true ) );
		Assert.NotEqual( 0u, m_reader.GetLastError() );
	}
}
