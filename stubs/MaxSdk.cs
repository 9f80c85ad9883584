/*
 * Gives the SDK names as empty or sized structs and a few enums; only DelayedMatrix3 has fields,
 * so it is the one type that code can reach by member.
 */
using System.Runtime.InteropServices;

// Stand-in for the 3ds Max SDK's types and the Windows handle types that the plug-in uses
// through pointers: not 3ds Max, only the types and the sizes the plug-in's code relies on.
// Their native functions are in Octopus.c beside this file.

internal struct HWND__
{
}

internal struct HDC__
{
}

internal struct HINSTANCE__
{
}

internal enum IOResult
{
    IO_OK,
    IO_END,
    IO_ERROR
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Class_ID
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Interface_ID
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct Point3
{
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct Matrix3
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct FPValue
{
}

internal struct BaseInterface
{
    internal enum LifetimeType
    {
        noRelease,
        immediateRelease,
        wantsRelease,
        serverControlled
    }
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct GUP
{
}

internal struct ClassDesc
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct ClassDesc2
{
}

internal struct DelayedMatrix3
{
    internal Matrix3 m;
    internal int mMatInitialized;
    internal OpQueue mQueue;

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct OpQueue
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct DelayedOp
    {
    }
}

internal struct DelayedNodeMat
{
}

internal struct ActionTable
{
}

internal struct BitArray
{
}

internal struct Box2
{
}

internal struct FPInterface
{
}

internal struct FPInterfaceDesc
{
}

internal struct FPMixinInterface
{
}

internal struct FPParams
{
}

internal struct ILoad
{
}

internal struct ISave
{
}

internal struct INode
{
}

internal struct IParamBlock2
{
}

internal struct IParamMap2
{
}

internal struct Interface
{
}

internal struct InterfaceNotifyCallback
{
}

internal struct InterfaceServer
{
}

internal struct MacroButtonData
{
}

internal struct Manipulator
{
}

internal struct Mesh
{
}

internal struct MNMesh
{
}

internal struct ParamBlockDesc2
{
}

internal struct ParamMap2UserDlgProc
{
}

internal struct Quat
{
}

internal struct ReferenceMaker
{
}

internal struct ReferenceTarget
{
}

internal struct TabHdr
{
}

internal struct WStr
{
}

namespace MaxSDK
{
    // The array under DelayedMatrix3.OpQueue: data pointer, count, capacity.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct Array
    {
    }

    internal struct QMaxParamBlockWidget
    {
    }

    namespace Util
    {
        internal struct OutOfRangeException
        {
        }

        internal struct TabOutOfRangeException
        {
        }
    }

    namespace Graphics
    {
        [StructLayout(LayoutKind.Sequential, Size = 64)]
        internal struct Matrix44
        {
        }
    }
}
