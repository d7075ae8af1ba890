/*
 * Tests the module's life cycle and helpers against its static state: the exit lists, domain
 * unload, the lock reference, strings, the error and warning boxes, probe paths, assembly details,
 * token resolution and cleanup after a failed load. Append pushes test entries onto an encoded
 * exit list, and the static calls list records the order in which they run. Tests that tear the
 * module down restart it with ModuleLoad or the two exit-list initializers, so later tests still
 * find it initialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Jacobi.Vst.Core.Diagnostics;
using Jacobi.Vst.Interop;
using Xunit;

// The tests share the module's static state: each one that ends the module starts it again.
public unsafe class ModuleTests {
    /// <summary>
    /// Static because the entries are parameterless function pointers with no other place to record
    /// that they ran; each test that reads it clears it first.
    /// </summary>
    private static readonly List<string> calls = new List<string>();

    private static void First()
    {
        calls.Add("first");
    }

    private static void Second()
    {
        calls.Add("second");
    }

    private static void Throws()
    {
        throw new InvalidOperationException("exit entry");
    }

    // Adds an entry at the encoded end of an exit list and returns the new encoded end.
    private static void* Append(void* end, delegate*<void> entry)
    {
        // The slot at the decoded end must lie inside the list's allocated block; the end is then
        // re-encoded one entry further on.
        void** slot = (void**)Module1.DecodePointer(end);
        *slot = entry;
        return Module1.EncodePointer(slot + 1);
    }

    [Fact]
    public void ModuleIsInitializedWhenLoaded()
    {
        Assert.Equal(1, Module1.moduleInitialized);
        Assert.False(Module1.IsInitializationNeeded());
        Assert.True(Module1.__onexitbegin_m != null && Module1.__onexitbegin_app_domain != null);
    }

    [Fact]
    public void DomainUnloadRunsOnceAndTheLastDomainEndsTheModule()
    {
        calls.Clear();
        // One entry on the app-domain list and one on the process list, to show the order in which
        // the two lists run.
        Module1.__onexitend_app_domain = Append(Module1.__onexitend_app_domain, &First);
        Module1.__onexitend_m = Append(Module1.__onexitend_m, &Second);
        try {
            Module1.DomainUnload(null, EventArgs.Empty);
            // The second call must add nothing to calls, which shows the unload runs only once.
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(new[] { "first", "second" }, calls);
            Assert.True(Module1.IsInitializationNeeded());
            Assert.Equal(__scrt_native_startup_state.__scrt_native_startup_uninitialized, Module1.__scrt_current_native_startup_state);
            Assert.False(Module1.GetInitializedFlag() || Module1.IsLockCreated());
        }
        finally {
            // Restarts the module even when an assertion fails, so the other tests keep working.
            Module1.ModuleLoad();
        }
        Assert.False(Module1.IsInitializationNeeded());
    }

    [Fact]
    public void ExitListsCallLastFirstAndTheLockLivesWhileReferenced()
    {
        calls.Clear();
        // Second is appended after First, so it runs first, because RunExitList walks from the end
        // down.
        Module1.__onexitend_app_domain = Append(Append(Module1.__onexitend_app_domain, &First), &Second);
        try {
            Module1._app_exit_callback();
            Assert.Equal(new[] { "second", "first" }, calls);
            // The process list still holds its reference, so the lock outlives the app-domain
            // list.
            Assert.True(Module1.IsLockCreated());
            // The list is already cleared, so this call returns at once.
            Module1._app_exit_callback();
            Module1._exit_callback();
            Assert.False(Module1.IsLockCreated());
        }
        finally {
            Module1._initatexit_m();
            Module1._initatexit_app_domain();
        }
        Assert.True(Module1.IsLockCreated());
        // One reference for each list set up again.
        Assert.Equal(2, Module1.lockCount);
    }

    [Fact]
    public void StringsAreCopiedTruncatedAndFreed()
    {
        sbyte* buffer = stackalloc sbyte[8];
        // Eight bytes hold seven characters and the terminator: "truncated" becomes "truncat".
        Module1.CopyString("truncated", buffer, 8);
        Assert.Equal("truncat", Module1.ToManagedString(buffer));
        // A null source leaves the buffer as it was.
        Module1.CopyString(null, buffer, 8);
        Assert.Equal("truncat", Module1.ToManagedString(buffer));
        Assert.Null(Module1.ToManagedString(null));

        sbyte* ansi = Module1.AllocAnsiString("round trip");
        Assert.Equal("round trip", Module1.ToManagedString(ansi));
        Marshal.FreeHGlobal(new IntPtr(ansi));

        UnmanagedString native;
        native.chars = (sbyte*)Module1.AllocateMemory(16);
        Module1.CopyString("native", native.chars, 16);
        Module1.FreeUnmanagedString(&native);
    }

    // Shows a box, closes it from a timer and returns its caption and text.
    private static (string, string) ShowAndClose(Action show)
    {
        (string, string) seen = default;
        // The Windows Forms timer ticks on the message loop that the modal box runs, so the box
        // can be read and closed while show is still blocked.
        using (var timer = new Timer { Interval = 100 }) {
            timer.Tick += (sender, e) => {
                if (Application.OpenForms.Count > 0) {
                    Form box = Application.OpenForms[0];
                    // The box's text is read from its non-public msgbox_text field.
                    seen = (box.Text, (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            show();
        }
        return seen;
    }

    [Fact]
    public void ErrorAndWarningBoxesShowTheirCaptionAndText()
    {
        var error = new InvalidOperationException("outer", new ArgumentException("inner"));
        var (caption, text) = ShowAndClose(() => Module1.ShowError(error));
        Assert.Equal("VST.NET Error", caption);
        Assert.Equal(ErrorHelper.FormatException(error), text);
        Assert.Contains("System.InvalidOperationException: outer", text);
        Assert.Contains("System.ArgumentException: inner", text);
        Assert.Equal(("VST.NET Warning", "careful"), ShowAndClose(() => Module1.ShowWarning("careful")));
    }

    [Fact]
    public void ProbePathsAreParsed()
    {
        var withBase = new List<string>();
        // "a" and the absolute path are kept, ".\lib" is joined to the base folder, and the empty
        // segment stays as an empty entry.
        Assert.True(Module1.ParsePaths(withBase, @"a;.\lib;;C:\x", @"C:\p"));
        Assert.Equal(new[] { "a", Path.Combine(@"C:\p", "lib"), "", @"C:\x" }, withBase);

        var withoutBase = new List<string> { "kept" };
        // With no base folder, the relative path is kept as written, and the new entries follow
        // the existing ones.
        Assert.True(Module1.ParsePaths(withoutBase, @".\lib;b", null));
        Assert.Equal(new[] { "kept", @".\lib", "b" }, withoutBase);

        // A null list or an empty string returns false and adds nothing.
        Assert.False(Module1.ParsePaths(null, "a", null));
        Assert.False(Module1.ParsePaths(withoutBase, "", null));
        Assert.Equal(3, withoutBase.Count);
    }

    [Fact]
    public void AssemblyLocationAndName()
    {
        Assert.Equal(typeof(Module1).Assembly.Location, Module1.GetAssemblyLocation());
        Assert.Equal("Interop", Module1.GetAssemblyName());
    }

    [Fact]
    public void MethodTokenResolvesToACallablePointer()
    {
        int token = typeof(Module1).GetMethod(nameof(Module1.GetAssemblyName), BindingFlags.NonPublic | BindingFlags.Static).MetadataToken;
        // The metadata token travels as the pointer's value and comes back as a pointer that can
        // be called.
        delegate*<void*> pointer = Module1.ResolveFunctionPointer((delegate*<void*>)(nint)token);
        Assert.Equal("Interop", ((delegate*<string>)pointer)());
    }

    [Fact]
    public void ManagedCodeIsUnsafeOnlyDuringProcessAttachAndDetach()
    {
        // The default reason, uint.MaxValue, counts as safe; 0 and 1 do not.
        Assert.True(Module1.__scrt_is_safe_for_managed_code());
        uint reason = Module1.__scrt_native_dllmain_reason;
        try {
            Module1.__scrt_native_dllmain_reason = 0;
            Assert.False(Module1.__scrt_is_safe_for_managed_code());
            Module1.__scrt_native_dllmain_reason = 1;
            Assert.False(Module1.__scrt_is_safe_for_managed_code());
        }
        finally {
            Module1.__scrt_native_dllmain_reason = reason;
        }
    }

    [Fact]
    public void CleanupKeepsBothTheLoadFailureAndItsOwn()
    {
        var loadFailure = new InvalidOperationException("load");
        // The throwing entry makes the cleanup itself fail, so both failures must be reported.
        Module1.__onexitend_app_domain = Append(Module1.__onexitend_app_domain, &Throws);
        LanguageSupport languageSupport;
        LanguageSupport* support = Module1.CreateLanguageSupport(&languageSupport);
        try {
            var error = Assert.Throws<ModuleLoadExceptionHandlerException>(() => Module1.Cleanup(support, loadFailure));
            Assert.Same(loadFailure, error.InnerException);
            Assert.Equal("exit entry", error.NestedException.Message);
            // The list is cleared even though an entry threw.
            Assert.True(Module1.__onexitbegin_app_domain == null);
        }
        finally {
            Module1.DestroyLanguageSupport(support);
            Module1.ModuleLoad();
        }
    }

    [Fact]
    public void ASecondFreeHandleFails()
    {
        LanguageSupport languageSupport;
        LanguageSupport* support = Module1.CreateLanguageSupport(&languageSupport);
        Module1.DestroyLanguageSupport(support);
        // DestroyLanguageSupport has already freed the handle, so freeing it a second time throws.
        Assert.Throws<InvalidOperationException>(() => Module1.FreeHandle((__gcHandleOf*)support));
    }
}
