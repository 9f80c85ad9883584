/*
 * Starts and stops the module's runtime and serves the host's plug-in entry points. The static
 * constructor builds a language-support record and runs its initialization, destroying the record
 * afterwards in every case. InitializeModule walks the vtable, default-domain, native, process and
 * app-domain phases in that order, storing a new error message before each one, and registers the
 * unload handler last. Shutdown runs encoded exit lists from the last entry to the first and drops
 * one lock reference per list. The rest hands out one lazily built class descriptor and its
 * strings, and works on native layouts by raw offsets: string words, aligned blocks and a growable
 * queue of delayed operations.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module1
{
    /// <summary>
    /// Every static here carries FixedAddressValueType, so its address does not move while the
    /// field lives.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainCount;
    /// <summary>
    /// Set during native startup below; UninitializeDefaultDomain shuts the native runtime down
    /// only when this is true.
    /// </summary>
    [FixedAddressValueType]
    internal static bool crtStarted;
    [FixedAddressValueType]
    internal static bool appDomainInitialized;
    [FixedAddressValueType]
    internal static bool processInitialized;
    [FixedAddressValueType]
    internal static bool defaultDomainFlag;
    /// <summary>
    /// Moves from uninitialized to initializing to initialized inside InitializeModule; finding
    /// initializing on entry makes InitializeModule throw.
    /// </summary>
    [FixedAddressValueType]
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    [FixedAddressValueType]
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    /// <summary>
    /// Encoded bounds of the module-wide exit list; _exit_callback decodes and runs them, then sets
    /// both to null and the size to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static void* onExitBeginModule;
    [FixedAddressValueType]
    internal static void* onExitEndModule;
    [FixedAddressValueType]
    internal static ulong exitListSizeModule;
    [FixedAddressValueType]
    internal static HINSTANCE__* hInstance;
    /// <summary>
    /// Built on the first LibClassDesc(0) call and returned unchanged on every later call.
    /// </summary>
    [FixedAddressValueType]
    internal static OctopusCLIClassDesc* classDescInstance;
    /// <summary>
    /// Unmanaged UTF-16 copies that LoadText makes on first request and keeps, so GetString returns
    /// the same pointer on each call.
    /// </summary>
    [FixedAddressValueType]
    internal static char* categoryText;
    [FixedAddressValueType]
    internal static char* classNameText;

    [SecurityCritical]
    static Module1()
    {
        CrtImplementationDetails.LanguageSupport support;
        // Constructed before the try, so the finally never destroys a record that was never built.
        ConstructLanguageSupport(&support);
        try
        {
            InitializeLanguageSupport(&support);
        }
        finally
        {
            // Runs even when initialization throws; the exception still leaves the static
            // constructor, so the type fails to initialize.
            DestroyLanguageSupport(&support);
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void InitializeModule(CrtImplementationDetails.LanguageSupport* support)
    {
        // Each phase first stores its own message in the support record. The failing-step test
        // expects the resulting ModuleLoadException to carry the message stored last, so the order
        // of these calls decides which phase a failure is blamed on.
        SetErrorMessage((gcroot<string>*)support, "The C++ module failed to load during vtable initialization.\n");
        // Nothing runs between the two writes, so this phase cannot fail; the writes only mark it
        // complete.
        vtablesProgress = CrtImplementationDetails.Progress.Started;
        vtablesProgress = CrtImplementationDetails.Progress.Finished;
        // Only the process's default app domain runs the default-domain setup; every other domain
        // skips it.
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (isDefaultDomain)
        {
            InitializeDefaultDomainSafe(support);
        }
        SetErrorMessage((gcroot<string>*)support, "The C++ module failed to load during native initialization.\n");
        nativeProgress = CrtImplementationDetails.Progress.Started;
        // Seeing initializing here throws, and that exception leaves with the native-phase
        // message. Seeing initialized skips the block and goes straight to the flags below.
        if (__scrt_current_native_startup_state == __scrt_native_startup_state.initializing)
        {
            throw new InvalidOperationException("The native startup of the C++ module is already under way.");
        }
        if (__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
        {
            __scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
            // Stores the instance handle of the module that contains Module1.
            hInstance = (HINSTANCE__*)Marshal.GetHINSTANCE(typeof(Module1).Module).ToPointer();
            crtStarted = true;
            __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
        }
        processInitialized = true;
        nativeProgress = CrtImplementationDetails.Progress.Finished;
        SetErrorMessage((gcroot<string>*)support, "The C++ module failed to load during process initialization.\n");
        perProcessProgress = CrtImplementationDetails.Progress.Started;
        perProcessProgress = CrtImplementationDetails.Progress.Finished;
        SetErrorMessage((gcroot<string>*)support, "The C++ module failed to load during appdomain initialization.\n");
        perAppDomainProgress = CrtImplementationDetails.Progress.Started;
        // Creates the app-domain exit list before the flag is raised; after first use the tests
        // find __onexitbegin_app_domain non-null.
        _initatexit_app_domain();
        appDomainInitialized = true;
        perAppDomainProgress = CrtImplementationDetails.Progress.Finished;
        // Runs only after every phase has finished, so only a fully started module gets an unload
        // handler. Setting domainInitialized to 1 is the final mark.
        RegisterUnloadHandler(support);
        domainInitialized = 1;
    }

    [SecurityCritical]
    internal static void InitializeDefaultDomain()
    {
        _initatexit_m();
        defaultDomainFlag = true;
    }

    [SecurityCritical]
    internal static void UninitializeDefaultDomain()
    {
        if (crtStarted)
        {
            UninitializeNativeCrt(null);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsManagedInitNeeded()
    {
        // Stays true until the app-domain phase has reached Finished, including for a module that
        // failed partway through.
        return perAppDomainProgress != CrtImplementationDetails.Progress.Finished;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeInitNeeded()
    {
        return nativeProgress != CrtImplementationDetails.Progress.Finished;
    }

    [SecurityCritical]
    internal static void CallExitList(void* onExitBegin, void* onExitEnd)
    {
        // Both bounds are stored encoded and must be decoded first; end points one past the last
        // slot.
        void** begin = (void**)DecodePointer(onExitBegin);
        void** end = (void**)DecodePointer(onExitEnd);
        // The pre-decrement walks from the last slot back to begin, so a list [a, b] runs b and
        // then a. When begin equals end, nothing runs.
        while (--end >= begin)
        {
            // Each slot is encoded on its own; a slot that decodes to null is skipped.
            delegate*<void> function = (delegate*<void>)DecodePointer(*end);
            if (function != null)
            {
                function();
            }
        }
        // The block is released with FreeHGlobal, so it must come from that allocator. Callers
        // null the bounds afterwards so the block is neither walked nor freed a second time.
        Marshal.FreeHGlobal(new IntPtr(begin));
    }

    [SecurityCritical]
    internal static void _app_exit_callback()
    {
        // The first call nulls the begin pointer, so a second call does nothing; the unload test
        // calls twice and expects one exit call.
        if (__onexitbegin_app_domain != null)
        {
            CallExitList(__onexitbegin_app_domain, __onexitend_app_domain);
            __onexitbegin_app_domain = null;
            __onexitend_app_domain = null;
            __exit_list_size_app_domain = 0;
            // Each list that ran gives back one lock reference; after unload the test finds the
            // lock cannot be entered until a new reference is acquired.
            ReleaseLockReference();
        }
    }

    [SecurityCritical]
    internal static void _exit_callback()
    {
        // Same pattern for the module-wide list: it runs once, its fields are cleared and one lock
        // reference is released.
        if (onExitBeginModule != null)
        {
            CallExitList(onExitBeginModule, onExitEndModule);
            onExitBeginModule = null;
            onExitEndModule = null;
            exitListSizeModule = 0;
            ReleaseLockReference();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static object GetLockObject()
    {
        object result = null;
        // GetLockHandle yields a boxed GCHandle, or null when none exists; with no handle the
        // result is null.
        ValueType handle = GetLockHandle();
        if (handle != null)
        {
            result = ((GCHandle)handle).Target;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void SetLockObject(object value)
    {
        ValueType handle = GetLockHandle();
        // The first call allocates a normal, strong GCHandle and stores it as a raw pointer. Later
        // calls retarget that same handle instead of allocating another.
        if (handle == null)
        {
            lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
        }
        else
        {
            GCHandle gcHandle = (GCHandle)handle;
            gcHandle.Target = value;
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        ValueType handle = GetLockHandle();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            // Cleared after Free so GetLockHandle reports no handle, and a second ReleaseLock does
            // nothing rather than freeing the handle again.
            lockHandle = null;
        }
    }

    internal static int LibNumberClasses()
    {
        // Must agree with LibClassDesc, which answers only index 0.
        return 1;
    }

    internal static ClassDesc* LibClassDesc(int i)
    {
        ClassDesc* result = null;
        // Index 0 builds the descriptor on first use and then reuses it. Any other index, such as
        // 1 or -1, gives null, which the host program prints for LibClassDesc(count).
        if (i == 0)
        {
            if (classDescInstance == null)
            {
                // The memory comes from @new, sized for the plug-in's descriptor, and is
                // constructed in place as a ClassDesc2.
                classDescInstance = (OctopusCLIClassDesc*)ConstructClassDesc2((ClassDesc2*)@new((ulong)sizeof(OctopusCLIClassDesc)));
            }
            result = (ClassDesc*)classDescInstance;
        }
        return result;
    }

    internal static void* Create(OctopusCLIClassDesc* classDesc, int loading)
    {
        // Both arguments are ignored; each call allocates and constructs a new plug-in object,
        // which DeletePlugin must later destroy and free with the same size.
        return ConstructGUP((GUP*)@new((ulong)sizeof(OctopusCLI)));
    }

    internal static void DeletePlugin(OctopusCLI* plugin)
    {
        // Destruction runs before the memory is released, and the size given to delete matches the
        // size Create allocated.
        DestroyGUP((GUP*)plugin);
        delete(plugin, (ulong)sizeof(OctopusCLI));
    }

    internal static char* GetString(int id)
    {
        char* result = null;
        // Only ids 2 and 3 have text; any other id returns null.
        if (id == 2)
        {
            result = LoadText(ref categoryText, "Octopus");
        }
        else if (id == 3)
        {
            result = LoadText(ref classNameText, "OctopusCLI");
        }
        return result;
    }

    internal static char* LoadText(ref char* text, string value)
    {
        // Copies value into unmanaged memory only while the cache slot is null, then returns the
        // cached pointer. Every caller gets the same block, so callers must not free it.
        if (text == null)
        {
            text = (char*)Marshal.StringToHGlobalUni(value).ToPointer();
        }
        return text;
    }

    /// <summary>
    /// Writes the two 32-bit halves of the 8-byte id in order and returns the same pointer, so the
    /// call can be used inside an expression.
    /// </summary>
    internal static Class_ID* ConstructClassId(Class_ID* classId, uint partA, uint partB)
    {
        ((uint*)classId)[0] = partA;
        ((uint*)classId)[1] = partB;
        return classId;
    }

    internal static void DestroyException(std.exception* exception)
    {
        // The 24-byte exception holds its 16-byte __std_exception_data at offset 8, so 8 + 16
        // fills it exactly.
        __std_exception_destroy((__std_exception_data*)((byte*)exception + 8));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLargeMode(std._String_val* value)
    {
        // Word 3 is the capacity. The inline buffer holds 15 characters plus a terminator, so a
        // capacity above 15 means the text is on the heap: TidyInit's 15 counts as small, and the
        // test's 31 counts as large.
        return ((ulong*)value)[3] > 15;
    }

    internal static void ConstructStorage(std._String_val* value)
    {
        // Zeroes the size (word 2) and the capacity (word 3) after the buffer union is
        // constructed; this capacity of 0 differs from TidyInit's 15.
        ConstructBxty((std._String_val._Bxty*)value);
        ((ulong*)value)[2] = 0;
        ((ulong*)value)[3] = 0;
    }

    /// <summary>
    /// Puts the string in its empty small state: size 0, capacity 15, and a first character of 0,
    /// so the inline buffer reads as empty text.
    /// </summary>
    internal static void TidyInit(std.basic_string* text)
    {
        ((ulong*)text)[2] = 0;
        ((ulong*)text)[3] = 15;
        *(sbyte*)text = 0;
    }

    internal static void* AllocateManuallyVectorAligned(ulong bytes)
    {
        // The 47 spare bytes guarantee that rounding down to 32 still leaves at least 16 bytes
        // before the result and the full size after it. For a block at 0x1000, 0x102F & ~31 gives
        // 0x1020, with the back pointer stored at 0x1018.
        ulong container = (ulong)@new(bytes + 47);
        void* result = (void*)((container + 47) & ~31UL);
        ((ulong*)result)[-1] = container;
        return result;
    }

    internal static void DeallocateSized(void* ptr, ulong bytes)
    {
        // Sizes of 4096 bytes or more are treated as blocks from the aligned allocator: the real
        // start is read from the slot before ptr, and the size grows by the same 47. The caller
        // must pass the byte count it allocated with, or the wrong path is taken.
        if (bytes >= 4096)
        {
            bytes += 47;
            ptr = (void*)((ulong*)ptr)[-1];
        }
        delete(ptr, bytes);
    }

    /// <summary>
    /// These Reset and Destroy helpers make the same call for different holder types, each passing
    /// the holder, seen as the address of its single 8-byte pointer slot, to zfree.
    /// </summary>
    internal static void ResetKh(std.kh* value)
    {
        zfree((void**)value);
    }

    internal static void ResetKj(std.kj* value)
    {
        zfree((void**)value);
    }

    internal static void ResetKl(std.kl* value)
    {
        zfree((void**)value);
    }

    internal static void ResetKn(std.kn* value)
    {
        zfree((void**)value);
    }

    internal static void ResetKp(std.kp* value)
    {
        zfree((void**)value);
    }

    internal static void ResetKr(std.kr* value)
    {
        zfree((void**)value);
    }

    internal static void ResetKx(std.kx* value)
    {
        zfree((void**)value);
    }

    internal static void ResetKz(std.kz* value)
    {
        zfree((void**)value);
    }

    internal static void ResetLb(std.lb* value)
    {
        zfree((void**)value);
    }

    internal static void ResetLd(std.ld* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyKh(std.kh* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyKj(std.kj* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyKl(std.kl* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyKn(std.kn* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyKp(std.kp* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyKr(std.kr* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyKx(std.kx* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyKz(std.kz* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyLb(std.lb* value)
    {
        zfree((void**)value);
    }

    internal static void DestroyLd(std.ld* value)
    {
        zfree((void**)value);
    }

    internal static void PushToQueue(MaxSDK.Array* queue, DelayedMatrix3.DelayedOp* op)
    {
        // The queue is read as three 64-bit words, in the order that the MaxSDK.Array note gives.
        ulong* array = (ulong*)queue;
        ulong size = (ulong)sizeof(DelayedMatrix3.DelayedOp);
        if (array[1] == array[2])
        {
            // Grows only when the count reaches the capacity: 0 becomes 4, then 8, then 16. The
            // old ops are copied into the new array before the old array is deleted.
            ulong capacity = array[2] == 0 ? 4 : array[2] * 2;
            void* grown = UtilAllocateMemory(capacity * size);
            if (array[0] != 0)
            {
                memcpy(grown, (void*)array[0], array[1] * size);
                DeleteOpArray((DelayedMatrix3.DelayedOp*)array[0]);
            }
            array[0] = (ulong)grown;
            array[2] = capacity;
        }
        // The op is copied byte for byte into the slot at the current count; with a count of 4 and
        // 32-byte ops it lands at byte 128.
        memcpy((byte*)array[0] + array[1] * size, op, size);
        array[1]++;
    }

    internal static void DestroyQueue(MaxSDK.Array* queue)
    {
        ulong* array = (ulong*)queue;
        // Destructs every live op, frees the array and then zeroes all three words, so the queue
        // is empty and a second call skips the free.
        if (array[0] != 0)
        {
            DestructOpArray((DelayedMatrix3.DelayedOp*)array[0], array[1]);
            DeleteOpArray((DelayedMatrix3.DelayedOp*)array[0]);
        }
        array[0] = 0;
        array[1] = 0;
        array[2] = 0;
    }

    internal static void ClearDelayedMatrix3(DelayedMatrix3* matrix)
    {
        // Destructs the queued ops but keeps the array and its capacity, resetting only the count,
        // so later pushes reuse the storage.
        ulong* array = (ulong*)&matrix->mQueue;
        DestructOpArray((DelayedMatrix3.DelayedOp*)array[0], array[1]);
        array[1] = 0;
    }

    internal static void DestroyDelayedMatrix3(DelayedMatrix3* matrix)
    {
        DestroyQueue((MaxSDK.Array*)&matrix->mQueue);
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void __ehvec_dtor(void* ptr, ulong size, ulong count, delegate*<void*, void> destructor)
    {
        // Starts one past the last element and steps back one size each turn, so elements are
        // destroyed from the last to the first. For three 4-byte ints at p, the order is p+8, p+4,
        // p; a count of 0 does nothing.
        byte* element = (byte*)ptr + size * count;
        while (count-- > 0)
        {
            element -= size;
            destructor(element);
        }
    }
}
