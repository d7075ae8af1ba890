using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1 {
    // The reason code of a native DllMain call under way. None is under way in a managed load, so
    // it starts at a value that is neither 0 nor 1.
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_uninitialized;
    // In how many app domains the module is initialized.
    internal static int domainCount;
    // The per-process and the native start-up are done.
    internal static bool perProcessInitialized;
    internal static bool nativeInitialized;
    // This module did the native start-up, so its exit tears it down.
    internal static bool ownsNativeStartup;
    // The default-domain start-up ran and its exit is owed.
    internal static bool defaultDomainInitialized;
    // The process exit list: begin and end, both encoded, and its capacity in entries.
    internal static unsafe void* __onexitbegin_m;
    internal static unsafe void* __onexitend_m;
    internal static ulong __exit_list_size_m;

    // Runs when the runtime loads this module; the stage message lives only for the call.
    [ModuleInitializer]
    internal static unsafe void ModuleLoad()
    {
        LanguageSupport languageSupport;
        CreateLanguageSupport(&languageSupport);
        try {
            Initialize(&languageSupport);
        }
        finally {
            DestroyLanguageSupport(&languageSupport);
        }
    }

    // The module has both per-process and native start-up steps.
    internal static bool HasPerProcessStartup()
    {
        return true;
    }

    internal static bool HasNativeStartup()
    {
        return true;
    }

    internal static void RunDefaultDomainStartup()
    {
        _initatexit_m();
        perProcessInitialized = true;
        if (__scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_uninitialized) {
            __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_initialized;
            ownsNativeStartup = true;
        }
        nativeInitialized = true;
        defaultDomainInitialized = true;
    }

    internal static unsafe void InitializeAppDomain(LanguageSupport* __this)
    {
        ResetModuleInitialized();
        ResetUnloadHandled();
        ResetStartupFlag();
        ResetProgressA();
        ResetProgressB();
        ResetProgressC();
        ResetProgressD();
        if (IsInitializationNeeded()) {
            InitializeDefaultDomain(__this);
        }
        SetHandleTarget((__gcHandleOf*)__this, "The C++ module failed to load during appdomain initialization.\n");
        _initatexit_app_domain();
        RegisterUnloadEvents(__this);
        // DomainUnload does nothing until this is set.
        moduleInitialized = 1;
    }

    // The default-domain exit, run by the last domain to go.
    internal static unsafe void UninitializeDefaultDomain()
    {
        if (GetInitializedFlag()) {
            ExitCallback(null);
        }
        defaultDomainInitialized = false;
    }

    internal static unsafe void SetLockHandleTarget(object value)
    {
        if (lockHandle == null) {
            lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
        }
        else {
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(lockHandle));
            handle.Target = value;
        }
    }

    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal static unsafe void FreeLockHandle()
    {
        ValueType handle = GetLockHandle();
        if (handle != null) {
            ((GCHandle)handle).Free();
            lockHandle = null;
        }
    }

    internal static unsafe void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m);
    }

    internal static unsafe void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    // Calls the entries last first. The block is freed, the list cleared and the lock reference
    // released even when an entry throws. A list that was never set up is left alone.
    private static unsafe void RunExitList(ref void* begin, ref void* end)
    {
        if (begin == null) {
            return;
        }

        void** first = (void**)DecodePointer(begin);
        void** last = (void**)DecodePointer(end);
        try {
            while (last > first) {
                last--;
                ((delegate*<void>)*last)();
            }
        }
        finally {
            Marshal.FreeHGlobal(new IntPtr(first));
            begin = null;
            end = null;
            ReleaseLock();
        }
    }
}
