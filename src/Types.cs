/*
 * Declares the fixed-size layouts that the module reaches only through pointers, the startup
 * progress and native state enums, and the managed classes that report load failures and run
 * unload handlers. Most structs carry nothing but a StructLayout size, which must match the native
 * object, because Module1 indexes into them by raw offsets. For example, it reads the 32-byte
 * string as four words and the 24-byte exception as 8 bytes followed by its data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// The native types of the module, its C++ runtime's and the plug-in's own, used through pointers.

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct OctopusCLIClassDesc
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct OctopusCLI
{
}

internal class OctopusManaged
{
}

internal class AssemblyResolver
{
}

/// <summary>
/// Eight bytes, room for one handle; after the tests free a handle, they expect this slot to read
/// 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct gcroot<T>
{
}

/// <summary>
/// Module1 moves through these states in declaration order and throws if it finds initializing on
/// entry.
/// </summary>
internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized
}

/// <summary>
/// Sits 8 bytes into std.exception, which DestroyException relies on.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct __std_exception_data
{
}

internal struct _s__ThrowInfo
{
}

internal struct _EXCEPTION_POINTERS
{
}

namespace g
{
    internal struct __clr_placement_new_t
    {
    }
}

namespace f
{
    internal struct __clr_placement_new_t
    {
    }
}

namespace o
{
    internal struct __clr_placement_new_t
    {
    }
}

namespace CrtImplementationDetails
{
    /// <summary>
    /// Module1 keeps one of these per startup phase. Only Finished counts as done for
    /// IsManagedInitNeeded and IsNativeInitNeeded, so a phase left at Started still needs
    /// initialization.
    /// </summary>
    internal enum Progress
    {
        NotStarted,
        Started,
        Finished
    }

    /// <summary>
    /// Module1 casts this record's address to gcroot&lt;string&gt;* to store the phase error
    /// message, so the message handle sits at offset 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport
    {
    }

    internal class ThisModule
    {
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message)
        {
        }

        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Keeps a third exception alongside the message and the inner exception, readable through
    /// NestedException.
    /// </summary>
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    // Runs the handlers registered once, the last first, when the app domain unloads or the process exits.
    internal sealed class ModuleUninitializer
    {
        /// <summary>
        /// Created when the type is first used; its private constructor subscribes to both
        /// DomainUnload and ProcessExit, so one handler stack serves both events.
        /// </summary>
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        /// <summary>
        /// A stack, so handlers run in reverse order: if A is added and then B, unload runs B and
        /// then A.
        /// </summary>
        internal readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += SingletonDomainUnload;
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Push(handler);
            }
        }

        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (handlers)
            {
                // Each handler is popped before it is invoked, so it runs once even if both events
                // fire. The lock keeps other threads' AddHandler calls waiting meanwhile.
                while (handlers.Count != 0)
                {
                    handlers.Pop()(source, arguments);
                }
            }
        }
    }
}

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct exception
    {
    }

    internal struct bad_alloc
    {
    }

    internal struct bad_array_new_length
    {
    }

    internal struct bad_cast
    {
    }

    internal struct bad_weak_ptr
    {
    }

    internal struct runtime_error
    {
    }

    internal struct range_error
    {
    }

    internal struct _System_error
    {
    }

    internal struct system_error
    {
    }

    internal struct ios_base
    {
        internal struct failure
        {
        }
    }

    /// <summary>
    /// Two words, the object and a shared count; the tests expect copying to raise the count in the
    /// second word from 1 to 2, and destroying the copy to lower it again.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct exception_ptr
    {
    }

    internal struct _Container_base0
    {
    }

    internal struct _Fake_allocator
    {
    }

    internal struct _Fake_proxy_ptr_impl
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct _Iterator_base12
    {
    }

    internal struct _One_then_variadic_args_t
    {
    }

    internal struct jr
    {
    }

    /// <summary>
    /// Read as four 64-bit words: 16 bytes of inline text or a heap pointer, the size in word 2 and
    /// the capacity in word 3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct basic_string
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct _Compressed_pair
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct _String_val
    {
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        internal struct _Bxty
        {
        }
    }

    internal struct allocator
    {
    }

    /// <summary>
    /// Each of these 8-byte holders is a single pointer slot that the Reset and Destroy helpers
    /// hand to zfree.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kg
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kh
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ki
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kj
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kk
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kl
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct km
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kn
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ko
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kp
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kq
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kr
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kw
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kx
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ky
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct kz
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct la
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct lb
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct lc
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ld
    {
    }
}
