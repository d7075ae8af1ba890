using System;
using System.Text;

// Native structs that the imports take only behind pointers; their layout is never read here.
internal struct _s__ThrowInfo {
}

internal struct HINSTANCE__ {
}

internal struct _EXCEPTION_POINTERS {
}

internal enum Progress {
    None
}

internal enum __scrt_native_startup_state {
    __scrt_native_startup_uninitialized,
    __scrt_native_startup_initialized
}

// The one pointer-sized field holds the GCHandle of the current stage message; Module1 reads it
// through a cast to __gcHandleOf.
internal struct LanguageSupport {
    internal IntPtr handle;
}

internal struct __gcHandleOf {
    internal IntPtr handle;
}

// Names this assembly's module.
internal class ThisModule {
}

internal class ModuleLoadException : Exception {
    internal ModuleLoadException(string message)
        : base(message)
    {
    }

    internal ModuleLoadException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

// Carries both the load failure (InnerException) and the failure of its cleanup, so neither is
// lost.
internal class ModuleLoadExceptionHandlerException : ModuleLoadException {
    internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
        : base(message, innerException)
    {
        NestedException = nestedException;
    }

    internal Exception NestedException { get; }
}

internal class ModuleUninitializer {
    internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

    // The handler runs both when the app domain unloads and when the process exits; a handler
    // that must run once ignores the second call.
    internal void AddHandler(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }
}

namespace Jacobi.Vst.Core.Diagnostics {
    internal static class ErrorHelper {
        // One line for the exception and one for each inner exception, outermost first: the type
        // and the message.
        internal static string FormatException(Exception exception)
        {
            var text = new StringBuilder();
            for (Exception current = exception; current != null; current = current.InnerException) {
                text.AppendLine(current.GetType().FullName + ": " + current.Message);
            }

            return text.ToString();
        }
    }
}

namespace Jacobi.Vst.Interop {
    // The first field points to the native characters; FreeUnmanagedString frees them.
    internal unsafe struct UnmanagedString {
        internal sbyte* chars;
    }
}

namespace System.Runtime.CompilerServices {
    // net48 lacks this attribute; the compiler needs it by name to emit a module initializer.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute {
    }
}
