using System;
using System.Runtime.InteropServices;
using c;

internal partial class Module1
{
	internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
	internal static __scrt_native_startup_state __scrt_current_native_startup_state;
	internal static bool pr;
	internal static bool px;
	internal static bool pu;
	internal static bool pp;
	internal static int ps;
	internal static unsafe delegate*<void>* rr;
	internal static unsafe delegate*<void>* rv;
	internal static ulong rs;

	/// <summary>
	/// The module constructor: what loading the native module did. KERNEL32.dll is the stand-in native library here.
	/// </summary>
	static unsafe Module1()
	{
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
			DestroyLanguageSupport(&languageSupport);
		}
	}

	internal static unsafe void* vo(ulong size)
	{
		// 31 bytes to align to 32 and 8 more for the raw pointer kept just before the aligned one.
		byte* raw = (byte*)@new(size + 39UL);
		void** aligned = (void**)((ulong)(raw + 39) & ~31UL);
		aligned[-1] = raw;
		return aligned;
	}

	internal static bool vx()
	{
		// This module has no per-process initializers of its own.
		return false;
	}

	internal static bool vy()
	{
		// The native initializer is the security cookie that EncodePointer and DecodePointer use.
		return true;
	}

	internal static unsafe void wb()
	{
		KeepAliveCallback(null);
		pp = true;
	}

	internal static unsafe void wp(LanguageSupport* handleCookie)
	{
		go* handle = (go*)handleCookie;
		SetHandleString(handle, "The C++ module failed to load during vtable initialization.\n");
		vtableProgress = Progress.Started;
		// Managed code has no native vtables to fix up.
		vtableProgress = Progress.Finished;
		if (!IsInitialized())
			InitializeDefaultDomain(handleCookie);
		SetHandleString(handle, "The C++ module failed to load during native initialization.\n");
		nativeProgress = Progress.Started;
		if (!__scrt_is_safe_for_managed_code())
			throw new InvalidOperationException("Managed code cannot run while the native loader holds its lock.");
		if (IsNativeInitializationNeeded())
		{
			__scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
			__security_init_cookie();
			__scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
			px = true;
			pu = true;
		}
		nativeProgress = Progress.Finished;
		SetHandleString(handle, "The C++ module failed to load during process initialization.\n");
		processProgress = Progress.Started;
		_initatexit_m();
		pr = true;
		processProgress = Progress.Finished;
		SetHandleString(handle, "The C++ module failed to load during appdomain initialization.\n");
		domainProgress = Progress.Started;
		_initatexit_app_domain();
		perDomainInitialized = true;
		domainProgress = Progress.Finished;
		appDomainInitialized = 1;
		RegisterUninitializer(handleCookie);
	}

	internal static unsafe void ws()
	{
		if (IsInitialized())
			NativeExitCallback(null);
	}

	internal static unsafe void xe(object value)
	{
		if (lockHandle == null)
		{
			lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
			return;
		}
		GCHandle handle = GCHandle.FromIntPtr((IntPtr)lockHandle);
		handle.Target = value;
	}

	internal static object xf()
	{
		object handle = GetLockHandle();
		return handle == null ? null : ((GCHandle)handle).Target;
	}

	internal static unsafe void xg()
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
		RunExitList(ref rr, ref rv, ref rs);
	}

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

	internal static unsafe void __ehvec_dtor(void* ptr, ulong size, ulong count, 
		delegate*<void*, void> destructor)
	{
		byte* element = (byte*)ptr + size * count;
		while (count-- > 0UL)
			destructor(element -= size);
	}
}
