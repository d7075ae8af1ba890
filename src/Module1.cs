/*
 * Supports a mixed-mode VST.NET module: it declares native runtime and Windows entry points,
 * converts strings between managed strings and ANSI buffers, reports errors in message boxes, and
 * drives the module's load and unload sequence. CreateLanguageSupport allocates a GC handle,
 * Initialize counts the domain and stores a stage message in that handle, and
 * DestroyLanguageSupport frees the handle again. A failure during loading is rethrown as a
 * ModuleLoadException that carries the stage message. DomainUnload and Cleanup decrement the
 * shared domainCount and tear down the default domain only for the last domain, while a
 * reference-counted lock object guards the setup of the exit-callback lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Jacobi.Vst.Core.Diagnostics;
using Jacobi.Vst.Interop;

internal partial class Module1 {
    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one address, so native code can hold
    /// pointers to them. This field is set to 1 by the first DomainUnload call through
    /// Interlocked.Exchange, and later calls find it already set and do nothing.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadHandled;
    /// <summary>
    /// Each Progress field is put back to Progress.None by its own Reset method below.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress progressA;
    [FixedAddressValueType]
    internal static Progress progressB;
    /// <summary>
    /// DomainUnload does nothing while this is 0, so teardown runs only once the module has been
    /// marked initialized; ResetModuleInitialized sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int moduleInitialized;
    [FixedAddressValueType]
    internal static bool startupFlag;
    [FixedAddressValueType]
    internal static Progress progressC;
    [FixedAddressValueType]
    internal static Progress progressD;
    [FixedAddressValueType]
    internal static unsafe void* __onexitend_app_domain;
    /// <summary>
    /// Raw GCHandle value for the shared lock object, or null when no lock exists; GetLockHandle
    /// turns it back into a GCHandle.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;
    /// <summary>
    /// Reference count for the lock object: AddLockReference sets it to 0 when it creates the lock
    /// and then raises it, and RemoveLockReference frees the lock when it falls back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;
    /// <summary>
    /// Capacity of the app-domain exit list, counted in entries rather than bytes.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;
    /// <summary>
    /// Start of the app-domain exit list, stored in encoded form by EncodePointer, so it must pass
    /// through DecodePointer before it is dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* __onexitbegin_app_domain;

    /// <summary>
    /// The KERNEL32 pair below encodes and decodes pointers; the exit-list setup methods store
    /// their list pointers only in encoded form.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe sbyte* strncpy(sbyte* p0, sbyte* p1, ulong p2);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    internal static extern unsafe void FreeMemory(void* p0, ulong p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    internal static extern unsafe void delete(void* p0);

    /// <summary>
    /// Maps to the C runtime free, releasing a block that came from the C runtime allocator.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    internal static extern unsafe void FreeMemory(void* block);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* @new(ulong p0);

    /// <summary>
    /// Maps to the C runtime malloc; the size is in bytes.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc")]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* AllocateMemory(ulong size);

    /// <summary>
    /// C runtime bounded copy that returns an error code and writes no more than destSize bytes,
    /// terminator included.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int strncpy_s(sbyte* dest, ulong destSize, sbyte* source, ulong count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int FreeLibrary(HINSTANCE__* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* p0);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern void _cexit();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern void Sleep(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern void abort();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    internal static extern void __security_init_cookie();

    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void** __current_exception_context();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern void terminate();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("VCRUNTIME140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern unsafe void** __current_exception();

    /// <summary>
    /// Copies source into dest as ANSI text. A count of ulong.MaxValue is the CRT truncate value,
    /// so text longer than maxLength - 1 characters is cut short and still null-terminated. A null
    /// source leaves dest untouched, and the temporary ANSI copy is released again after the copy.
    /// </summary>
    internal static unsafe void CopyString(string source, sbyte* dest, ulong maxLength)
    {
        if (source != null) {
            IntPtr ptr = Marshal.StringToHGlobalAnsi(source);
            strncpy_s(dest, maxLength, (sbyte*)ptr.ToPointer(), ulong.MaxValue);
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Reads a null-terminated ANSI string from source; a null pointer yields null rather than an
    /// empty string.
    /// </summary>
    internal static unsafe string ToManagedString(sbyte* source)
    {
        if (source != null) {
            return new string(source);
        }

        return null;
    }

    /// <summary>
    /// Returns a newly allocated ANSI copy that the caller owns. Memory from
    /// Marshal.StringToHGlobalAnsi is released with Marshal.FreeHGlobal, as CopyString does.
    /// </summary>
    internal static unsafe sbyte* AllocAnsiString(string source)
    {
        IntPtr ptr = Marshal.StringToHGlobalAnsi(source);
        return (sbyte*)ptr.ToPointer();
    }

    /// <summary>
    /// Releases only the chars buffer through the CRT free; the struct itself and its chars field
    /// are left as they are.
    /// </summary>
    internal static unsafe void FreeUnmanagedString(UnmanagedString* value)
    {
        FreeMemory(value->chars);
    }

    internal static string GetAssemblyLocation()
    {
        return Assembly.GetExecutingAssembly().Location;
    }

    internal static string GetAssemblyName()
    {
        // Example: a location of C:\plugins\Synth.dll gives Synth.
        return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// Shows a modal box with no owner window and blocks until the user dismisses it.
    /// </summary>
    internal static void ShowError(Exception exception)
    {
        var message = ErrorHelper.FormatException(exception);
        MessageBox.Show(null, message, "VST.NET Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }

    internal static void ShowWarning(string message)
    {
        MessageBox.Show(null, message, "VST.NET Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    }

    /// <summary>
    /// Splits paths on ';' and appends each entry to pathList. When basePath is set, entries
    /// beginning with .\ are resolved against it; for example, "a;.\lib;C:\x" with basePath C:\plug
    /// adds a, C:\plug\lib and C:\x. Empty entries are still added. Returns false, and changes
    /// nothing, when pathList is null or paths is empty.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ParsePaths(List<string> pathList, string paths, string basePath)
    {
        if (pathList != null && !string.IsNullOrEmpty(paths)) {
            if (!string.IsNullOrEmpty(basePath)) {
                string[] entries = paths.Split(';');
                int index = 0;
                if (index < entries.Length) {
                    do {
                        string entry = entries[index];
                        // The IsPathRooted test comes before the prefix test, and Substring(2)
                        // removes exactly the two characters of .\ before the rest is combined
                        // with basePath.
                        if (!string.IsNullOrEmpty(entry) && !Path.IsPathRooted(entry) && entry.StartsWith(".\\")) {
                            entry = Path.Combine(basePath, entry.Substring(2));
                        }

                        pathList.Add(entry);
                        index++;
                    }
                    while (index < entries.Length);
                }
            }
            else {
                // Without a base path, entries are added exactly as split, so .\ prefixes remain
                // in the list.
                pathList.AddRange(paths.Split(';'));
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Each throw helper below raises its exception every time and never returns to the caller.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // Keeps both the original load failure and the failure raised while cleaning up after it.
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        // RegisterUnloadEvents passes DomainUnload here, so teardown runs when the uninitializer
        // raises its event.
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Returns false while the recorded DllMain reason is 0 or 1 and true for any other value.
        switch (__scrt_native_dllmain_reason) {
            case 0u:
            case 1u:
                return false;
            default:
                return true;
        }
    }

    [SecuritySafeCritical]
    internal static unsafe int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitializationNeeded()
    {
        // Initialization is needed when per-process startup exists but has not run, or when native
        // startup exists, has not run and its recorded state is still uninitialized.
        return (HasPerProcessStartup() && !perProcessInitialized)
            || (HasNativeStartup() && !nativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetInitializedFlag()
    {
        return defaultDomainInitialized;
    }

    internal static void ResetModuleInitialized()
    {
        moduleInitialized = 0;
    }

    internal static void ResetUnloadHandled()
    {
        unloadHandled = 0;
    }

    internal static void ResetStartupFlag()
    {
        startupFlag = false;
    }

    internal static void ResetProgressC()
    {
        progressC = Progress.None;
    }

    internal static void ResetProgressA()
    {
        progressA = Progress.None;
    }

    internal static void ResetProgressD()
    {
        progressD = Progress.None;
    }

    internal static void ResetProgressB()
    {
        progressB = Progress.None;
    }

    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultDomain(LanguageSupport* __this)
    {
        // The stage message is set before RunDefaultDomainStartup() runs, so a failure there is
        // reported as a default-appdomain error.
        SetHandleTarget((__gcHandleOf*)__this, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        RunDefaultDomainStartup();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void RegisterUnloadEvents(LanguageSupport* __this)
    {
        // The message is set before registration, so a failure while registering is reported under
        // this stage.
        SetHandleTarget((__gcHandleOf*)__this, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(DomainUnload);
    }

    [SecurityCritical]
    internal static void InvokeAppExitCallback()
    {
        _app_exit_callback();
    }

    [SecurityCritical]
    internal unsafe static int ExitCallback(void* cookie)
    {
        // The exit callbacks run first. Native teardown through _cexit and the reset to the
        // uninitialized state happen only when ownsNativeStartup is set, and ownsNativeStartup
        // is cleared so they are not repeated.
        _exit_callback();
        perProcessInitialized = false;
        if (ownsNativeStartup) {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_uninitialized;
            ownsNativeStartup = false;
        }
        nativeInitialized = false;
        return 0;
    }

    [PrePrepareMethod]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object sender, EventArgs e)
    {
        // Teardown is skipped entirely unless the module was marked initialized.
        if (moduleInitialized != 0) {
            // The exchange returns the old value, so only the first caller sees 0 and goes on; any
            // later or concurrent call finds 1 and returns at once.
            if (Interlocked.Exchange(ref unloadHandled, 1) == 0) {
                // The decrement is taken before the exit callback runs. Only the caller that
                // brought domainCount to 0 calls UninitializeDefaultDomain(), and only after that
                // callback.
                bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
                InvokeAppExitCallback();
                if (lastDomain) {
                    UninitializeDefaultDomain();
                }
            }
        }
    }

    /// <summary>
    /// Performs the same decrement-and-exit steps as DomainUnload, but any exception they raise is
    /// rethrown as a nested load exception that keeps innerException.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Cleanup(LanguageSupport* __this, Exception innerException)
    {
        try {
            // The result of the decrement is read before the exit callback runs, so only the call
            // that brought domainCount to 0 tears down the default domain.
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            InvokeAppExitCallback();
            if (lastDomain) {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception ex) {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [SecurityCritical]
    internal unsafe static LanguageSupport* CreateLanguageSupport(LanguageSupport* __this)
    {
        // The handle starts with a null target; Initialize and the other load steps store their
        // stage messages in it, so this call must come before them.
        AllocateHandle((__gcHandleOf*)__this);
        return __this;
    }

    [SecurityCritical]
    internal unsafe static void DestroyLanguageSupport(LanguageSupport* __this)
    {
        // Must be the final call on this struct, because it frees the handle that the load steps
        // write their stage messages into.
        FreeHandle((__gcHandleOf*)__this);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Initialize(LanguageSupport* __this)
    {
        bool domainCounted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try {
            SetHandleTarget((__gcHandleOf*)__this, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
            }
            finally {
                // The increment and domainCounted are set inside the finally of an empty try, which
                // a thread abort cannot interrupt, so domainCount is never raised without
                // domainCounted also being true. The catch blocks rely on this to undo the
                // increment only when it happened.
                Interlocked.Increment(ref domainCount);
                domainCounted = true;
            }

            InitializeAppDomain(__this);
        }
        catch (Exception ex) {
            // Cleanup decrements domainCount, so it runs only when the increment above took place.
            // The failure is then rethrown as a ModuleLoadException carrying whatever stage
            // message the handle held when it occurred.
            if (domainCounted) {
                Cleanup(__this, ex);
            }
            // The message comes from the handle, so it names the last stage that was set before
            // the failure.
            ThrowModuleLoadException(GetHandleTarget((__gcHandleOf*)__this), ex);
        }
        catch {
            if (domainCounted) {
                Cleanup(__this, null);
            }
            ThrowModuleLoadException(GetHandleTarget((__gcHandleOf*)__this), null);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static string GetHandleTarget(__gcHandleOf* __this)
    {
        // Reads the stage message stored by SetHandleTarget and casts it back to a string.
        GCHandle handle = (GCHandle)__this->handle;
        return (string)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static __gcHandleOf* SetHandleTarget(__gcHandleOf* __this, string value)
    {
        GCHandle handle = (GCHandle)__this->handle;
        handle.Target = value;
        return __this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeHandle(__gcHandleOf* __this)
    {
        GCHandle handle = (GCHandle)__this->handle;
        handle.Free();
        // The field is zeroed after Free so it no longer points at the released handle.
        __this->handle = IntPtr.Zero;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static __gcHandleOf* AllocateHandle(__gcHandleOf* __this)
    {
        // Allocates a normal handle with no target; it holds nothing until SetHandleTarget is
        // called.
        __this->handle = (IntPtr)GCHandle.Alloc(null);
        return __this;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ValueType GetLockHandle()
    {
        // The return type is ValueType so it can carry either a boxed GCHandle or null when no
        // lock has been created.
        if (lockHandle != null) {
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        }

        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void SetLockObject(object value)
    {
        lockHandle = null;
        SetLockHandleTarget(value);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockCreated()
    {
        return GetLockObject() != null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockReference()
    {
        // The first reference creates the lock object and sets the count to 0, and the increment
        // below raises it to 1.
        if (!IsLockCreated()) {
            SetLockObject(new object());
            lockCount = 0;
        }

        lockCount++;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockReference()
    {
        lockCount--;
        // Once the last reference is removed the lock handle is freed, so the next
        // AddLockReference creates a new lock object.
        if (lockCount == 0) {
            FreeLockHandle();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcquireLock()
    {
        // Adds a reference and then reports whether a lock object now exists; each call needs a
        // matching ReleaseLock to bring the count back down.
        AddLockReference();
        return IsLockCreated();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        RemoveLockReference();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        // Allocates 256 bytes for 32 entries, which is 8 bytes per entry, the size of a 64-bit
        // pointer. Begin and end are set to the same value, which marks the list as empty. Returns
        // 1 on success and 0 when the lock could not be acquired.
        if (AcquireLock()) {
            IntPtr ptr = Marshal.AllocHGlobal(256);
            __onexitbegin_m = EncodePointer(ptr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size_m = 32uL;
            return 1;
        }

        return 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        // Sets up the app-domain exit list with the same layout as _initatexit_m, but it returns 1
        // whether or not the lock was acquired.
        if (AcquireLock()) {
            IntPtr ptr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = EncodePointer(ptr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }

        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetModuleHandle()
    {
        // Uses the module that defines ThisModule, which is the module the tokens in
        // ResolveFunctionPointer are resolved against.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        // The pointer value is read as a metadata method token, resolved within this module's
        // handle, and the native entry point of the resolved method is returned as an unmanaged
        // function pointer.
        ModuleHandle moduleHandle = GetModuleHandle();
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
