using System;
using System.IO;
using System.Runtime.InteropServices;

internal partial class Module1
{
	// No dllmain or vcclrit reason has been given yet.
	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static uint __native_vcclrit_reason = uint.MaxValue;

	internal static __enative_startup_state __native_startup_state;

	internal static bool perProcessInitialized;

	internal static bool nativeInitialized;

	// This module's start initialized the native part, so ExitCallback runs _cexit.
	internal static bool nativeInitializedByStart;

	// The number of domains the module is loaded in.
	internal static int domainCount;

	// The module's exit list: its size, and its encoded begin and end.
	internal static uint __exit_list_size;

	internal unsafe static void** __onexitbegin_m;

	internal unsafe static void** __onexitend_m;

	// Frames still to drop at the stream's start.
	internal static int errorSamples;

	// The stream has run past its end.
	internal static bool pastEnd;

	// The initial conversion state of a stream position.
	internal static int initialConversionState;

	// The consonant-length table: each distinct length once, each entry's slot in those lengths,
	// the number of entries, a byte an entry telling whether it has a length, and whether the
	// table is loaded.
	internal unsafe static int* autoPhonemeLengths;

	internal unsafe static int* autoPhonemeSlots;

	internal static uint autoPhonemeCount;

	internal unsafe static byte* autoPhonemeAvailable;

	internal static bool autoPhonemeLoaded;

	// The wave-out stream that AppendToWaveOut feeds: a ring of headers over blocks of 16-bit
	// stereo frames.
	internal const int WaveBlockFrames = 4096;

	internal const int WaveBlockCount = 4;

	internal unsafe static HWAVEOUT__* waveOut;

	internal unsafe static wavehdr_tag* waveHeaders;

	internal unsafe static short* waveBlocks;

	internal static int waveBlock;

	internal static int waveBlockFill;

	internal static bool firstBufferDue;

	unsafe static Module1()
	{
		CrtImplementationDetails.LanguageSupport languageSupport;
		ConstructLanguageSupport(&languageSupport);
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			DestructLanguageSupport(&languageSupport);
		}
	}

	// The module has a per-process part.
	internal static bool HasPerProcess()
	{
		return true;
	}

	// The module has a native part.
	internal static bool HasNative()
	{
		return true;
	}

	internal static void InitializeNativeAndPerProcess()
	{
		if (HasNative() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized)
		{
			nativeState = CrtImplementationDetails.Progress.State.Started;
			__native_startup_state = __enative_startup_state.__initializing;
			// The module has no native initializers to run.
			__native_startup_state = __enative_startup_state.__initialized;
			nativeInitialized = true;
			nativeInitializedByStart = true;
			nativeState = CrtImplementationDetails.Progress.State.Completed;
		}
		if (HasPerProcess() && !perProcessInitialized)
		{
			perProcessState = CrtImplementationDetails.Progress.State.Started;
			_initatexit_m();
			perProcessInitialized = true;
			perProcessState = CrtImplementationDetails.Progress.State.Completed;
		}
	}

	internal unsafe static void InitializePhases(CrtImplementationDetails.LanguageSupport* s)
	{
		SetHandleTarget((gcroot*)s, "The C++ module failed to load during vtable initialization.\n");
		vtablesState = CrtImplementationDetails.Progress.State.Started;
		// The module has no native vtables to fix up.
		vtablesState = CrtImplementationDetails.Progress.State.Completed;
		if (NeedsInitialization())
		{
			InitializeDefaultDomain(s);
		}
		SetHandleTarget((gcroot*)s, "The C++ module failed to load during appdomain initialization.\n");
		perAppDomainState = CrtImplementationDetails.Progress.State.Started;
		_initatexit_app_domain();
		initialized = true;
		perAppDomainState = CrtImplementationDetails.Progress.State.Completed;
		RegisterForUnloadEvents(s);
		moduleInitialized = 1;
	}

	internal unsafe static void _exit_callback()
	{
		RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size);
	}

	internal unsafe static void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
	}

	// Runs an exit list's entries last to first, frees it and drops its default domain reference.
	internal unsafe static void RunExitList(ref void** begin, ref void** end, ref uint size)
	{
		if (begin != null)
		{
			void** first = (void**)_decode_pointer(begin);
			for (void** entry = (void**)_decode_pointer(end); --entry >= first;)
			{
				((delegate*<void>)_decode_pointer(*entry))();
			}
			Marshal.FreeHGlobal((IntPtr)first);
			begin = null;
			end = null;
			size = 0u;
			ReleaseDefaultDomainReference();
		}
	}

	internal unsafe static void UninitializeDefaultDomain()
	{
		ExitCallback(null);
	}

	internal unsafe static void AllocateDefaultDomainHandle(object obj)
	{
		defaultDomainHandle = GCHandle.ToIntPtr(GCHandle.Alloc(obj)).ToPointer();
	}

	internal unsafe static void FreeDefaultDomainHandle()
	{
		GCHandle.FromIntPtr(new IntPtr(defaultDomainHandle)).Free();
		defaultDomainHandle = null;
	}

	internal unsafe static void AppendToWaveOut(float** data, uint length, double amp_left, double amp_right, bool last)
	{
		if (waveOut == null)
		{
			tWAVEFORMATEX format = default;
			format.wFormatTag = 1;
			format.nChannels = 2;
			format.nSamplesPerSec = 44100u;
			format.nAvgBytesPerSec = 44100u * 4u;
			format.nBlockAlign = 4;
			format.wBitsPerSample = 16;
			HWAVEOUT__* device;
			// WAVE_MAPPER, with no callback (CALLBACK_NULL).
			if (waveOutOpen(&device, uint.MaxValue, &format, 0u, 0u, 0u) != 0)
			{
				return;
			}
			waveOut = device;
			waveHeaders = (wavehdr_tag*)Marshal.AllocHGlobal(sizeof(wavehdr_tag) * WaveBlockCount);
			waveBlocks = (short*)Marshal.AllocHGlobal(WaveBlockFrames * 4 * WaveBlockCount);
			for (int n = 0; n < WaveBlockCount; n++)
			{
				waveHeaders[n] = default;
			}
			waveBlock = 0;
			waveBlockFill = 0;
			pastEnd = false;
			firstBufferDue = true;
		}
		for (uint n = 0u; n < length; n++)
		{
			if (errorSamples > 0)
			{
				errorSamples--;
				continue;
			}
			short* frame = waveBlocks + (waveBlock * WaveBlockFrames + waveBlockFill) * 2;
			frame[0] = ToWaveSample(data[0][n] * amp_left);
			frame[1] = ToWaveSample(data[1][n] * amp_right);
			if (++waveBlockFill == WaveBlockFrames)
			{
				WriteWaveBlock();
			}
		}
		if (last)
		{
			if (waveBlockFill > 0)
			{
				WriteWaveBlock();
			}
			for (int n = 0; n < WaveBlockCount; n++)
			{
				ReleaseWaveHeader(waveHeaders + n);
			}
			waveOutClose(waveOut);
			Marshal.FreeHGlobal((IntPtr)waveHeaders);
			Marshal.FreeHGlobal((IntPtr)waveBlocks);
			waveOut = null;
			pastEnd = true;
		}
	}

	internal static short ToWaveSample(double value)
	{
		return (short)(Math.Max(-1.0, Math.Min(1.0, value)) * 32767.0);
	}

	internal unsafe static void WriteWaveBlock()
	{
		wavehdr_tag* header = waveHeaders + waveBlock;
		header->lpData = (sbyte*)(waveBlocks + waveBlock * WaveBlockFrames * 2);
		header->dwBufferLength = (uint)(waveBlockFill * 4);
		header->dwFlags = 0u;
		waveOutPrepareHeader(waveOut, header, (uint)sizeof(wavehdr_tag));
		waveOutWrite(waveOut, header, (uint)sizeof(wavehdr_tag));
		if (firstBufferDue)
		{
			firstBufferDue = false;
			first_buffer_written_callback();
		}
		waveBlock = (waveBlock + 1) % WaveBlockCount;
		waveBlockFill = 0;
		// The next block is filled only once the device is done with it.
		ReleaseWaveHeader(waveHeaders + waveBlock);
	}

	// Waits until the device is done with a prepared header (WHDR_DONE), then unprepares it.
	internal unsafe static void ReleaseWaveHeader(wavehdr_tag* header)
	{
		if ((header->dwFlags & 2u) != 0)
		{
			while ((header->dwFlags & 1u) == 0)
			{
				Sleep(1u);
			}
			waveOutUnprepareHeader(waveOut, header, (uint)sizeof(wavehdr_tag));
		}
	}

	// Loads the consonant-length table from autophoneme.txt beside the library: a line an index,
	// holding a length, or "-" where the index has none. Returns the number of entries, or 0 when
	// the file can't be read.
	internal unsafe static int LoadAutoPhoneme()
	{
		string[] lines;
		try
		{
			lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(Module1).Assembly.Location), "autophoneme.txt"));
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			return 0;
		}
		int count = lines.Length;
		autoPhonemeAvailable = (byte*)@new((uint)count);
		autoPhonemeSlots = (int*)@new((uint)count * 4u);
		autoPhonemeLengths = (int*)@new((uint)count * 4u);
		int slots = 0;
		for (int index = 0; index < count; index++)
		{
			string line = lines[index].Trim();
			autoPhonemeAvailable[index] = (byte)((line != "-") ? 1 : 0);
			int length = (line != "-") ? int.Parse(line) : 0;
			int slot = 0;
			while (slot < slots && autoPhonemeLengths[slot] != length)
			{
				slot++;
			}
			if (slot == slots)
			{
				autoPhonemeLengths[slots++] = length;
			}
			autoPhonemeSlots[index] = slot;
		}
		autoPhonemeCount = (uint)count;
		autoPhonemeLoaded = true;
		return count;
	}
}
