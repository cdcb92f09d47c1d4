/*
 * Drives the module's start, unload, cleanup, default-domain reference counting, function-pointer
 * resolution and host callback against the static state Module1 keeps, so each test either puts
 * that state back or expects what earlier tests left in it. Exit entries are added by hand in the
 * encoded form the module stores, and Restart repeats the static constructor's three calls after
 * clearing the unload flag.
 */
using System;
using System.Reflection;
using System.Threading;
using Xunit;

public unsafe class ModuleTests
{
	private static int moduleExits;

	private static int appDomainExits;

	private static void ModuleExit() => moduleExits++;

	private static void AppDomainExit() => appDomainExits++;

	private static void FailingExit() => throw new InvalidOperationException("exit entry failed");

	// Registers an entry at the end of an exit list, encoded as the module keeps it.
	private static void AddExitEntry(ref void** end, delegate*<void> entry)
	{
		// The list's end is kept encoded: decode it to find the free slot, store the encoded entry
		// there, and re-encode the advanced end, so RunExitList, which decodes both ends and walks
		// back from the end, runs this entry first.
		void** slot = (void**)Module1._decode_pointer(end);
		*slot = Module1._encode_pointer((void*)entry);
		end = (void**)Module1._encode_pointer(slot + 1);
	}

	// Starts the module again in this domain, as its start does.
	private static void Restart()
	{
		Module1.ResetUnloadStarted();
		CrtImplementationDetails.LanguageSupport languageSupport;
		Module1.ConstructLanguageSupport(&languageSupport);
		Module1.Initialize(&languageSupport);
		Module1.DestructLanguageSupport(&languageSupport);
	}

	[Fact]
	public void TouchingTheModuleInitializesIt()
	{
		// Reading any static field runs the static constructor first, so the module has finished
		// its start before these asserts read it.
		Assert.Equal(1, Module1.moduleInitialized);
		Assert.True(Module1.initialized && Module1.perProcessInitialized && Module1.nativeInitialized && Module1.nativeInitializedByStart);
		Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
		Assert.Equal(new[] { CrtImplementationDetails.Progress.State.Completed, CrtImplementationDetails.Progress.State.Completed, CrtImplementationDetails.Progress.State.Completed, CrtImplementationDetails.Progress.State.Completed },
			new[] { Module1.vtablesState, Module1.nativeState, Module1.perProcessState, Module1.perAppDomainState });
		Assert.False(Module1.NeedsInitialization());
	}

	[Fact]
	public void UnloadRunsOnceAndTheLastDomainRunsTheExitLists()
	{
		moduleExits = appDomainExits = 0;
		AddExitEntry(ref Module1.__onexitend_m, &ModuleExit);
		AddExitEntry(ref Module1.__onexitend_app_domain, &AppDomainExit);
		// With the count raised by one, another domain is counted as still holding the module.
		Interlocked.Increment(ref Module1.domainCount);

		// Another domain still holds the module: only this domain's exit list runs.
		Module1.DomainUnload(null, EventArgs.Empty);
		// The second call runs nothing more, since unload runs only once until ResetUnloadStarted.
		Module1.DomainUnload(null, EventArgs.Empty);
		Assert.Equal((1, 0, 1), (appDomainExits, moduleExits, Module1.domainCount));
		Assert.True(Module1.perProcessInitialized);
		Assert.True(Module1.__onexitbegin_app_domain == null);

		Module1.ResetUnloadStarted();
		Module1.DomainUnload(null, EventArgs.Empty);
		Assert.Equal((1, 1, 0), (appDomainExits, moduleExits, Module1.domainCount));
		Assert.False(Module1.perProcessInitialized || Module1.nativeInitialized || Module1.nativeInitializedByStart);
		Assert.True(Module1.__onexitbegin_m == null);
		Assert.False(Module1.HasDefaultDomain());
		Assert.True(Module1.NeedsInitialization());

		// Restart is expected to bring the count back to 1 and initialize each part again.
		Restart();
		Assert.Equal(1, Module1.domainCount);
		Assert.True(Module1.perProcessInitialized && Module1.nativeInitialized && Module1.initialized);
		Assert.Equal(2, Module1.defaultDomainReferences);
	}

	[Fact]
	public void LoadFailuresEndInTheModuleLoadException()
	{
		var cause = new InvalidOperationException("cause");
		var loadFailure = Assert.Throws<CrtImplementationDetails.ModuleLoadException>(() => Module1.ThrowModuleLoadException("The C++ module failed to load.\n", cause));
		Assert.Equal("The C++ module failed to load.\n", loadFailure.Message);
		Assert.Same(cause, loadFailure.InnerException);

		// Cleanup after a failed load runs the exit list; when that fails too, the cause is kept.
		AddExitEntry(ref Module1.__onexitend_app_domain, &FailingExit);
		Interlocked.Increment(ref Module1.domainCount);
		var cleanupFailure = Assert.Throws<CrtImplementationDetails.ModuleLoadException>(() => Module1.Cleanup(null, cause));
		// The failing entry stops RunExitList before it clears the list, so setting end back to
		// begin empties it and later unloads do not call FailingExit again.
		Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
		Assert.Same(cause, cleanupFailure.InnerException);
		Assert.Contains("exit entry failed", cleanupFailure.Message);
		Assert.Equal(1, Module1.domainCount);
	}

	[Fact]
	public void DefaultDomainReferencesPairUpAndTheLastFreesTheHandle()
	{
		// The reference count is shared by all tests, so it is read first and restored at the end.
		int references = Module1.defaultDomainReferences;
		Assert.True(Module1.EnsureDefaultDomain());
		Assert.Equal(references + 1, Module1.defaultDomainReferences);
		for (int n = 0; n < references; n++)
		{
			// Releasing the original references still leaves the one just added; releasing that
			// last one frees the handle.
			Module1.ReleaseDefaultDomainReference();
		}
		Assert.True(Module1.HasDefaultDomain());
		Module1.ReleaseDefaultDomainReference();
		Assert.False(Module1.HasDefaultDomain());
		Assert.Null(Module1.GetDefaultDomainHandle());
		for (int n = 0; n < references; n++)
		{
			Module1.EnsureDefaultDomain();
		}
		Assert.Equal(references, Module1.defaultDomainReferences);
	}

	[Fact]
	public void AMethodTokenResolvesToAPointerThatCallsIt()
	{
		// The method's metadata token is passed in a function-pointer type, and the resolved
		// pointer must call GetLengthCf itself.
		int token = typeof(Module1).GetMethod(nameof(Module1.GetLengthCf), BindingFlags.Static | BindingFlags.NonPublic).MetadataToken;
		var pointer = Module1.ResolveFunctionPointer((delegate*<void*>)token);
		Assert.Equal(Module1.GetLengthCf(), ((delegate*<int>)pointer)());
	}

	[Fact]
	public void AudioMasterAnswersTheHostVersionOnly()
	{
		// Opcode 1 answers 2400 and opcode 2 answers 0.
		Assert.Equal(2400, Module1.AudioMaster(null, 1, 0, 0, null, 0f));
		Assert.Equal(0, Module1.AudioMaster(null, 2, 0, 0, null, 0f));
	}
}
