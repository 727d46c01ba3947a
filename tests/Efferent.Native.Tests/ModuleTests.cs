/*
 * Exercises Module1's start-up, unload, lock reference count, at-exit lists and handle helpers
 * directly through unsafe and function pointers, then checks the static fields each call leaves
 * behind. Those fields are process-wide, so the assembly attribute turns off parallel test runs.
 * Each test reads any value it will disturb and writes it back at the end, so later tests see the
 * state start-up left. The Initialize helper wraps Module1.Initialize between construction and
 * destruction of a stack LanguageSupport, and two tests call it to drive a failing or a repeated
 * start-up.
 */
using CrtImplementationDetails;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Efferent.Native.Tests;

// Module1's start-up state is process-wide: each test puts back what it changes.
public unsafe class ModuleTests
{
	/// <summary>
	/// Records which of First and Second ran, in call order, so a test can see the order in which
	/// an exit list invokes them; it is static, so the test clears it before use.
	/// </summary>
	static readonly List<int> calls = new();
	static void First() => calls.Add(1);
	static void Second() => calls.Add(2);

	/// <summary>
	/// The destroy call sits in finally so it runs on the throwing path as well as the normal one,
	/// because one test expects Initialize to throw.
	/// </summary>
	static void Initialize()
	{
		LanguageSupport support;
		Module1.ConstructLanguageSupport(&support);
		try { Module1.Initialize(&support); }
		finally { Module1.DestroyLanguageSupport(&support); }
	}

	/// <summary>
	/// Calls nothing itself: it reads the state left by the start-up that already ran for the
	/// process, where all four progress fields must be Finished and the native state initialized.
	/// </summary>
	[Fact]
	public void StartUpRunsEveryStage()
	{
		Assert.Equal(1, Module1.appDomainInitialized);
		Assert.All(new[] { Module1.vtableProgress, Module1.nativeProgress, Module1.processProgress, Module1.domainProgress },
			p => Assert.Equal(Progress.Finished, p));
		Assert.True(Module1.IsInitialized() && Module1.perDomainInitialized && Module1.perProcessInitialized && Module1.nativeInitializedByModuleConstructor);
		Assert.Equal(__scrt_native_startup_state.initialized, Module1.__scrt_current_native_startup_state);
	}

	[Fact]
	public void FailingStageRaisesItsMessage()
	{
		// The domain count is read first so the test can show that a failed native stage does not
		// add a domain.
		int domains = Module1.domainCount;
		Module1.__scrt_native_dllmain_reason = 1; // DllMain's process attach: under the loader lock
		var e = Assert.Throws<ModuleLoadException>(Initialize);
		// The reason is put back before the remaining assertions, so a failed check cannot leave
		// later tests running under the loader-lock value.
		Module1.__scrt_native_dllmain_reason = uint.MaxValue;
		Assert.Equal("The C++ module failed to load during native initialization.\n", e.Message);
		Assert.IsType<InvalidOperationException>(e.InnerException);
		Assert.Equal(domains, Module1.domainCount);
		// The failing stage leaves native progress at Started; writing Finished back restores what
		// StartUpRunsEveryStage expects.
		Assert.Equal(Progress.Started, Module1.nativeProgress);
		Module1.nativeProgress = Progress.Finished;
	}

	[Fact]
	public void UnloadActsOnceAndTheLastEndsNativeState()
	{
		int domains = Module1.domainCount;
		// With the count at 1, the first unload is the last domain and ends native state. The
		// second call must change nothing, since the count ends at 0 rather than -1.
		Module1.domainCount = 1;
		Module1.OnDomainUnload(null, EventArgs.Empty);
		Module1.OnDomainUnload(null, EventArgs.Empty);
		Assert.Equal(0, Module1.domainCount);
		Assert.False(Module1.nativeInitializedByModuleConstructor || Module1.perProcessInitialized || Module1.nativeInitialized);
		Assert.Equal(__scrt_native_startup_state.uninitialized, Module1.__scrt_current_native_startup_state);
		Assert.True(Module1.__onexitbegin_m == null && Module1.__onexitbegin_app_domain == null);
		// The exit-handler guard is reset so Initialize can run start-up again and rebuild the
		// at-exit list that the unload set to null.
		Module1.ResetExitHandlerEntered();
		Initialize();
		Assert.True(Module1.nativeInitializedByModuleConstructor && Module1.__onexitbegin_m != null);
		Module1.domainCount = domains;
	}

	[Fact]
	public void LockLivesWhileReferenced()
	{
		// Adding and removing one reference leaves the lock alive. Forcing the count to 1 makes
		// the next removal the last one, which must clear both the handle and the lock object.
		int count = Module1.lockCount;
		Module1.AddLockReference();
		Assert.Equal(count + 1, Module1.lockCount);
		Module1.RemoveLockReference();
		Assert.True(Module1.IsLockInitialized());
		Module1.lockCount = 1;
		Module1.RemoveLockReference();
		Assert.True(Module1.lockHandle == null && Module1.GetLockObject() == null);
		// With no lock object, TryEnterLock returns false instead of throwing, and the next
		// AddLockReference recreates the lock with a count of 1.
		Assert.False(Module1.TryEnterLock());
		Module1.AddLockReference();
		Assert.Equal(1, Module1.lockCount);
		Assert.True(Module1.TryEnterLock() && Module1.TryExitLock());
		Module1.lockCount = count;
	}

	[Fact]
	public void AtExitListsCreateOrReferenceTheLock()
	{
		int count = Module1.lockCount;
		// Destroying the lock and zeroing the count makes _initatexit_m the first user, so it must
		// create the lock; the domain list then only adds a second reference, taking the count to
		// 2.
		Module1.DestroyLockObject();
		Module1.lockCount = 0;
		Assert.Equal(1, Module1._initatexit_m());
		Assert.Equal(1, Module1.lockCount);
		// The list starts empty, with begin equal to end. The stored pointer is encoded, so
		// decoding it gives a different value.
		Assert.Equal(32UL, Module1.__exit_list_size_m);
		Assert.True(Module1.__onexitbegin_m == Module1.__onexitend_m && Module1.DecodePointer(Module1.__onexitbegin_m) != Module1.__onexitbegin_m);
		Assert.Equal(1, Module1._initatexit_app_domain());
		Assert.Equal(2, Module1.lockCount);
		Assert.Equal(32UL, Module1.__exit_list_size_app_domain);
		Module1.lockCount = count;
	}

	[Fact]
	public void DomainExitListRunsInReverseThenIsFreed()
	{
		Module1._initatexit_app_domain();
		// Takes back the lock reference that _initatexit_app_domain added, so the test leaves the
		// count as it found it.
		Module1.lockCount--;
		var list = (delegate*<void>*)Module1.DecodePointer(Module1.__onexitbegin_app_domain);
		// Entries and the end pointer are written encoded, because the callback decodes them. End
		// is set two slots past the start, marking both entries as used.
		list[0] = (delegate*<void>)Module1.EncodePointer((delegate*<void>)&First);
		list[1] = (delegate*<void>)Module1.EncodePointer((delegate*<void>)&Second);
		Module1.__onexitend_app_domain = (delegate*<void>*)Module1.EncodePointer(list + 2);
		calls.Clear();
		Module1._app_exit_callback();
		// Second ran before First, so the list is walked from end to start, and afterwards the
		// list head is null.
		Assert.Equal(new[] { 2, 1 }, calls);
		Assert.True(Module1.__onexitbegin_app_domain == null);
	}

	[Fact]
	public void HandleStringIsGoneAfterFreeHandle()
	{
		// The gcroot lives on the stack; after FreeHandle its handle is null and reading the
		// string throws InvalidOperationException.
		gcroot* cookie = stackalloc gcroot[1];
		Module1.AllocHandle(cookie);
		Module1.SetHandleString(cookie, "stage");
		Assert.Equal("stage", Module1.GetHandleString(cookie));
		Module1.FreeHandle(cookie);
		Assert.True(cookie->handle == null);
		Assert.Throws<InvalidOperationException>(() => Module1.GetHandleString(cookie));
	}
}
