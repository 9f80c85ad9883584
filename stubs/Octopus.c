/* Stand-in for Octopus.dll and KERNEL32.dll, the native functions that VelteVex.dll imports.
   The C runtime's part does the real work; memset and memcpy come from the C library that
   this links against. The 3ds Max part is a plain stand-in that lets the plug-in run, not
   3ds Max. Built by gcc into Octopus.dll beside VelteVex.dll; VelteVex.dll.config sends
   KERNEL32.dll here. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

/* The C runtime */

int* _errno(void) { return &errno; }

void _invalid_parameter_noinfo(void) { fputs("Invalid parameter passed to a C runtime function.\n", stderr); }

void* new(size_t size) { return malloc(size ? size : 1); }

void delete(void* ptr, size_t size) { (void)size; free(ptr); }

void zfree(void** ptr) { free(*ptr); *ptr = NULL; }

void _cexit(void) { fflush(NULL); }

typedef struct { char* what; unsigned char doFree; } std_exception_data;

void __std_exception_destroy(std_exception_data* data)
{
    if (data->doFree) free(data->what);
    data->what = NULL;
    data->doFree = 0;
}

/* An exception_ptr: the exception record and the count of its references, shared by the copies. */
typedef struct { void* record; long* references; } exception_ptr;

void __ExceptionPtrCopy(exception_ptr* destination, const exception_ptr* source)
{
    if (source->references) __atomic_add_fetch(source->references, 1, __ATOMIC_SEQ_CST);
    *destination = *source;
}

void __ExceptionPtrDestroy(exception_ptr* ptr)
{
    if (ptr->references && __atomic_sub_fetch(ptr->references, 1, __ATOMIC_SEQ_CST) == 0)
    {
        free(ptr->record);
        free(ptr->references);
    }
    ptr->record = NULL;
    ptr->references = NULL;
}

static uintptr_t pointerSecret;

__attribute__((constructor)) static void MakePointerSecret(void)
{
    pointerSecret = ((uintptr_t)getpid() << 20) ^ (uintptr_t)time(NULL) ^ (uintptr_t)&pointerSecret;
}

void* EncodePointer(void* ptr) { return (void*)((uintptr_t)ptr ^ pointerSecret); }

void* DecodePointer(void* ptr) { return (void*)((uintptr_t)ptr ^ pointerSecret); }

void* UtilAllocateMemory(size_t size) { return malloc(size); }

void UtilDeallocateMemory(void* mem) { free(mem); }

/* 3ds Max: plain stand-ins */

typedef struct { const void* vtable; void* data; } MaxObject;

static const char gupTable[] = "GUP", classDesc2Table[] = "ClassDesc2";

MaxObject* ConstructGUP(MaxObject* gup) { gup->vtable = gupTable; gup->data = NULL; return gup; }

void DestroyGUP(MaxObject* gup) { gup->vtable = NULL; }

void DestroyBaseInterface(MaxObject* baseInterface) { baseInterface->vtable = NULL; }

/* The dialog procs that a ClassDesc2 keeps, one for each parameter block and map id. */
typedef struct DlgProc { struct DlgProc* next; void* paramBlockDesc; short mapId; void* proc; } DlgProc;

MaxObject* ConstructClassDesc2(MaxObject* classDesc) { classDesc->vtable = classDesc2Table; classDesc->data = NULL; return classDesc; }

void DestroyClassDesc2(MaxObject* classDesc)
{
    while (classDesc->data)
    {
        DlgProc* entry = classDesc->data;
        classDesc->data = entry->next;
        free(entry);
    }
    classDesc->vtable = NULL;
}

unsigned char SetUserDlgProc(MaxObject* classDesc, void* paramBlockDesc, short mapId, void* proc)
{
    DlgProc* entry = classDesc->data;
    while (entry && (entry->paramBlockDesc != paramBlockDesc || entry->mapId != mapId)) entry = entry->next;
    if (!entry)
    {
        entry = calloc(1, sizeof *entry);
        entry->next = classDesc->data;
        entry->paramBlockDesc = paramBlockDesc;
        entry->mapId = mapId;
        classDesc->data = entry;
    }
    entry->proc = proc;
    return 1;
}

/* An FPValue: its type, then its value. */
typedef struct { int type; void* value; } FPValue;

void ResetFPValue(FPValue* value) { value->type = 0; value->value = NULL; }

FPValue* CopyFPValue(FPValue* value, const FPValue* from) { *value = *from; return value; }

/* A MaxSDK::Util::OutOfRangeException owns its message. */
void DestroyOutOfRangeException(MaxObject* exception) { free(exception->data); exception->data = NULL; exception->vtable = NULL; }
