/*
 * Checks the consonant-length table loaded on demand from autophoneme.txt beside the assembly,
 * including the retry after an unreadable file, plus closing a wave reader, a stream position's
 * start and the debug log.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Mirebex.Cadencii;
using Xunit;

public unsafe class TableTests
{
	/// <summary>
	/// The C library's fopen gives CloseWaveReader a real native file to close.
	/// </summary>
	[DllImport("libc")]
	private static extern void* fopen(string path, string mode);

	[Fact]
	public void TheTableLoadsFromTheShippedFileAndAgainAfterRelease()
	{
		// After a release the next query loads the table again; the shipped file has eight lines
		// with index 1 holding "-", and indexes outside 0 to 7 read as unavailable with length 0.
		Module1.ReleaseAutoPhoneme();
		Assert.Equal(8, Module1.GetLengthCf());
		Assert.True(Module1.IsCfAvailable(0));
		Assert.Equal(62, Module1.GetConsonantLengthCf(0));
		Assert.Equal(48, Module1.GetConsonantLengthCf(7));
		Assert.False(Module1.IsCfAvailable(1));
		Assert.False(Module1.IsCfAvailable(-1) || Module1.IsCfAvailable(8));
		Assert.Equal((0, 0), (Module1.GetConsonantLengthCf(-1), Module1.GetConsonantLengthCf(8)));

		Module1.ReleaseAutoPhoneme();
		Assert.False(Module1.autoPhonemeLoaded);
		Assert.Equal(75, Module1.GetConsonantLengthCf(3));
		Assert.True(Module1.autoPhonemeLoaded);
	}

	[Fact]
	public void AnUnreadableTableStaysUnloadedAndIsTriedAgain()
	{
		string table = Path.Combine(Path.GetDirectoryName(typeof(Module1).Assembly.Location), "autophoneme.txt");
		Module1.ReleaseAutoPhoneme();
		// With the file gone, reading it throws an IOException, so LoadAutoPhoneme returns 0 and
		// leaves the table unloaded; the finally puts the file back so the last assert can load
		// it.
		File.Move(table, table + ".away");
		try
		{
			Assert.Equal(0, Module1.GetLengthCf());
			Assert.False(Module1.IsCfAvailable(0));
			Assert.Equal(0, Module1.GetConsonantLengthCf(0));
		}
		finally
		{
			File.Move(table + ".away", table);
		}
		Assert.Equal(8, Module1.GetLengthCf());
	}

	[Fact]
	public void ClosingAWaveReaderClosesItsStreamOnce()
	{
		wavereader reader = default;
		reader.open = 1;
		reader.stream.file = fopen(Path.GetTempFileName(), "w");
		Module1.CloseWaveReader(&reader);
		Assert.Equal(0, reader.open);
		Assert.True(reader.stream.file == null);
		// A second close on a reader already marked closed leaves it closed.
		Module1.CloseWaveReader(&reader);
		Assert.Equal(0, reader.open);
	}

	[Fact]
	public void AStreamPositionStartsAtItsOffset()
	{
		std.streampos position = new std.streampos { offset = 1, position = 99, state = 7 };
		Module1.InitializeStreamPosition(&position, 42);
		Assert.Equal((42, 0L, Module1.initialConversionState), (position.offset, position.position, position.state));
	}

	[Fact]
	public void PushLogWritesToTheLoggerWhenOneIsSet()
	{
		var output = new MemoryStream();
		debug.logger = new StreamWriter(output);
		debug.push_log("hello");
		// This writer has no AutoFlush, so it is flushed before reading; with logger null the
		// second message goes nowhere.
		debug.logger.Flush();
		debug.logger = null;
		debug.push_log("nobody listens");
		Assert.Equal("hello" + Environment.NewLine, new StreamReader(new MemoryStream(output.ToArray())).ReadToEnd());
	}
}
