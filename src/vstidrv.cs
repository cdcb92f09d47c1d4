/*
 * Module1 handles startup and shutdown bookkeeping for a mixed managed and native module, and
 * exposes the native entry points that the audio driver code calls. Initialize counts this domain
 * in domainCount, records a message in a GC handle for each phase, and on failure reports the last
 * message stored in that handle. DomainUnload and ExitCallback run on unload or process exit, and
 * the last domain to leave uninitializes the default domain. The default domain handle is
 * reference-counted through EnsureDefaultDomain and ReleaseDefaultDomainReference, and the two
 * exit lists are allocated against it. The rest forwards audio buffers to AppendToWaveOut, answers
 * host opcodes in AudioMaster, and queries a phoneme table that is loaded lazily.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;
using System.Threading;

#pragma warning disable 1595, 1574, 1591

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps each of these static value fields at one address for the life of
	/// the domain, so native code can hold pointers to them. unloadStarted is set to 1 by the first
	/// DomainUnload call that gets past its guard, and only ResetUnloadStarted sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int unloadStarted;

	/// <summary>
	/// The Progress.State fields follow each initialization phase, and the matching Reset methods
	/// set them back to Idle.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State vtablesState;

	[FixedAddressValueType]
	internal static bool initialized;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State nativeState;

	/// <summary>
	/// DomainUnload does nothing while this is 0, so shutdown work happens only after the module is
	/// marked initialized.
	/// </summary>
	[FixedAddressValueType]
	internal static int moduleInitialized;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State perAppDomainState;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State perProcessState;

	/// <summary>
	/// This is the per-domain exit list: __onexitbegin_app_domain and __onexitend_app_domain hold
	/// pointers that were passed through _encode_pointer, and __exit_list_size_app_domain is the
	/// capacity set by _initatexit_app_domain.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal unsafe static void** __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal unsafe static void** __onexitend_app_domain;

	/// <summary>
	/// This holds the raw value of a GCHandle. Null means there is no default domain handle yet,
	/// and GetDefaultDomainHandle tests exactly that.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* defaultDomainHandle;

	/// <summary>
	/// This counts how many users of defaultDomainHandle are still outstanding.
	/// AddDefaultDomainReference raises it and ReleaseDefaultDomainReference lowers it.
	/// </summary>
	[FixedAddressValueType]
	internal static int defaultDomainReferences;

	/// <summary>
	/// The extern declarations below are native entry points called directly from this class. Among
	/// them are CRT start and exit helpers, allocators, pointer encoding, and the Windows waveOut,
	/// joystick and MCI functions.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public extern static unsafe void* _getFiberPtrId();

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static void _amsg_exit(int p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public extern static void __security_init_cookie();

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static void Sleep(uint p0);

	/// <summary>
	/// Always throws, so callers never continue past it. The message is normally the phase text
	/// read from the GC handle.
	/// </summary>
	public static void ThrowModuleLoadException(string message, Exception innerException)
	{
		throw new CrtImplementationDetails.ModuleLoadException(message, innerException);
	}

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public extern static void gc(string p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public extern static void gd();

	public static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		// The message shown is the cleanup failure, while innerException keeps the load failure
		// that started the cleanup.
		throw new CrtImplementationDetails.ModuleLoadException("The C++ module failed to load, and its cleanup failed too: " + nestedException.Message, innerException);
	}

	/// <summary>
	/// The same handler is attached to both DomainUnload and ProcessExit, so it can be raised
	/// twice. DomainUnload's unloadStarted exchange makes sure only the first of those calls does
	/// any work.
	/// </summary>
	public static void RegisterModuleUninitializer(EventHandler handler)
	{
		AppDomain.CurrentDomain.DomainUnload += handler;
		AppDomain.CurrentDomain.ProcessExit += handler;
	}

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public extern static void _cexit();

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static void terminate();

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe void* @new(uint p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public extern static unsafe void delete(void* p0);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe void gh(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public extern static unsafe void* _encode_pointer(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static unsafe void* _decode_pointer(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public extern static unsafe void* _encoded_null();

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public extern static unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public extern static unsafe void* malloc(uint p0);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static unsafe void free(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	public extern static unsafe HINSTANCE__* LoadLibraryExW(char* p0, void* p1, uint p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe void* gi(uint p0);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe int mciGetErrorStringW(uint p0, char* p1, uint p2);

	/// <summary>
	/// The waveOut functions return a uint result code and take the device handle that waveOutOpen
	/// writes through its HWAVEOUT__** argument.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe uint waveOutClose(HWAVEOUT__* p0);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe uint waveOutWrite(HWAVEOUT__* p0, wavehdr_tag* p1, uint p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	public extern static unsafe uint waveOutGetPosition(HWAVEOUT__* p0, mmtime_tag* p1, uint p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	public extern static unsafe uint waveOutReset(HWAVEOUT__* p0);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static unsafe uint waveOutUnprepareHeader(HWAVEOUT__* p0, wavehdr_tag* p1, uint p2);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe void* calloc(uint p0, uint p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe uint waveOutOpen(HWAVEOUT__** p0, uint p1, tWAVEFORMATEX* p2, uint p3, uint p4, uint p5);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static unsafe uint waveOutPrepareHeader(HWAVEOUT__* p0, wavehdr_tag* p1, uint p2);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe void gj(std.ifstream* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	public extern static unsafe std.istream* gk(std.istream* p0, sbyte* p1, int p2);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe int gl(std.istream* p0);

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static unsafe std.istream* gm(std.istream* p0, std.streampos p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static unsafe std.ifstream* gn(std.ifstream* p0, int p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	public extern static unsafe void go(std.ifstream* p0, char* p1, int p2, int p3);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	public extern static unsafe void gp(std.ifstream* p0);

	/// <summary>
	/// The joystick queries take a device index as their first argument and fill the caller's
	/// struct.
	/// </summary>
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static unsafe uint joyGetPosEx(uint p0, joyinfoex_tag* p1);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static uint joyGetNumDevs();

	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public extern static unsafe uint joyGetPos(uint p0, joyinfo_tag* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("x.x", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	public extern static unsafe uint joyGetDevCapsW(uint p0, tagJOYCAPSW* p1, uint p2);

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CheckDllMainReason()
	{
		// Returns true when no dllmain reason has been given or a vcclrit reason has. Otherwise it
		// is true only when the dllmain reason is neither 0 nor 1.
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
	}

	internal unsafe static int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		return (HasPerProcess() && !perProcessInitialized) || (HasNative() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	/// <summary>
	/// These Reset methods put the shared flags and states back to their starting values: 0, false
	/// or Idle.
	/// </summary>
	internal static void ResetModuleInitialized()
	{
		moduleInitialized = 0;
	}

	internal static void ResetUnloadStarted()
	{
		unloadStarted = 0;
	}

	internal static void ResetInitialized()
	{
		initialized = false;
	}

	internal static void ResetPerAppDomainState()
	{
		perAppDomainState = CrtImplementationDetails.Progress.State.Idle;
	}

	internal static void ResetNativeState()
	{
		nativeState = CrtImplementationDetails.Progress.State.Idle;
	}

	internal static void ResetPerProcessState()
	{
		perProcessState = CrtImplementationDetails.Progress.State.Idle;
	}

	internal static void ResetVtablesState()
	{
		vtablesState = CrtImplementationDetails.Progress.State.Idle;
	}

	internal unsafe static void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* s)
	{
		// Setting the message first means that if InitializeNativeAndPerProcess throws, the text
		// read back by GetHandleTarget names the default appdomain step.
		SetHandleTarget((gcroot*)s, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeNativeAndPerProcess();
	}

	[DebuggerStepThrough]
	internal unsafe static void RegisterForUnloadEvents(CrtImplementationDetails.LanguageSupport* s)
	{
		// The handle message is replaced before registration for the same reason: a failure
		// reported later names this step.
		SetHandleTarget((gcroot*)s, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(DomainUnload));
	}

	internal static void InvokeAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// The cookie is ignored and the result is always 0. perProcessInitialized is cleared right
	/// after _exit_callback returns.
	/// </summary>
	internal unsafe static int ExitCallback(void* cookie)
	{
		_exit_callback();
		perProcessInitialized = false;
		// _cexit runs only when nativeInitializedByStart is set. Clearing nativeInitializedByStart and the startup state afterwards keeps a
		// second exit callback from running it again.
		if (nativeInitializedByStart)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			nativeInitializedByStart = false;
		}
		// perProcessInitialized and nativeInitialized are both read by NeedsInitialization, so clearing them here changes what it
		// reports afterwards.
		nativeInitialized = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// Both conditions must hold. moduleInitialized must be nonzero, and this call must be the
		// one that changes unloadStarted from 0 to 1. Every later call, including the second event
		// raised for the same handler, returns at once.
		if (moduleInitialized != 0 && Interlocked.Exchange(ref unloadStarted, 1) == 0)
		{
			// Only the caller whose decrement brings domainCount to zero runs UninitializeDefaultDomain. Earlier callers only run
			// the app exit callbacks.
			bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
			_app_exit_callback();
			if (lastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void Cleanup(CrtImplementationDetails.LanguageSupport* s, Exception innerException)
	{
		try
		{
			bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
			InvokeAppExitCallback();
			if (lastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception ex)
		{
			// An exception thrown during cleanup is passed to ThrowNestedModuleLoadException together with the load failure,
			// so the original cause is kept.
			ThrowNestedModuleLoadException(innerException, ex);
		}
	}

	/// <summary>
	/// The increment of domainCount and the setting of counted sit in a finally block inside a constrained
	/// region, so a thread abort cannot split them. The catch then calls Cleanup, and so undoes the
	/// increment, only when the increment really happened.
	/// </summary>
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void Initialize(CrtImplementationDetails.LanguageSupport* s)
	{
		bool counted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// The message stored here is what the catch block reports through ThrowModuleLoadException if any later step
			// throws. Each phase overwrites it first, so a failure names the phase it happened in.
			SetHandleTarget((gcroot*)s, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref domainCount);
				counted = true;
			}
			InitializePhases(s);
		}
		catch (Exception ex)
		{
			if (counted)
			{
				Cleanup(s, ex);
			}
			ThrowModuleLoadException(GetHandleTarget((gcroot*)s), ex);
		}
	}

	internal unsafe static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* s)
	{
		AllocateHandle((gcroot*)s);
		return s;
	}

	internal unsafe static void DestructLanguageSupport(CrtImplementationDetails.LanguageSupport* s)
	{
		FreeHandle((gcroot*)s);
	}

	[DebuggerStepThrough]
	internal unsafe static gcroot* AllocateHandle(gcroot* s)
	{
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(int*)s = value.ToInt32();
		return s;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeHandle(gcroot* s)
	{
		IntPtr pointer = new IntPtr(*(int*)s);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(int*)s = 0;
	}

	[DebuggerStepThrough]
	internal unsafe static gcroot* SetHandleTarget(gcroot* s, string value)
	{
		IntPtr pointer = new IntPtr(*(int*)s);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return s;
	}

	internal unsafe static string GetHandleTarget(gcroot* s)
	{
		IntPtr pointer = new IntPtr(*(int*)s);
		GCHandle handle = (GCHandle)pointer;
		return (string)handle.Target;
	}

	[DebuggerStepThrough]
	internal unsafe static ValueType GetDefaultDomainHandle()
	{
		if (defaultDomainHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(defaultDomainHandle));
		}
		return null;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasDefaultDomain()
	{
		return GetDefaultDomainHandle() != null;
	}

	[DebuggerStepThrough]
	internal unsafe static void AddDefaultDomainReference()
	{
		// The count restarts only when a new handle is allocated. For example, with no handle:
		// allocate, set the count to 0, then increment it to 1. With a handle and a count of 2,
		// the count simply becomes 3.
		if (!HasDefaultDomain())
		{
			defaultDomainHandle = null;
			AllocateDefaultDomainHandle(new object());
			defaultDomainReferences = 0;
		}
		defaultDomainReferences = defaultDomainReferences + 1;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureDefaultDomain()
	{
		AddDefaultDomainReference();
		return HasDefaultDomain();
	}

	[DebuggerStepThrough]
	internal static void ReleaseDefaultDomainReference()
	{
		// FreeDefaultDomainHandle runs only when the count drops to zero, so every EnsureDefaultDomain call must be
		// matched by exactly one release.
		defaultDomainReferences = defaultDomainReferences - 1;
		if (defaultDomainReferences == 0)
		{
			FreeDefaultDomainHandle();
		}
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (EnsureDefaultDomain())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			// Only the encoded form of the block's address is stored in __onexitbegin_m. Anything
			// that reads it has to decode it with _decode_pointer.
			__onexitbegin_m = (void**)_encode_pointer(intPtr.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (EnsureDefaultDomain())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (void**)_encode_pointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// The cast uses the token's value as an int, so the pointer must actually carry a token of
		// a method defined in this module.
		RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
		IntPtr functionPointer = methodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	/// <summary>
	/// This is the callback handed to the effect: effect, index, value, ptr and opt are ignored.
	/// Opcode 1 gets 2400, and every other opcode gets 0.
	/// </summary>
	internal unsafe static int AudioMaster(AEffect* effect, int opcode, int index, int value, void* ptr, float opt)
	{
		int result = 0;
		if (opcode == 1)
		{
			result = 2400;
		}
		return result;
	}

	/// <summary>
	/// Forwards the native notification to vstidrv.InvokeFirstBufferWrittenEvent, so managed
	/// listeners hear about it.
	/// </summary>
	internal static void first_buffer_written_callback()
	{
		Mirebex.Cadencii.vstidrv.InvokeFirstBufferWrittenEvent();
	}

	internal static void SetErrorSamples(int error_samples)
	{
		// Stores the count in errorSamples. This method does nothing else with it.
		errorSamples = error_samples;
	}

	internal unsafe static void AppendBuffer(float** data, uint length, double amp_left, double amp_right)
	{
		// Passes false as the final flag, so the buffer is appended as ordinary data.
		AppendToWaveOut(data, length, amp_left, amp_right, false);
	}

	internal unsafe static void AppendFinal(double amp_left, double amp_right)
	{
		// Signals the end of output through the same path, with no data, a length of 0 and the
		// final flag set to true. Only the amplitudes are passed through.
		AppendToWaveOut(null, 0u, amp_left, amp_right, true);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ValidateExceedingCallback()
	{
		// Reports the current pastEnd flag without changing it.
		return pastEnd;
	}

	internal unsafe static void CloseWaveReader(wavereader* s)
	{
		// open acts as a guard. It is cleared after gp runs on the stream, so a second call does
		// nothing.
		if (s->open != 0)
		{
			gp(&s->stream);
			s->open = 0;
		}
	}

	internal unsafe static std.streampos* InitializeStreamPosition(std.streampos* s, int _Off)
	{
		// Sets the offset to _Off, the position to 0, and the conversion state to
		// initialConversionState, then returns the same pointer so it can be used inline.
		s->offset = _Off;
		s->position = 0L;
		s->state = initialConversionState;
		return s;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsCfAvailable(int index)
	{
		// The table is loaded lazily by LoadAutoPhoneme on the first query.
		if (!autoPhonemeLoaded)
		{
			LoadAutoPhoneme();
		}
		// The index must lie in [0, autoPhonemeCount). For example, with autoPhonemeCount = 5, index 5 gives false without
		// reading autoPhonemeAvailable.
		return autoPhonemeCount != 0 && index >= 0 && autoPhonemeCount > index && autoPhonemeAvailable[index] != 0;
	}

	internal unsafe static int GetConsonantLengthCf(int index)
	{
		if (!autoPhonemeLoaded)
		{
			LoadAutoPhoneme();
		}
		// This is a two-level lookup. The int at autoPhonemeSlots + index*4 selects a slot in autoPhonemeLengths, and the int in
		// that slot is returned. For example, if index 2 reads 7 from autoPhonemeSlots + 8, the result is the
		// int at autoPhonemeLengths + 28. An index out of range gives 0.
		return (autoPhonemeCount != 0 && index >= 0 && autoPhonemeCount > index) ? autoPhonemeLengths[autoPhonemeSlots[index]] : 0;
	}

	internal unsafe static void ReleaseAutoPhoneme()
	{
		// Freeing only happens when the table is loaded. Clearing autoPhonemeLoaded and autoPhonemeCount makes the next query
		// reload it through LoadAutoPhoneme.
		if (autoPhonemeLoaded)
		{
			gh(autoPhonemeLengths);
			gh(autoPhonemeAvailable);
			gh(autoPhonemeSlots);
			autoPhonemeLoaded = false;
			autoPhonemeCount = 0u;
		}
	}

	internal static int GetLengthCf()
	{
		// When the table is not loaded yet, the value returned by LoadAutoPhoneme is passed straight through.
		return (!autoPhonemeLoaded) ? LoadAutoPhoneme() : (int)autoPhonemeCount;
	}
}
namespace Mirebex.Cadencii
{
	/// <summary>
	/// debug holds a shared log writer. Logging is off until code assigns logger.
	/// </summary>
	internal class debug
	{
		public static StreamWriter logger;

		public static void push_log(string s)
		{
			// Lines are dropped while logger is null. Nothing here flushes or closes the writer,
			// so whoever assigns it also owns its lifetime.
			if (logger != null)
			{
				logger.WriteLine(s);
			}
		}
	}
}
#pragma warning restore 1595, 1574, 1591
