/*
 * Bridges managed code to a native plugin library through Octopus.dll and KERNEL32 imports for
 * memory, strings, matrices, exceptions and plugin descriptors, and adds the helpers that
 * mixed-mode module startup and shutdown need. Many small bodies fill in default native members
 * for interfaces, class descriptors and the plugin: they return fixed values, hand back their
 * argument, or cast to a base type and delegate. GCHandle slots let native structs hold managed
 * objects, such as a resolver, a managed instance or an error string, through an alloc, set, get,
 * free sequence. Module setup takes a reference on a shared lock object, builds encoded at-exit
 * lists, and counts domains. InitializeLanguageSupport drives loading and turns any failure into a
 * ModuleLoadException carrying the last stage message.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal unsafe partial class Module1
{
    /// <summary>
    /// End pointer of the per-domain exit list; _initatexit_app_domain sets it equal to the begin
    /// pointer, so a fresh list holds no entries. FixedAddressValueType keeps this static at one
    /// address so native code can point at it.
    /// </summary>
    [FixedAddressValueType]
    internal static void* __onexitend_app_domain;
    /// <summary>
    /// Raw form of the GCHandle for the shared lock object. GetLockHandle rebuilds the handle from
    /// this pointer only when it is non-null, and ResetLockObject clears it before storing a new
    /// object.
    /// </summary>
    [FixedAddressValueType]
    internal static void* lockHandle;
    /// <summary>
    /// Reference count on the shared lock, raised by AddLockReference and lowered by
    /// RemoveLockReference; reaching zero triggers ReleaseLock. It is reset to 0 whenever a fresh
    /// lock object is created.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;
    /// <summary>
    /// Capacity of the per-domain exit list in entries; 32 entries of 8 bytes fill the 256-byte
    /// block allocated in _initatexit_app_domain.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;
    /// <summary>
    /// Begin pointer of the per-domain exit list, stored in EncodePointer form, so it must pass
    /// through DecodePointer before it is dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal static void* __onexitbegin_app_domain;
    /// <summary>
    /// Set to 1 by OnDomainUnload with Interlocked.Exchange; only the caller that sees the old
    /// value 0 runs teardown, so repeated or concurrent unload events tear down once.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainUninitialized;
    /// <summary>
    /// Stage marker for vtable setup; ResetVtablesProgress puts it back to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress vtablesProgress;
    /// <summary>
    /// Stage marker for per-domain setup; ResetPerAppDomainProgress puts it back to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress perAppDomainProgress;
    /// <summary>
    /// OnDomainUnload does nothing while this is 0; ResetDomainInitialized clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainInitialized;
    /// <summary>
    /// Cleared by ResetIsDefaultDomain.
    /// </summary>
    [FixedAddressValueType]
    internal static bool isDefaultDomain;
    /// <summary>
    /// Stage marker for native setup; ResetNativeProgress puts it back to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress nativeProgress;
    /// <summary>
    /// Stage marker for per-process setup; ResetPerProcessProgress puts it back to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress perProcessProgress;

    /// <summary>
    /// Reverses EncodePointer; the exit-list pointers are kept encoded and need this before use.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Used by both _initatexit functions to store the exit-list start address in encoded form.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* EncodePointer(void* _Ptr);

    /// <summary>
    /// Each Octopus.dll import uses Cdecl with SetLastError, so after a call
    /// Marshal.GetLastWin32Error reports that call's last error value.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyOutOfRangeException(MaxSDK.Util.OutOfRangeException* outOfRangeException);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern Point3* ConstructPoint3(Point3* point3, float x, float y, float z);

    /// <summary>
    /// Takes two OutOfRangeException pointers; the overload with a char pointer as its second
    /// argument is declared further down.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern MaxSDK.Util.OutOfRangeException* ConstructOutOfRangeException(MaxSDK.Util.OutOfRangeException* outOfRangeException, MaxSDK.Util.OutOfRangeException* otherOutOfRangeException);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ConstructFPInterfaceDesc(FPInterfaceDesc* fPInterfaceDesc);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    /// <summary>
    /// Overload that takes a location as well as a size; the one-argument form follows.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* NativeAllocate(ulong size, void* where);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* NativeAllocate(ulong size);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NativeFree(void* block);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NativeRelease(void* block);

    /// <summary>
    /// Interface_ID is passed by value, not by pointer.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern FPInterface* GetCOREInterface(Interface_ID id);

    /// <summary>
    /// The SecureCopy variants call this to zero the whole destination when a copy cannot be done.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* memset(void* destination, int value, ulong count);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

    /// <summary>
    /// The header goes in by address (TabHdr**), not by value.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int TBCopy(TabHdr** header, int at, void* items, int count);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyFPMixinInterface(FPMixinInterface* fPMixinInterface);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void CopyBitArray(BitArray* bitArray1, BitArray* bitArray2);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WStr* CopyWStr(WStr* wStr1, WStr* wStr2);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyWStr(WStr* wStr);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ConstructMatrix3(Matrix3* matrix);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ConstructMatrix3(Matrix3* matrix, Point3* point3);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void RotateMatrixX(Matrix3* matrix, float a);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void RotateMatrixY(Matrix3* matrix, float a);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void RotateMatrixZ(Matrix3* matrix, float a);

    /// <summary>
    /// The native bool comes back as a single byte (UnmanagedType.U1).
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool WStrEquals(WStr* wStr, char* c);

    /// <summary>
    /// Takes the address of the pointer, not the pointer itself.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void zfree(void** p);

    /// <summary>
    /// The SecureCopy variants write their error code through the pointer this returns before
    /// calling _invalid_parameter_noinfo.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int* _errno();

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern MaxSDK.Util.OutOfRangeException* ConstructOutOfRangeException(MaxSDK.Util.OutOfRangeException* outOfRangeException, char* c);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyInterfaceServer(InterfaceServer* interfaceServer);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ResetFPValue(FPValue* value);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern FPValue* CopyFPValue(FPValue* fPValue1, FPValue* fPValue2);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int TBDelete(TabHdr** header, int start, int count, int size);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyBaseInterface(BaseInterface* baseInterface);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern BaseInterface* GetBaseInterface(BaseInterface* baseInterface, Interface_ID type);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __ExceptionPtrDestroy(void* exceptionPtr);

    /// <summary>
    /// Sized delete: the caller supplies the block size along with the pointer.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* ptr, ulong size);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo();

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_copy(__std_exception_data* source, __std_exception_data* destination);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern MacroButtonData* CopyMacroButtonData(MacroButtonData* target, MacroButtonData* source);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void UtilDeallocateMemory(void* mem);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __ExceptionPtrCopy(void* exceptionPtr1, void* exceptionPtr2);

    /// <summary>
    /// AllocateDefault calls this for blocks of 1 to 4095 bytes.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* @new(ulong size);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int Assert(int condition, char* expression, char* file, char* line);

    /// <summary>
    /// Declared from KERNEL32, unlike the Octopus.dll imports around it.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "AddDllDirectory", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* AddDllDirectory(char* newDirectory);

    /// <summary>
    /// Used by SecureCopy, CopyChars and CopyStorageBytes; no overlap handling is added on this
    /// side.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* memcpy(void* destination, void* source, ulong count);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void UtilOutOfMemoryException();

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* UtilAllocateMemory(ulong size);

    /// <summary>
    /// Has no DllImport: MethodImplOptions.Unmanaged with PreserveSig marks its body as native code
    /// in this module, not an export of another DLL. The same holds for the other declarations
    /// carrying only MethodImpl.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeallocateBytes(void* ptr, ulong size);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_destroy(__std_exception_data* data);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void PreRotateMatrix(Matrix3* matrix, Quat* quat);

    /// <summary>
    /// Returns a WStr pointer and takes the caller's WStr storage as its first argument.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WStr* GetWindowTextW(WStr* wstr, HWND__* hwnd);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern GUP* ConstructGUP(GUP* gup);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyGUP(GUP* gup);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ClassDesc2* ConstructClassDesc2(ClassDesc2* classDesc);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyClassDesc2(ClassDesc2* classDesc2);

    /// <summary>
    /// Four-argument form; the three-argument overload further down always passes 0 for mapId.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool SetUserDlgProc(ClassDesc2* classDesc2, ParamBlockDesc2* paramBlockDesc, short mapId, ParamMap2UserDlgProc* paramMap2UserDlgProc);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* eptr);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void** __current_exception_context();

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void** __current_exception();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* _getFiberPtrId();

    /// <summary>
    /// UninitializeNativeCrt calls this only while crtStarted is true.
    /// </summary>
    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint dwMilliseconds);

    [DllImport("Octopus.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// _Init_thread_wait, _Init_thread_notify, _Init_thread_lock and _Init_thread_unlock are
    /// native-only declarations with no managed body.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_wait(uint ms);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_notify();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_unlock();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_lock();

    /// <summary>
    /// Placement form: nothing is allocated, size is ignored and the caller's address comes back
    /// unchanged.
    /// </summary>
    internal static void* @new(ulong size, void* where, g.__clr_placement_new_t placement)
    {
        void* result = where;
        return result;
    }

    /// <summary>
    /// Matching placement delete; nothing was allocated, so there is nothing to free.
    /// </summary>
    internal static void delete(void* ptr, void* where, g.__clr_placement_new_t placement)
    {
    }

    /// <summary>
    /// Two-argument placement form, likewise returning where untouched.
    /// </summary>
    internal static void* @new(ulong size, void* where)
    {
        return where;
    }

    /// <summary>
    /// Destroy chain: bad_array_new_length goes to bad_alloc, which goes to DestroyException; each
    /// step casts the same address to the base type.
    /// </summary>
    internal static void DestroyBadAlloc(std.bad_alloc* exception)
    {
        DestroyException((std.exception*)exception);
    }

    internal static void DestroyBadArrayNewLength(std.bad_array_new_length* exception)
    {
        DestroyBadAlloc((std.bad_alloc*)exception);
    }

    /// <summary>
    /// Hands the exception_ptr storage to the native destroyer.
    /// </summary>
    internal static void DestroyExceptionPtr(std.exception_ptr* exceptionPtr)
    {
        __ExceptionPtrDestroy(exceptionPtr);
    }

    /// <summary>
    /// Copies right into exceptionPtr natively and returns the left operand, so assignments can be
    /// chained.
    /// </summary>
    internal static std.exception_ptr* AssignExceptionPtr(std.exception_ptr* exceptionPtr, std.exception_ptr* right)
    {
        __ExceptionPtrCopy(exceptionPtr, right);
        return exceptionPtr;
    }

    /// <summary>
    /// Bounds-checked copy returning 0 on success or an error code. Example: destinationSize 16,
    /// sourceSize 32, both pointers non-null; the third branch zeroes 16 bytes, stores 34 in errno,
    /// calls the invalid-parameter hook and returns 34. With sourceSize 0 it returns 0 without
    /// looking at either pointer.
    /// </summary>
    internal static int SecureCopy(void* destination, ulong destinationSize, void* source, ulong sourceSize)
    {
        int result;
        // An empty copy succeeds first, even when destination or source is null.
        if (sourceSize == 0)
        {
            result = 0;
        }
        else if (destination == null)
        {
            *_errno() = 22;
            // A null destination is reported without touching any memory, since there is nowhere
            // to write.
            _invalid_parameter_noinfo();
            result = 22;
        }
        else if (source == null || destinationSize < sourceSize)
        {
            // On a null source or a short destination, the destination is wiped first, so the
            // caller never sees a partial copy.
            memset(destination, 0, destinationSize);
            if (source == null)
            {
                *_errno() = 22;
                _invalid_parameter_noinfo();
                result = 22;
            }
            else if (destinationSize < sourceSize)
            {
                *_errno() = 34;
                _invalid_parameter_noinfo();
                result = 34;
            }
            else
            {
                result = 22;
            }
        }
        else
        {
            // Only reached with both pointers non-null and destinationSize at least sourceSize;
            // exactly sourceSize bytes are copied.
            memcpy(destination, source, sourceSize);
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Casts to the base OutOfRangeException and uses its native destructor.
    /// </summary>
    internal static void DestroyTabOutOfRangeException(MaxSDK.Util.TabOutOfRangeException* exception)
    {
        DestroyOutOfRangeException((MaxSDK.Util.OutOfRangeException*)exception);
    }

    /// <summary>
    /// Interfaces here are not counted: the lifetime is always noRelease, AcquireInterface returns
    /// its argument, and ReleaseInterface and DeleteInterface do nothing.
    /// </summary>
    internal static BaseInterface.LifetimeType GetInterfaceLifetime(BaseInterface* baseInterface)
    {
        return BaseInterface.LifetimeType.noRelease;
    }

    /// <summary>
    /// No callback is ever stored; registration always reports false and unregistration is a no-op.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool RegisterNotifyCallback(BaseInterface* baseInterface, InterfaceNotifyCallback* callback)
    {
        return false;
    }

    internal static void UnRegisterNotifyCallback(BaseInterface* baseInterface, InterfaceNotifyCallback* callback)
    {
    }

    internal static BaseInterface* AcquireInterface(BaseInterface* baseInterface)
    {
        BaseInterface* result = baseInterface;
        return result;
    }

    internal static void ReleaseInterface(BaseInterface* baseInterface)
    {
    }

    internal static void DeleteInterface(BaseInterface* baseInterface)
    {
    }

    /// <summary>
    /// Cloning always yields null, whatever remapDir holds.
    /// </summary>
    internal static BaseInterface* CloneInterface(BaseInterface* baseInterface, void* remapDir)
    {
        return null;
    }

    /// <summary>
    /// Largest long value, used as the "forever" value.
    /// </summary>
    internal static long GetForever()
    {
        return long.MaxValue;
    }

    internal static void* AllocateDefault(ulong bytes)
    {
        void* result = @new(bytes);
        return result;
    }

    /// <summary>
    /// ContainerOrphanAll, ContainerSwap and ContainerAllocProxy keep no iterator bookkeeping and
    /// do nothing.
    /// </summary>
    internal static void ContainerOrphanAll(std._Container_base0* container)
    {
    }

    internal static void ContainerSwap(std._Container_base0* container, std._Container_base0* other)
    {
    }

    internal static void ContainerAllocProxy(std._Container_base0* container, std._Fake_allocator* allocator)
    {
    }

    /// <summary>
    /// Copies the first 8 bytes of right into iterator and returns iterator; nothing else in either
    /// object is touched.
    /// </summary>
    internal static std._Iterator_base12* AssignIterator(std._Iterator_base12* iterator, std._Iterator_base12* right)
    {
        *(long*)iterator = *(long*)right;
        std._Iterator_base12* result = iterator;
        return result;
    }

    /// <summary>
    /// Returns the proxy unchanged; the allocator and container are ignored.
    /// </summary>
    internal static std._Fake_proxy_ptr_impl* ConstructFakeProxy(std._Fake_proxy_ptr_impl* proxy, std._Fake_allocator* allocator, std._Container_base0* container)
    {
        return proxy;
    }

    internal static void ReleaseFakeProxy(std._Fake_proxy_ptr_impl* proxy)
    {
    }

    /// <summary>
    /// Returns target without copying anything from source.
    /// </summary>
    internal static std.jr* AssignJr(std.jr* target, std.jr* source)
    {
        return target;
    }

    /// <summary>
    /// runtime_error teardown casts to exception and delegates; range_error and _System_error both
    /// route through here.
    /// </summary>
    internal static void DestroyRuntimeError(std.runtime_error* exception)
    {
        DestroyException((std.exception*)exception);
    }

    internal static void DestroyRangeError(std.range_error* exception)
    {
        DestroyRuntimeError((std.runtime_error*)exception);
    }

    /// <summary>
    /// system_error goes to _System_error, then runtime_error, then exception, all at the same
    /// address.
    /// </summary>
    internal static void DestroySystemErrorBase(std._System_error* exception)
    {
        DestroyRuntimeError((std.runtime_error*)exception);
    }

    internal static void DestroySystemError(std.system_error* exception)
    {
        DestroySystemErrorBase((std._System_error*)exception);
    }

    /// <summary>
    /// bad_cast and bad_weak_ptr go straight to DestroyException.
    /// </summary>
    internal static void DestroyBadCast(std.bad_cast* exception)
    {
        DestroyException((std.exception*)exception);
    }

    internal static void DestroyBadWeakPtr(std.bad_weak_ptr* exception)
    {
        DestroyException((std.exception*)exception);
    }

    /// <summary>
    /// ios_base.failure follows the system_error chain down to DestroyException.
    /// </summary>
    internal static void DestroyIosFailure(std.ios_base.failure* exception)
    {
        DestroySystemError((std.system_error*)exception);
    }

    /// <summary>
    /// Function publishing is not supported here; every call returns -1 and leaves result
    /// untouched.
    /// </summary>
    internal static int InvokeFunction(FPInterface* fpInterface, short fid, int time, FPValue* result, FPParams* parameters)
    {
        return -1;
    }

    /// <summary>
    /// No action table is exposed, so callers get null and EnableActions ignores onOff.
    /// </summary>
    internal static ActionTable* GetInterfaceActionTable(FPInterface* fpInterface)
    {
        return null;
    }

    internal static void EnableActions(FPInterface* fpInterface, int onOff)
    {
    }

    internal static void InitInterfaceDesc(FPInterfaceDesc* interfaceDesc)
    {
    }

    /// <summary>
    /// Interface descriptors are never released: noRelease, and acquiring returns the same pointer.
    /// </summary>
    internal static BaseInterface.LifetimeType GetInterfaceDescLifetime(FPInterfaceDesc* interfaceDesc)
    {
        return BaseInterface.LifetimeType.noRelease;
    }

    internal static FPInterfaceDesc* AcquireInterfaceDesc(FPInterfaceDesc* interfaceDesc)
    {
        FPInterfaceDesc* result = interfaceDesc;
        return result;
    }

    /// <summary>
    /// Unlike the noRelease defaults above, mixin interfaces report serverControlled.
    /// </summary>
    internal static BaseInterface.LifetimeType GetMixinLifetime(FPMixinInterface* mixinInterface)
    {
        return BaseInterface.LifetimeType.serverControlled;
    }

    /// <summary>
    /// FPInterface teardown uses the BaseInterface destructor on the same address.
    /// </summary>
    internal static void DestroyFPInterface(FPInterface* fpInterface)
    {
        DestroyBaseInterface((BaseInterface*)fpInterface);
    }

    /// <summary>
    /// ResetFPValue clears the target before CopyFPValue fills it from the source; the target
    /// pointer is returned for chaining.
    /// </summary>
    internal static FPValue* AssignFPValue(FPValue* value, FPValue* from)
    {
        ResetFPValue(value);
        CopyFPValue(value, from);
        return value;
    }

    /// <summary>
    /// BitArray release does nothing here.
    /// </summary>
    internal static void ReleaseBitArray(BitArray* bitArray)
    {
    }

    /// <summary>
    /// Like each Reset pair below, reinterprets the pointer as the next type, resets through it,
    /// and returns the pointer it was given.
    /// </summary>
    internal static std.kg* ResetKg(std.kg* value)
    {
        ResetKh((std.kh*)value);
        return value;
    }

    internal static std.ki* ResetKi(std.ki* value)
    {
        ResetKj((std.kj*)value);
        return value;
    }

    internal static std.kk* ResetKk(std.kk* value)
    {
        ResetKl((std.kl*)value);
        return value;
    }

    internal static std.km* ResetKm(std.km* value)
    {
        ResetKn((std.kn*)value);
        return value;
    }

    internal static std.ko* ResetKo(std.ko* value)
    {
        ResetKp((std.kp*)value);
        return value;
    }

    internal static std.kq* ResetKq(std.kq* value)
    {
        ResetKr((std.kr*)value);
        return value;
    }

    /// <summary>
    /// Mesh release does nothing here.
    /// </summary>
    internal static void ReleaseMesh(Mesh* mesh)
    {
    }

    /// <summary>
    /// Both sizes are 64, so SecureCopy can only fail on a null pointer; its return code is
    /// discarded and matrix is returned regardless.
    /// </summary>
    internal static MaxSDK.Graphics.Matrix44* AssignMatrix44(MaxSDK.Graphics.Matrix44* matrix, MaxSDK.Graphics.Matrix44* from)
    {
        SecureCopy(matrix, 64, from, 64);
        return matrix;
    }

    internal static std.kw* ResetKw(std.kw* value)
    {
        ResetKx((std.kx*)value);
        return value;
    }

    internal static std.ky* ResetKy(std.ky* value)
    {
        ResetKz((std.kz*)value);
        return value;
    }

    internal static std.la* ResetLa(std.la* value)
    {
        ResetLb((std.lb*)value);
        return value;
    }

    internal static std.lc* ResetLc(std.lc* value)
    {
        ResetLd((std.ld*)value);
        return value;
    }

    /// <summary>
    /// SetMNMeshFlag and ClearMNMeshFlag leave the mesh untouched.
    /// </summary>
    internal static void SetMNMeshFlag(MNMesh* mesh, int flag, [MarshalAs(UnmanagedType.U1)] bool value)
    {
    }

    internal static void ClearMNMeshFlag(MNMesh* mesh, int flag)
    {
    }

    /// <summary>
    /// The op queue is handled as a MaxSDK.Array and the op is appended through PushToQueue.
    /// </summary>
    internal static void QueueDelayedOp(DelayedMatrix3.OpQueue* queue, DelayedMatrix3.DelayedOp* op)
    {
        PushToQueue((MaxSDK.Array*)queue, op);
    }

    /// <summary>
    /// Releasing a DelayedMatrix3 means clearing its pending state through ClearDelayedMatrix3.
    /// </summary>
    internal static void ReleaseDelayedMatrix3(DelayedMatrix3* matrix)
    {
        ClearDelayedMatrix3(matrix);
    }

    /// <summary>
    /// Queue teardown goes through the generic MaxSDK.Array destroyer.
    /// </summary>
    internal static void DestroyOpQueue(DelayedMatrix3.OpQueue* queue)
    {
        DestroyQueue((MaxSDK.Array*)queue);
    }

    /// <summary>
    /// Ignores the matrix; the node matrix is not changed.
    /// </summary>
    internal static void SetDelayedNodeMatrix(DelayedNodeMat* nodeMat, Matrix3* matrix)
    {
    }

    /// <summary>
    /// DelayedNodeMat is torn down as its DelayedMatrix3 base.
    /// </summary>
    internal static void DestroyDelayedNodeMat(DelayedNodeMat* nodeMat)
    {
        DestroyDelayedMatrix3((DelayedMatrix3*)nodeMat);
    }

    /// <summary>
    /// The slot's first 8 bytes hold a GCHandle in IntPtr form; it is rebuilt and its Target cast
    /// back. AllocResolverHandle must run first, and after FreeResolverHandle the slot holds 0.
    /// </summary>
    [SecuritySafeCritical]
    internal static AssemblyResolver GetResolver(gcroot<AssemblyResolver>* handle)
    {
        AssemblyResolver result;
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        result = (AssemblyResolver)gcHandle.Target;
        return result;
    }

    /// <summary>
    /// Replaces the object the existing handle points at; no new handle is made, so the slot keeps
    /// its value.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static gcroot<AssemblyResolver>* SetResolver(gcroot<AssemblyResolver>* handle, AssemblyResolver resolver)
    {
        gcroot<AssemblyResolver>* result;
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        gcHandle.Target = resolver;
        result = handle;
        return result;
    }

    /// <summary>
    /// Frees the GCHandle and zeroes the slot, so the same slot is not freed twice through a stale
    /// value.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void FreeResolverHandle(gcroot<AssemblyResolver>* handle)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        gcHandle.Free();
        *(long*)handle = 0;
    }

    /// <summary>
    /// Allocates a normal, unpinned GCHandle whose target starts as null and writes its IntPtr into
    /// the slot; SetResolver fills in the real object later.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static gcroot<AssemblyResolver>* AllocResolverHandle(gcroot<AssemblyResolver>* handle)
    {
        AssemblyResolver resolver = null;
        IntPtr addr = (IntPtr)GCHandle.Alloc(resolver);
        *(long*)handle = (long)addr.ToPointer();
        return handle;
    }

    /// <summary>
    /// Same handle scheme as GetResolver, for an OctopusManaged object.
    /// </summary>
    [SecuritySafeCritical]
    internal static OctopusManaged GetManaged(gcroot<OctopusManaged>* handle)
    {
        OctopusManaged result;
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        result = (OctopusManaged)gcHandle.Target;
        return result;
    }

    /// <summary>
    /// Same as GetManaged; the separate entry serves const access.
    /// </summary>
    [SecuritySafeCritical]
    internal static OctopusManaged GetManagedConst(gcroot<OctopusManaged>* handle)
    {
        OctopusManaged result;
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        result = (OctopusManaged)gcHandle.Target;
        return result;
    }

    /// <summary>
    /// Retargets the existing handle to managed and returns the same slot.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static gcroot<OctopusManaged>* SetManaged(gcroot<OctopusManaged>* handle, OctopusManaged managed)
    {
        gcroot<OctopusManaged>* result;
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        gcHandle.Target = managed;
        result = handle;
        return result;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot, the counterpart of AllocManagedHandle.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void FreeManagedHandle(gcroot<OctopusManaged>* handle)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)handle);
        gcHandle.Free();
        *(long*)handle = 0;
    }

    /// <summary>
    /// Creates the handle with a null target; SetManaged supplies the object later.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static gcroot<OctopusManaged>* AllocManagedHandle(gcroot<OctopusManaged>* handle)
    {
        OctopusManaged managed = null;
        IntPtr addr = (IntPtr)GCHandle.Alloc(managed);
        *(long*)handle = (long)addr.ToPointer();
        return handle;
    }

    /// <summary>
    /// Each Destroy pair below casts to the next type and delegates, with no work of its own.
    /// </summary>
    internal static void DestroyLc(std.lc* value)
    {
        DestroyLd((std.ld*)value);
    }

    internal static void DestroyLa(std.la* value)
    {
        DestroyLb((std.lb*)value);
    }

    internal static void DestroyKy(std.ky* value)
    {
        DestroyKz((std.kz*)value);
    }

    internal static void DestroyKw(std.kw* value)
    {
        DestroyKx((std.kx*)value);
    }

    internal static void DestroyKq(std.kq* value)
    {
        DestroyKr((std.kr*)value);
    }

    internal static void DestroyKo(std.ko* value)
    {
        DestroyKp((std.kp*)value);
    }

    internal static void DestroyKm(std.km* value)
    {
        DestroyKn((std.kn*)value);
    }

    internal static void DestroyKk(std.kk* value)
    {
        DestroyKl((std.kl*)value);
    }

    internal static void DestroyKi(std.ki* value)
    {
        DestroyKj((std.kj*)value);
    }

    internal static void DestroyKg(std.kg* value)
    {
        DestroyKh((std.kh*)value);
    }

    /// <summary>
    /// String teardown runs pair, then _String_val, then _Bxty, and DestroyBxty does nothing.
    /// </summary>
    internal static void DestroyCompressedPair(std._Compressed_pair* pair)
    {
        DestroyStringVal((std._String_val*)pair);
    }

    internal static void DestroyStringVal(std._String_val* value)
    {
        DestroyBxty((std._String_val._Bxty*)value);
    }

    /// <summary>
    /// The allocator lives at offset 0 of the string, so the string address itself is returned as
    /// the allocator.
    /// </summary>
    internal static std.allocator* GetAllocator(std.basic_string* text)
    {
        std.allocator* result = GetFirst((std._Compressed_pair*)text);
        return result;
    }

    internal static std.allocator* GetAllocatorConst(std.basic_string* text)
    {
        std.allocator* result = GetFirstConst((std._Compressed_pair*)text);
        return result;
    }

    /// <summary>
    /// Moves a string by copying its 32 storage bytes from right, then hands right to TidyInit; the
    /// copy has to come first because it reads from right.
    /// </summary>
    internal static void TakeContents(std.basic_string* text, std.basic_string* right)
    {
        CopyStorageBytes(text, right);
        TidyInit(right);
    }

    internal static void DestroyBxty(std._String_val._Bxty* buffer)
    {
    }

    /// <summary>
    /// When IsLargeMode reports true, the first 8 bytes of the value are read as a pointer to the
    /// characters; otherwise the characters sit inline at the value's own address.
    /// </summary>
    internal static sbyte* GetStringPointer(std._String_val* value)
    {
        sbyte* result = (sbyte*)value;
        if (IsLargeMode(value))
        {
            result = Unfancy(*(sbyte**)value);
        }
        return result;
    }

    /// <summary>
    /// Allocators carry no state, so construction just returns the target.
    /// </summary>
    internal static std.allocator* ConstructAllocator(std.allocator* allocator, std.allocator* other)
    {
        std.allocator* result = allocator;
        return result;
    }

    /// <summary>
    /// Copies count bytes with memcpy and returns the destination start.
    /// </summary>
    internal static sbyte* CopyChars(sbyte* first1, sbyte* first2, ulong count)
    {
        memcpy(first1, first2, count);
        return first1;
    }

    /// <summary>
    /// Returns a pointer to the larger value, with ties going to left. Example: left 5, right 5
    /// gives left; left 3, right 7 gives right.
    /// </summary>
    internal static ulong* MaxOf(ulong* left, ulong* right)
    {
        ulong* result;
        if (*left < *right)
        {
            result = right;
        }
        else
        {
            result = left;
        }
        return result;
    }

    /// <summary>
    /// The first member of the compressed pair shares its address, so the pair pointer is
    /// reinterpreted as the allocator.
    /// </summary>
    internal static std.allocator* GetFirst(std._Compressed_pair* pair)
    {
        std.allocator* result = (std.allocator*)pair;
        return result;
    }

    internal static std.allocator* GetFirstConst(std._Compressed_pair* pair)
    {
        std.allocator* result = (std.allocator*)pair;
        return result;
    }

    /// <summary>
    /// Forwards to ContainerSwap, which does nothing.
    /// </summary>
    internal static void SwapProxy(std.basic_string* text, std.basic_string* right)
    {
        ContainerSwap((std._Container_base0*)text, (std._Container_base0*)right);
    }

    /// <summary>
    /// Copies exactly 32 bytes, the whole inline storage block, whether the string is in large mode
    /// or not.
    /// </summary>
    internal static void CopyStorageBytes(std.basic_string* text, std.basic_string* right)
    {
        byte* destination = (byte*)GetStorage((std._String_val*)text);
        byte* source = (byte*)GetStorageConst((std._String_val*)right);
        memcpy(destination, source, 32);
    }

    /// <summary>
    /// count is used as a byte count; CheckedCount returns it unchanged before it reaches
    /// AllocateNewAligned.
    /// </summary>
    internal static sbyte* AllocateChars(std.allocator* allocator, ulong count)
    {
        sbyte* result = (sbyte*)AllocateNewAligned(CheckedCount(count));
        return result;
    }

    /// <summary>
    /// Size-aware release of a block from AllocateChars.
    /// </summary>
    internal static void DeallocateChars(std.allocator* allocator, sbyte* ptr, ulong count)
    {
        DeallocateSized(ptr, count);
    }

    internal static void AssignChar(sbyte* left, sbyte* right)
    {
        *left = *right;
    }

    /// <summary>
    /// Reports the largest ulong as the upper size bound.
    /// </summary>
    internal static ulong GetMaxSize(std.allocator* allocator)
    {
        return ulong.MaxValue;
    }

    /// <summary>
    /// Returns a pointer to the smaller value; ties again go to left, the same tie rule as MaxOf.
    /// </summary>
    internal static ulong* MinOf(ulong* left, ulong* right)
    {
        ulong* result;
        if (*right < *left)
        {
            result = right;
        }
        else
        {
            result = left;
        }
        return result;
    }

    internal static std.allocator* ForwardAllocator(std.allocator* arg)
    {
        return arg;
    }

    /// <summary>
    /// The forwarded allocator value is discarded; only the _String_val storage at the pair's
    /// address is set up.
    /// </summary>
    internal static std._Compressed_pair* ConstructCompressedPair(std._Compressed_pair* pair, std._One_then_variadic_args_t tag, std.allocator* value)
    {
        ForwardAllocatorArg(value);
        ConstructStorage((std._String_val*)pair);
        return pair;
    }

    /// <summary>
    /// Pointers need no teardown.
    /// </summary>
    internal static void DestroyPointer(sbyte** obj)
    {
    }

    /// <summary>
    /// Writes the 8-byte pointer held in value into obj's slot through placement new. In effect
    /// obj[0] becomes value[0].
    /// </summary>
    internal static void ConstructPointerCopy(sbyte** obj, sbyte** value)
    {
        *(long*)@new(8, VoidifyIterator(AddressOf(obj))) = *(long*)ForwardCopy(value);
    }

    internal static sbyte* Unfancy(sbyte* ptr)
    {
        return ptr;
    }

    /// <summary>
    /// Identical to the copy form; moving a raw pointer copies it.
    /// </summary>
    internal static void ConstructPointerMove(sbyte** obj, sbyte** value)
    {
        *(long*)@new(8, VoidifyIterator(AddressOf(obj))) = *(long*)ForwardMove(value);
    }

    internal static std._String_val* GetStorage(std._String_val* value)
    {
        return value;
    }

    internal static std._String_val* GetStorageConst(std._String_val* value)
    {
        return value;
    }

    /// <summary>
    /// Returns count unchanged with no range check in this form.
    /// </summary>
    internal static ulong CheckedCount(ulong count)
    {
        ulong result = count;
        return result;
    }

    /// <summary>
    /// Chooses the allocation path by size. Example: 5000 bytes takes the manual vector-aligned
    /// path, 100 bytes goes to AllocateDefault, and 0 returns null without allocating.
    /// </summary>
    internal static void* AllocateNewAligned(ulong bytes)
    {
        void* result;
        if (bytes >= 4096)
        {
            result = AllocateManuallyVectorAligned(bytes);
        }
        else if (bytes != 0)
        {
            result = AllocateDefault(bytes);
        }
        else
        {
            result = null;
        }
        return result;
    }

    /// <summary>
    /// Zeroes the first 8 bytes of the buffer and returns it.
    /// </summary>
    internal static std._String_val._Bxty* ConstructBxty(std._String_val._Bxty* buffer)
    {
        *(long*)buffer = 0;
        return buffer;
    }

    /// <summary>
    /// Frees the whole op array block; DestructOpArray runs no per-element teardown, so freeing is
    /// the only step.
    /// </summary>
    internal static void DeleteOpArray(DelayedMatrix3.DelayedOp* arrayBegin)
    {
        UtilDeallocateMemory(arrayBegin);
    }

    internal static void DestructOpArray(DelayedMatrix3.DelayedOp* arrayBegin, ulong length)
    {
    }

    internal static std.allocator* ForwardAllocatorArg(std.allocator* arg)
    {
        return arg;
    }

    internal static sbyte** AddressOf(sbyte** value)
    {
        return value;
    }

    internal static void* VoidifyIterator(sbyte** iterator)
    {
        return iterator;
    }

    internal static sbyte** ForwardCopy(sbyte** arg)
    {
        return arg;
    }

    internal static sbyte** ForwardMove(sbyte** arg)
    {
        return arg;
    }

    /// <summary>
    /// Placement new and delete for another tag type; both behave like the forms above.
    /// </summary>
    internal static void* @new(ulong size, void* where, f.__clr_placement_new_t placement)
    {
        void* result = where;
        return result;
    }

    internal static void delete(void* ptr, void* where, f.__clr_placement_new_t placement)
    {
    }

    /// <summary>
    /// Same checks, zeroing and return codes as SecureCopy.
    /// </summary>
    internal static int SecureCopyForClassDesc(void* destination, ulong destinationSize, void* source, ulong sourceSize)
    {
        int result;
        if (sourceSize == 0)
        {
            result = 0;
        }
        else if (destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            result = 22;
        }
        else if (source == null || destinationSize < sourceSize)
        {
            memset(destination, 0, destinationSize);
            if (source == null)
            {
                *_errno() = 22;
                _invalid_parameter_noinfo();
                result = 22;
            }
            else if (destinationSize < sourceSize)
            {
                *_errno() = 34;
                _invalid_parameter_noinfo();
                result = 34;
            }
            else
            {
                result = 22;
            }
        }
        else
        {
            memcpy(destination, source, sourceSize);
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// BeginCreate and EndCreate both return 0 and never use ip.
    /// </summary>
    internal static int BeginCreate(ClassDesc* classDesc, Interface* ip)
    {
        return 0;
    }

    internal static int EndCreate(ClassDesc* classDesc, Interface* ip)
    {
        return 0;
    }

    /// <summary>
    /// Always permits creation.
    /// </summary>
    internal static int OkToCreate(ClassDesc* classDesc, Interface* ip)
    {
        return 1;
    }

    /// <summary>
    /// Reports no parameter block descriptors and no action tables; GetActionTable returns null for
    /// every index.
    /// </summary>
    internal static int NumParamBlockDescs(ClassDesc* classDesc)
    {
        return 0;
    }

    internal static void EditClassParams(ClassDesc* classDesc, HWND__* hParent)
    {
    }

    internal static int NumActionTables(ClassDesc* classDesc)
    {
        return 0;
    }

    internal static ActionTable* GetActionTable(ClassDesc* classDesc, int index)
    {
        return null;
    }

    /// <summary>
    /// Manipulator support is off: every query returns 0 and both CreateManipulator overloads
    /// return null.
    /// </summary>
    internal static int IsManipulator(ClassDesc* classDesc)
    {
        return 0;
    }

    internal static int CanManipulate(ClassDesc* classDesc, ReferenceTarget* target)
    {
        return 0;
    }

    internal static int CanManipulateNode(ClassDesc* classDesc, INode* node)
    {
        return 0;
    }

    internal static Manipulator* CreateManipulator(ClassDesc* classDesc, ReferenceTarget* target, INode* node)
    {
        return null;
    }

    internal static Manipulator* CreateManipulator(ClassDesc* classDesc, INode* node)
    {
        return null;
    }

    /// <summary>
    /// Reports nothing to save, and Save and Load return IO_OK without touching the stream.
    /// </summary>
    internal static int NeedsToSave(ClassDesc* classDesc)
    {
        return 0;
    }

    internal static IOResult SaveClassDesc(ClassDesc* classDesc, ISave* isave)
    {
        return IOResult.IO_OK;
    }

    internal static IOResult LoadClassDesc(ClassDesc* classDesc, ILoad* iload)
    {
        return IOResult.IO_OK;
    }

    /// <summary>
    /// Returns the fixed value 0x7fffffff for every descriptor.
    /// </summary>
    internal static uint InitialRollupPageState(ClassDesc* classDesc)
    {
        return 0x7fffffff;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool UseOnlyInternalNameForScripting(ClassDesc* classDesc)
    {
        return false;
    }

    /// <summary>
    /// No parameter map, dialog proc or drawn representation is supplied.
    /// </summary>
    internal static IParamMap2* GetParamMap(ClassDesc* classDesc, ParamBlockDesc2* paramBlockDesc)
    {
        return null;
    }

    internal static ParamMap2UserDlgProc* GetUserDlgProc(ClassDesc* classDesc, ParamBlockDesc2* paramBlockDesc)
    {
        return null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool DrawRepresentation(ClassDesc* classDesc, uint bkColor, HDC__* hDC, Box2* rect)
    {
        return false;
    }

    /// <summary>
    /// Every command returns 0 and the arguments are ignored.
    /// </summary>
    internal static long Execute(ClassDesc* classDesc, int cmd, ulong arg1, ulong arg2, ulong arg3)
    {
        return 0;
    }

    /// <summary>
    /// Three-argument convenience form that always targets map id 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool SetUserDlgProc(ClassDesc2* classDesc, ParamBlockDesc2* paramBlockDesc, ParamMap2UserDlgProc* proc)
    {
        bool result = SetUserDlgProc(classDesc, paramBlockDesc, 0, proc);
        return result;
    }

    /// <summary>
    /// No Qt widget is created; null is returned.
    /// </summary>
    internal static MaxSDK.QMaxParamBlockWidget* CreateQtWidget(ClassDesc2* classDesc, ReferenceMaker* owner, IParamBlock2* paramBlock, short paramMapID, WStr* rollupTitle, int* rollupFlags, int* rollupCategory)
    {
        return null;
    }

    internal static int IsPublic(OctopusCLIClassDesc* classDesc)
    {
        return 1;
    }

    /// <summary>
    /// Class name and internal name both come from GetString(3), so the two are always the same
    /// string.
    /// </summary>
    internal static char* GetClassName(OctopusCLIClassDesc* classDesc)
    {
        char* result = GetString(3);
        return result;
    }

    /// <summary>
    /// Fixed superclass id, independent of the descriptor.
    /// </summary>
    internal static uint GetSuperClassId(OctopusCLIClassDesc* classDesc)
    {
        return 0x10e0;
    }

    /// <summary>
    /// Fills the caller's Class_ID with two fixed 32-bit parts and returns that same pointer.
    /// </summary>
    internal static Class_ID* GetClassId(OctopusCLIClassDesc* classDesc, Class_ID* classId)
    {
        ConstructClassId(classId, 1525621743u, 1391325345u);
        Class_ID* result = classId;
        return result;
    }

    /// <summary>
    /// Category text comes from GetString(2).
    /// </summary>
    internal static char* GetCategory(OctopusCLIClassDesc* classDesc)
    {
        char* result = GetString(2);
        return result;
    }

    /// <summary>
    /// Returns the module-wide hInstance; the descriptor argument plays no part.
    /// </summary>
    internal static HINSTANCE__* GetHInstance(OctopusCLIClassDesc* classDesc)
    {
        HINSTANCE__* result = hInstance;
        return result;
    }

    internal static char* GetInternalName(OctopusCLIClassDesc* classDesc)
    {
        char* result = GetString(3);
        return result;
    }

    internal static void DestroyOctopusClassDesc(OctopusCLIClassDesc* classDesc)
    {
        DestroyClassDesc2((ClassDesc2*)classDesc);
    }

    /// <summary>
    /// Start returns 0; Stop, Control, Save and Load do nothing beyond returning 0 or IO_OK.
    /// </summary>
    internal static uint StartPlugin(OctopusCLI* plugin)
    {
        return 0;
    }

    internal static void StopPlugin(OctopusCLI* plugin)
    {
    }

    internal static ulong ControlPlugin(OctopusCLI* plugin, uint parameter)
    {
        return 0;
    }

    internal static IOResult SavePlugin(OctopusCLI* plugin, ISave* isave)
    {
        return IOResult.IO_OK;
    }

    internal static IOResult LoadPlugin(OctopusCLI* plugin, ILoad* iload)
    {
        return IOResult.IO_OK;
    }

    internal static void* @new(ulong size, void* where, o.__clr_placement_new_t placement)
    {
        return where;
    }

    internal static void delete(void* ptr, void* where, o.__clr_placement_new_t placement)
    {
    }

    /// <summary>
    /// Same logic as SecureCopy, kept as a separate copy.
    /// </summary>
    internal static int SecureCopyForPlugin(void* destination, ulong destinationSize, void* source, ulong sourceSize)
    {
        int result;
        if (sourceSize == 0)
        {
            result = 0;
        }
        else if (destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            result = 22;
        }
        else if (source == null || destinationSize < sourceSize)
        {
            memset(destination, 0, destinationSize);
            if (source == null)
            {
                *_errno() = 22;
                _invalid_parameter_noinfo();
                result = 22;
            }
            else if (destinationSize < sourceSize)
            {
                *_errno() = 34;
                _invalid_parameter_noinfo();
                result = 34;
            }
            else
            {
                result = 22;
            }
        }
        else
        {
            memcpy(destination, source, sourceSize);
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// The int count is cast to ulong unchecked before forwarding, so -1 arrives as
    /// 18446744073709551615.
    /// </summary>
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
    {
        __ehvec_dtor(ptr, size, (ulong)count, destructor);
    }

    /// <summary>
    /// Returns the lock handle boxed as a GCHandle, or null when none exists; the ValueType return
    /// type is what allows null.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            IntPtr intPtr = new IntPtr(lockHandle);
            return GCHandle.FromIntPtr(intPtr);
        }
        return null;
    }

    /// <summary>
    /// Clears lockHandle before SetLockObject stores the new object.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ResetLockObject(object value)
    {
        lockHandle = null;
        SetLockObject(value);
    }

    /// <summary>
    /// The lock counts as initialized whenever GetLockObject returns non-null.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// The first call creates the lock object and starts the count at 0, then increments it; two
    /// calls with no releases leave lockRefCount at 2.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockReference()
    {
        if (!IsLockInitialized())
        {
            ResetLockObject(new object());
            lockRefCount = 0;
        }
        lockRefCount++;
    }

    /// <summary>
    /// ReleaseLock runs only on the decrement that reaches 0. Example: after two AddLockReference
    /// calls, the second RemoveLockReference releases.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void RemoveLockReference()
    {
        lockRefCount--;
        if (lockRefCount == 0)
        {
            ReleaseLock();
        }
    }

    /// <summary>
    /// Blocks on the shared lock object; it must be paired with ExitLock on the same thread,
    /// because Monitor.Exit requires ownership.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Returns false only when no lock object exists; otherwise it blocks in EnterLock until the
    /// monitor is free, so there is no timeout.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            EnterLock();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Releases only when a lock object exists, and reports whether it did.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            ExitLock();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Takes a reference, which creates the lock on first use, and reports whether a lock object
    /// now exists.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcquireLockReference()
    {
        AddLockReference();
        return IsLockInitialized();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLockReference()
    {
        RemoveLockReference();
    }

    /// <summary>
    /// Allocates 256 unmanaged bytes for 32 entries and stores the start address encoded; begin
    /// equals end, so the list starts empty. Returns 1 on success and 0 when no lock reference
    /// could be taken.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static int _initatexit_m()
    {
        int result = 0;
        if (AcquireLockReference())
        {
            IntPtr addr = Marshal.AllocHGlobal(256);
            onExitBeginModule = (delegate*<void>*)EncodePointer(addr.ToPointer());
            onExitEndModule = onExitBeginModule;
            exitListSizeModule = 32;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same setup for the per-domain list, but the result is 1 even when the lock reference fails
    /// and nothing is allocated.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static int _initatexit_app_domain()
    {
        if (AcquireLockReference())
        {
            IntPtr addr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(addr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }
        return 1;
    }

    /// <summary>
    /// Wraps both the original failure and the later one in one exception.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// The handler is added to the module uninitializer; RegisterUnloadHandler passes
    /// OnDomainUnload here.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Returns false when __scrt_native_dllmain_reason is 0 or 1, and true for every other value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        uint reason = __scrt_native_dllmain_reason;
        switch (reason)
        {
            case 0:
            case 1:
                return false;
        }
        return true;
    }

    /// <summary>
    /// The cookie is never read and the result is always 0.
    /// </summary>
    [SecuritySafeCritical]
    internal static int __scrt_is_nonwritable_in_current_image(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when managed init is needed and the domain is not yet initialized, or when native init
    /// is needed, the process is not initialized, and native startup is still uninitialized.
    /// Example: managed init needed with appDomainInitialized false gives true, whatever the native
    /// flags are.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ShouldInitialize()
    {
        return (IsManagedInitNeeded() && !appDomainInitialized) || IsNativeInitNeeded() && !processInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetDefaultDomainFlag()
    {
        return defaultDomainFlag;
    }

    /// <summary>
    /// These Reset helpers put one flag or progress marker back to its starting value each.
    /// </summary>
    internal static void ResetDomainInitialized()
    {
        domainInitialized = 0;
    }

    internal static void ResetDomainUninitialized()
    {
        domainUninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetNativeProgress()
    {
        nativeProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetVtablesProgress()
    {
        vtablesProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetPerProcessProgress()
    {
        perProcessProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetPerAppDomainProgress()
    {
        perAppDomainProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    /// <summary>
    /// The message is set before the work, so a failure here reports this stage's text.
    /// </summary>
    [SecuritySafeCritical]
    internal static void InitializeDefaultDomainSafe(CrtImplementationDetails.LanguageSupport* support)
    {
        SetErrorMessage((gcroot<string>*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    /// <summary>
    /// Same stage-message pattern, set before the unload handler is registered.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void RegisterUnloadHandler(CrtImplementationDetails.LanguageSupport* support)
    {
        SetErrorMessage((gcroot<string>*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(OnDomainUnload));
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callbacks, then shuts down the native runtime only if it was started, clearing
    /// crtStarted so this part runs once; the process flag is cleared either way.
    /// </summary>
    [SecurityCritical]
    internal static int UninitializeNativeCrt(void* cookie)
    {
        _exit_callback();
        appDomainInitialized = false;
        if (crtStarted)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            crtStarted = false;
        }
        processInitialized = false;
        return 0;
    }

    /// <summary>
    /// Acts only when the domain was initialized and this is the first unload call. The domain
    /// count is decremented, this domain is torn down, and the default domain is torn down only
    /// when the count reaches 0.
    /// </summary>
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static void OnDomainUnload(object sender, EventArgs e)
    {
        if ((domainInitialized != 0) && (Interlocked.Exchange(ref domainUninitialized, 1) == 0))
        {
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Reverses the domain count increment after a failed load. Any exception raised during
    /// teardown is wrapped together with innerException into a nested load exception.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void Cleanup(CrtImplementationDetails.LanguageSupport* support, Exception innerException)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Sets up the error message slot inside support; DestroyLanguageSupport frees it.
    /// </summary>
    [SecurityCritical]
    internal static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        AllocErrorMessage((gcroot<string>*)support);
        return support;
    }

    [SecurityCritical]
    internal static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        FreeErrorMessage((gcroot<string>*)support);
    }

    /// <summary>
    /// The increment sits in an empty try's finally inside a constrained region, so the count and
    /// countIncremented change together. On failure, cleanup runs only if the count was raised,
    /// then a ModuleLoadException is thrown carrying the last stage message set through
    /// SetErrorMessage.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
    {
        bool countIncremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetErrorMessage((gcroot<string>*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref domainCount);
                countIncremented = true;
            }
            InitializeModule(support);
        }
        catch (Exception exception)
        {
            if (countIncremented)
            {
                Cleanup(support, exception);
            }
            ThrowModuleLoadException(GetErrorMessage((gcroot<string>*)support), exception);
        }
        catch
        {
            if (countIncremented)
            {
                Cleanup(support, null);
            }
            ThrowModuleLoadException(GetErrorMessage((gcroot<string>*)support), null);
        }
    }

    /// <summary>
    /// Reads the string target of the handle stored in the slot's first 8 bytes.
    /// </summary>
    [SecuritySafeCritical]
    internal static string GetErrorMessage(gcroot<string>* message)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)message);
        return (string)gcHandle.Target;
    }

    /// <summary>
    /// Retargets the existing handle to text; InitializeLanguageSupport and its stages use this to
    /// record the current stage.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static gcroot<string>* SetErrorMessage(gcroot<string>* message, string text)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)message);
        gcHandle.Target = text;
        return message;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void FreeErrorMessage(gcroot<string>* message)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(long*)message);
        gcHandle.Free();
        *(long*)message = 0;
    }

    /// <summary>
    /// Creates the handle with a null target so SetErrorMessage can fill it later.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static gcroot<string>* AllocErrorMessage(gcroot<string>* message)
    {
        string text = null;
        IntPtr addr = (IntPtr)GCHandle.Alloc(text);
        *(long*)message = (long)addr.ToPointer();
        return message;
    }

    /// <summary>
    /// Uses the module that holds ThisModule as the scope for resolving tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The pointer value is treated as a metadata token: it is truncated to int, resolved in this
    /// module, and the method's function pointer is returned.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        RuntimeMethodHandle runtimeMethodHandle = GetThisModuleHandle().ResolveMethodHandle((int)(nint)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
