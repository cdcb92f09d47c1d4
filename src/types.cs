using System;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
	internal class Progress
	{
		internal enum State
		{
			Idle,
			Started,
			Completed
		}
	}

	/// <summary>Lives on the stack of the module's start; its first four bytes hold the handle of the failure message.</summary>
	internal struct LanguageSupport
	{
		internal gcroot message;
	}

	internal class ThisModule
	{
	}

	/// <summary>Thrown when the module fails to load.</summary>
	internal class ModuleLoadException : Exception
	{
		internal ModuleLoadException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}

namespace std
{
	internal struct istream
	{
	}

	/// <summary>A stream position.</summary>
	internal struct streampos
	{
		internal int offset;

		internal long position;

		internal int state;
	}

	/// <summary>A file stream: the native file it has open, or null.</summary>
	internal unsafe struct ifstream
	{
		internal void* file;
	}
}

namespace Mirebex.Cadencii
{
	internal class vstidrv
	{
		public static event EventHandler FirstBufferWrittenEvent;

		public static void InvokeFirstBufferWrittenEvent()
		{
			FirstBufferWrittenEvent?.Invoke(null, EventArgs.Empty);
		}
	}
}

/// <summary>The cell that holds a GC handle to a string, as AllocateHandle writes it.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct gcroot
{
}

internal enum __enative_startup_state
{
	__uninitialized,
	__initializing,
	__initialized
}

[StructLayout(LayoutKind.Explicit)]
internal struct wavereader
{
	[FieldOffset(8)]
	internal byte open;

	[FieldOffset(12)]
	internal std.ifstream stream;
}

internal struct HWAVEOUT__
{
}

internal struct tWAVEFORMATEX
{
	internal ushort wFormatTag;

	internal ushort nChannels;

	internal uint nSamplesPerSec;

	internal uint nAvgBytesPerSec;

	internal ushort nBlockAlign;

	internal ushort wBitsPerSample;

	internal ushort cbSize;
}

internal unsafe struct wavehdr_tag
{
	internal sbyte* lpData;

	internal uint dwBufferLength;

	internal uint dwBytesRecorded;

	internal void* dwUser;

	internal uint dwFlags;

	internal uint dwLoops;

	internal wavehdr_tag* lpNext;

	internal void* reserved;
}

internal struct AEffect
{
}

internal struct HINSTANCE__
{
}

internal struct mmtime_tag
{
}

internal struct joyinfoex_tag
{
}

internal struct joyinfo_tag
{
}

internal struct tagJOYCAPSW
{
}

internal struct _EXCEPTION_POINTERS
{
}
