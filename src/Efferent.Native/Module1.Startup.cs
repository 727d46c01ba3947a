/*
 * Holds the module's startup state and exit lists. The static constructor points one library name
 * at dcmqnative and runs Initialize inside a LanguageSupport that is always destroyed afterwards.
 * InitializeStages works through vtable, native, process and domain stages in order, marking each
 * one Started and then Finished, and storing a message that names the stage under way. The
 * security cookie is set at most once. Exit lists are stored encoded, run in reverse by
 * RunExitList, then freed and reset. The lock object lives behind one reused GCHandle.
 */
using System;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

internal partial class Module1
{
	internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
	internal static __scrt_native_startup_state __scrt_current_native_startup_state;
	internal static bool perProcessInitialized;
	internal static bool nativeInitialized;
	internal static bool nativeInitializedByModuleConstructor;
	internal static bool defaultDomainInitialized;
	internal static int domainCount;
	internal static unsafe delegate*<void>* __onexitbegin_m;
	internal static unsafe delegate*<void>* __onexitend_m;
	internal static ulong __exit_list_size_m;

	/// <summary>
	/// The module constructor: what loading the native module did. KERNEL32.dll is the stand-in native library here.
	/// </summary>
	static unsafe Module1()
	{
		// Only this one name is redirected. Returning IntPtr.Zero leaves every other name to
		// default resolution, and an assembly can register its resolver only once.
		NativeLibrary.SetDllImportResolver(typeof(Module1).Assembly, (name, assembly, path) =>
			name == "KERNEL32.dll" ? NativeLibrary.Load("dcmqnative", assembly, path) : IntPtr.Zero);
		LanguageSupport languageSupport;
		ConstructLanguageSupport(&languageSupport);
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			// The LanguageSupport handle is released even when Initialize throws.
			DestroyLanguageSupport(&languageSupport);
		}
	}

	internal static unsafe void* AllocateLargeBlock(ulong size)
	{
		// 31 bytes to align to 32 and 8 more for the raw pointer kept just before the aligned one.
		byte* raw = (byte*)@new(size + 39UL);
		// For example, raw 0x1005 plus 39 is 0x102C, which masks to 0x1020. The raw pointer then
		// sits at 0x1018, still inside the block, and freeing must read it back from aligned[-1].
		void** aligned = (void**)((ulong)(raw + 39) & ~31UL);
		aligned[-1] = raw;
		return aligned;
	}

	internal static bool HasPerProcessInitializers()
	{
		// This module has no per-process initializers of its own.
		return false;
	}

	internal static bool HasNativeInitializers()
	{
		// The native initializer is the security cookie that EncodePointer and DecodePointer use.
		return true;
	}

	internal static unsafe void EnterDefaultDomain()
	{
		KeepAliveCallback(null);
		defaultDomainInitialized = true;
	}

	internal static unsafe void InitializeStages(LanguageSupport* handleCookie)
	{
		gcroot* handle = (gcroot*)handleCookie;
		SetHandleString(handle, "The C++ module failed to load during vtable initialization.\n");
		vtableProgress = Progress.Started;
		// Managed code has no native vtables to fix up.
		vtableProgress = Progress.Finished;
		// Default-domain setup runs only when nothing has initialized yet, so a repeat pass skips
		// it.
		if (!IsInitialized())
			InitializeDefaultDomain(handleCookie);
		SetHandleString(handle, "The C++ module failed to load during native initialization.\n");
		nativeProgress = Progress.Started;
		// Native initialization refuses to run while the native loader lock is held.
		if (!__scrt_is_safe_for_managed_code())
			throw new InvalidOperationException("Managed code cannot run while the native loader holds its lock.");
		// The cookie is set at most once. The two flags record that this constructor, not another
		// path, did it.
		if (IsNativeInitializationNeeded())
		{
			__scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
			__security_init_cookie();
			__scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
			nativeInitialized = true;
			nativeInitializedByModuleConstructor = true;
		}
		nativeProgress = Progress.Finished;
		SetHandleString(handle, "The C++ module failed to load during process initialization.\n");
		processProgress = Progress.Started;
		_initatexit_m();
		perProcessInitialized = true;
		processProgress = Progress.Finished;
		SetHandleString(handle, "The C++ module failed to load during appdomain initialization.\n");
		domainProgress = Progress.Started;
		_initatexit_app_domain();
		perDomainInitialized = true;
		domainProgress = Progress.Finished;
		appDomainInitialized = 1;
		// Registered last, so teardown is set up only after every stage has finished.
		RegisterUninitializer(handleCookie);
	}

	internal static unsafe void UninitializeDefaultDomain()
	{
		if (IsInitialized())
			NativeExitCallback(null);
	}

	/// <summary>
	/// The first call allocates a GCHandle and keeps its pointer. Later calls retarget that same
	/// handle instead of allocating another one.
	/// </summary>
	internal static unsafe void StoreLockObject(object value)
	{
		if (lockHandle == null)
		{
			lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
			return;
		}
		GCHandle handle = GCHandle.FromIntPtr((IntPtr)lockHandle);
		handle.Target = value;
	}

	internal static object GetLockObject()
	{
		object handle = GetLockHandle();
		return handle == null ? null : ((GCHandle)handle).Target;
	}

	/// <summary>
	/// The pointer is nulled after Free, so a second call does nothing.
	/// </summary>
	internal static unsafe void DestroyLockObject()
	{
		if (lockHandle == null)
			return;
		GCHandle.FromIntPtr((IntPtr)lockHandle).Free();
		lockHandle = null;
	}

	internal static unsafe void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
	}

	internal static unsafe void _exit_callback()
	{
		RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size_m);
	}

	/// <summary>
	/// Runs callbacks from last to first and skips null entries. The finally block frees and resets
	/// the list even if a callback throws, so the list never runs twice, although callbacks after
	/// the throwing one are skipped.
	/// </summary>
	internal static unsafe void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end, ref ulong size)
	{
		// Begin, end and every entry are stored encoded; a list never set up, or already run, has a null begin.
		if (begin == null)
			return;
		delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
		delegate*<void>* last = (delegate*<void>*)DecodePointer(end);
		try
		{
			while (last > first)
			{
				delegate*<void> callback = (delegate*<void>)DecodePointer(*--last);
				if (callback != null)
					callback();
			}
		}
		finally
		{
			Marshal.FreeHGlobal((IntPtr)first);
			begin = end = null;
			size = 0UL;
		}
	}

	/// <summary>
	/// Calls destructor on count elements in reverse order. For example, size 16 and count 3 give
	/// calls at offsets 32, 16 and 0.
	/// </summary>
	internal static unsafe void __ehvec_dtor(void* ptr, ulong size, ulong count, 
		delegate*<void*, void> destructor)
	{
		byte* element = (byte*)ptr + size * count;
		while (count-- > 0UL)
			destructor(element -= size);
	}
}
