using System;
using System.IO;
using Mirebex.Cadencii;

// Uses the library as a caller would: the module's start, the host callback, a tone streamed to
// the wave-out device, and the consonant-length table through the debug log.
internal static class Program
{
	private unsafe static void Main()
	{
		Console.WriteLine("module initialized: {0}, appdomain initialized: {1}, default domain references: {2}",
			Module1.moduleInitialized, Module1.initialized, Module1.defaultDomainReferences);
		Console.WriteLine("states: vtables {0}, native {1}, per-process {2}, per-appdomain {3}",
			Module1.vtablesState, Module1.nativeState, Module1.perProcessState, Module1.perAppDomainState);
		Console.WriteLine("host version (AudioMaster opcode 1): {0}", Module1.AudioMaster(null, 1, 0, 0, null, 0f));

		// Half a second of a 440 Hz tone, its first 100 frames dropped, in blocks of 1000 frames.
		string waveOut = Environment.GetEnvironmentVariable("VSTIDRV_WAVE_OUT");
		vstidrv.FirstBufferWrittenEvent += (sender, e) => Console.WriteLine("first buffer written");
		Module1.SetErrorSamples(100);
		float[] left = new float[1000], right = new float[1000];
		fixed (float* l = left, r = right)
		{
			float** data = stackalloc float*[2] { l, r };
			for (int block = 0; block < 22; block++)
			{
				for (int i = 0; i < 1000; i++)
				{
					left[i] = right[i] = (float)Math.Sin(2 * Math.PI * 440 * (block * 1000 + i) / 44100.0);
				}
				Module1.AppendBuffer(data, 1000u, 0.5, 0.25);
			}
		}
		Console.WriteLine("past the end before AppendFinal: {0}", Module1.ValidateExceedingCallback());
		Module1.AppendFinal(0.5, 0.25);
		Console.WriteLine("past the end after AppendFinal: {0}", Module1.ValidateExceedingCallback());
		Console.WriteLine(waveOut == null ? "VSTIDRV_WAVE_OUT is not set: the device kept nothing"
			: "frames the device got in " + waveOut + ": " + new FileInfo(waveOut).Length / 4);

		debug.logger = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
		debug.push_log("consonant-length table: " + Module1.GetLengthCf() + " entries");
		for (int index = 0; index < Module1.GetLengthCf(); index++)
		{
			debug.push_log(index + ": " + (Module1.IsCfAvailable(index) ? Module1.GetConsonantLengthCf(index).ToString() : "-"));
		}
		Module1.ReleaseAutoPhoneme();
	}
}
