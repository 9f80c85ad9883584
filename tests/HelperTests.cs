/*
 * Drives the module's low-level helpers directly through pointers: secure copies and their errno
 * results, small and large string layouts, min and max, exception cleanup, the delayed-op queue,
 * reverse array destruction, GC handle slots and FPValue assignment. Each test builds raw memory
 * by hand, writes the words a helper reads, and checks the words the helper leaves behind.
 */
using System.Collections.Generic;
using Xunit;

public unsafe class HelperTests
{
    /// <summary>
    /// Static because the function pointer to RecordDestroyed cannot capture state and needs
    /// somewhere to write.
    /// </summary>
    private static readonly List<int> destroyed = new List<int>();

    private static void RecordDestroyed(void* element)
    {
        destroyed.Add(*(int*)element);
    }

    /// <summary>
    /// Checks one copy function on three cases. A full 8-byte copy returns 0. A null target returns
    /// 22 (EINVAL) and sets errno to match. A 4-byte target for 8 source bytes returns 34 (ERANGE)
    /// and zeroes the low int that the first copy had filled.
    /// </summary>
    private static void CheckSecureCopy(delegate*<void*, ulong, void*, ulong, int> copy)
    {
        long source = 0x0102030405060708, target = 0;
        Assert.Equal(0, copy(&target, 8, &source, 8));
        Assert.Equal(source, target);
        Assert.Equal(22, copy(null, 8, &source, 8));
        Assert.Equal(22, *Module1._errno());
        Assert.Equal(34, copy(&target, 4, &source, 8));
        Assert.Equal(34, *Module1._errno());
        Assert.Equal(0, *(int*)&target);
    }

    [Fact]
    public void SecureCopiesCopyOrReportAndClear()
    {
        CheckSecureCopy(&Module1.SecureCopy);
        CheckSecureCopy(&Module1.SecureCopyForClassDesc);
        CheckSecureCopy(&Module1.SecureCopyForPlugin);
        MaxSDK.Graphics.Matrix44 from, matrix;
        // Fills the floats with 0 to 15, so reading 15 from the last one shows the copy reached
        // the end.
        for (int i = 0; i < 16; i++)
        {
            ((float*)&from)[i] = i;
        }
        Module1.AssignMatrix44(&matrix, &from);
        Assert.Equal(15f, ((float*)&matrix)[15]);
    }

    [Fact]
    public void StringStorageSmallLargeAndMoved()
    {
        std.basic_string small, large;
        Module1.TidyInit(&small);
        // A freshly tidied string reports its own address as the character pointer, which is the
        // small case.
        Assert.True(Module1.GetStringPointer((std._String_val*)&small) == (sbyte*)&small);
        sbyte* chars = Module1.AllocateChars(null, 32);
        ((ulong*)&large)[0] = (ulong)chars;
        ((ulong*)&large)[2] = 20;
        ((ulong*)&large)[3] = 31;
        // A capacity of 31 is above 15, so the pointer stored in word 0 is returned.
        Assert.True(Module1.GetStringPointer((std._String_val*)&large) == chars);
        // Moving large into small hands over the heap pointer and resets the source to the empty
        // small state, with size 0 and capacity 15.
        Module1.TakeContents(&small, &large);
        Assert.True(Module1.GetStringPointer((std._String_val*)&small) == chars);
        Assert.True(Module1.GetStringPointer((std._String_val*)&large) == (sbyte*)&large);
        Assert.Equal(new ulong[] { 0, 15 }, new[] { ((ulong*)&large)[2], ((ulong*)&large)[3] });
        Module1.DeallocateChars(null, chars, 32);
        // 5000 is above the 4096 threshold, so the aligned path runs: the result must be 32-byte
        // aligned, and its last byte must be writable.
        sbyte* big = Module1.AllocateChars(null, 5000);
        Assert.Equal(0ul, (ulong)big % 32);
        big[4999] = 1;
        Module1.DeallocateChars(null, big, 5000);
    }

    [Fact]
    public void MaxOfAndMinOf()
    {
        ulong one = 1, two = 2;
        Assert.True(Module1.MaxOf(&one, &two) == &two);
        Assert.True(Module1.MinOf(&one, &two) == &one);
        // When the two values are equal, MaxOf returns its first argument.
        Assert.True(Module1.MaxOf(&one, &one) == &one);
    }

    [Fact]
    public void DestroyedExceptionFreesItsMessage()
    {
        // Laid out as a 24-byte runtime_error: the word at 8 points to a heap message, and setting
        // byte 16 to 1 makes destruction free that message and null the pointer.
        byte* error = stackalloc byte[24];
        sbyte* message = (sbyte*)Module1.@new(6);
        *(sbyte**)(error + 8) = message;
        error[16] = 1;
        Module1.DestroyRuntimeError((std.runtime_error*)error);
        Assert.True(*(sbyte**)(error + 8) == null);
    }

    [Fact]
    public void ExceptionPtrCopiesShareOneCount()
    {
        std.exception_ptr original, copy;
        // The count starts at 1; copying raises it to 2, and destroying the copy lowers it back to
        // 1.
        long* references = (long*)Module1.@new(8);
        *references = 1;
        ((void**)&original)[0] = Module1.@new(16);
        ((void**)&original)[1] = references;
        Module1.AssignExceptionPtr(&copy, &original);
        Assert.True(((void**)&copy)[0] == ((void**)&original)[0]);
        Assert.Equal(2, *references);
        Module1.DestroyExceptionPtr(&copy);
        Assert.Equal(1, *references);
        Module1.DestroyExceptionPtr(&original);
    }

    [Fact]
    public void DelayedOpsQueueAndRelease()
    {
        DelayedMatrix3 matrix = default;
        DelayedMatrix3.DelayedOp op;
        ulong* queue = (ulong*)&matrix.mQueue;
        // Five pushes pass the starting capacity of 4, so the queue grows once; each op's first
        // int holds its index so that slot 4 can be checked.
        for (int i = 0; i < 5; i++)
        {
            *(int*)&op = i;
            Module1.QueueDelayedOp(&matrix.mQueue, &op);
        }
        Assert.Equal(5ul, queue[1]);
        Assert.Equal(4, *(int*)((byte*)queue[0] + 4 * sizeof(DelayedMatrix3.DelayedOp)));
        // Release sets the count to 0 but keeps the data pointer until DestroyOpQueue zeroes it.
        Module1.ReleaseDelayedMatrix3(&matrix);
        Assert.Equal(0ul, queue[1]);
        Module1.DestroyOpQueue(&matrix.mQueue);
        Assert.Equal(0ul, queue[0]);
    }

    [Fact]
    public void ResetFreesTheHeldPointer()
    {
        std.kg holder;
        *(void**)&holder = Module1.@new(16);
        Module1.ResetKg(&holder);
        Assert.True(*(void**)&holder == null);
    }

    [Fact]
    public void ArrayDestructorRunsLastFirst()
    {
        int* array = stackalloc int[] { 1, 2, 3 };
        destroyed.Clear();
        // An element size of 4 and a count of 3 over the ints 1, 2, 3, so the destructor sees 3,
        // then 2, then 1.
        Module1.__ehvec_dtor(array, 4, 3, &RecordDestroyed);
        Assert.Equal(new[] { 3, 2, 1 }, destroyed);
    }

    [Fact]
    public void GcRootHandlesHoldTheirObjects()
    {
        gcroot<AssemblyResolver> resolverHandle;
        gcroot<OctopusManaged> managedHandle;
        gcroot<string> messageHandle;
        var resolver = new AssemblyResolver();
        var managed = new OctopusManaged();
        Module1.AllocResolverHandle(&resolverHandle);
        Module1.SetResolver(&resolverHandle, resolver);
        Assert.Same(resolver, Module1.GetResolver(&resolverHandle));
        Module1.FreeResolverHandle(&resolverHandle);
        Module1.AllocManagedHandle(&managedHandle);
        Module1.SetManaged(&managedHandle, managed);
        Assert.Same(managed, Module1.GetManaged(&managedHandle));
        Module1.FreeManagedHandle(&managedHandle);
        Module1.AllocErrorMessage(&messageHandle);
        Module1.SetErrorMessage(&messageHandle, "failed");
        Assert.Equal("failed", Module1.GetErrorMessage(&messageHandle));
        Module1.FreeErrorMessage(&messageHandle);
        // After freeing, the 8-byte handle slot must read 0.
        Assert.Equal(0L, *(long*)&messageHandle);
    }

    [Fact]
    public void AssignFPValueCopies()
    {
        FPValue value, from;
        ((long*)&from)[0] = 3;
        ((long*)&from)[1] = 42;
        Module1.AssignFPValue(&value, &from);
        Assert.Equal(42L, ((long*)&value)[1]);
    }
}
