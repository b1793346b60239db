/*
 * Stand-in for the Windows API entries that LansaTia calls and Mono lacks, mapped with <dllmap>
 * in LansaTia.exe.config: kernel32's OutputDebugStringA and RaiseException, ole32's
 * CreateStreamOnHGlobal, which hands out a read-only COM IStream over the memory block it is
 * given (the managed side calls it through its vtable), and dbghelp's MiniDumpWriteDump, which
 * writes the signature MDMP, the process id, the dump type and the process's memory map to the
 * file it is given (under Mono a FileStream's handle is its file descriptor).
 */
#include <malloc.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)

void OutputDebugStringA(const char *text)
{
    fprintf(stderr, "%s\n", text);
}

void RaiseException(uint32_t code, uint32_t flags, uint32_t count, const void *arguments)
{
    fprintf(stderr, "RaiseException 0x%08x\n", code);
    abort();
}

typedef struct Stream Stream;
typedef struct
{
    HRESULT (*QueryInterface)(Stream *, const uint8_t *, void **);
    uint32_t (*AddRef)(Stream *);
    uint32_t (*Release)(Stream *);
    HRESULT (*Read)(Stream *, void *, uint32_t, uint32_t *);
    HRESULT (*Write)(Stream *, const void *, uint32_t, uint32_t *);
    HRESULT (*Seek)(Stream *, int64_t, uint32_t, uint64_t *);
    HRESULT (*SetSize)(Stream *, uint64_t);
    HRESULT (*CopyTo)(Stream *, void *, uint64_t, uint64_t *, uint64_t *);
    HRESULT (*Commit)(Stream *, uint32_t);
    HRESULT (*Revert)(Stream *);
    HRESULT (*LockRegion)(Stream *, uint64_t, uint64_t, uint32_t);
    HRESULT (*UnlockRegion)(Stream *, uint64_t, uint64_t, uint32_t);
    HRESULT (*Stat)(Stream *, void *, uint32_t);
    HRESULT (*Clone)(Stream *, Stream **);
} StreamVtbl;

struct Stream
{
    const StreamVtbl *vtbl;
    uint32_t refs;
    uint8_t *data;
    uint64_t size;
    uint64_t position;
    int owns_data;
};

/* IUnknown, ISequentialStream and IStream, as stored in memory (little endian GUIDs) */
static const uint8_t known_iids[3][16] = {
    {0x00,0x00,0x00,0x00, 0x00,0x00, 0x00,0x00, 0xC0,0x00,0x00,0x00,0x00,0x00,0x00,0x46},
    {0x30,0x3a,0x73,0x0c, 0x1c,0x2a, 0xce,0x11, 0xad,0xe5,0x00,0xaa,0x00,0x44,0x77,0x3d},
    {0x0c,0x00,0x00,0x00, 0x00,0x00, 0x00,0x00, 0xC0,0x00,0x00,0x00,0x00,0x00,0x00,0x46},
};

static uint32_t stream_add_ref(Stream *s) { return ++s->refs; }

static uint32_t stream_release(Stream *s)
{
    uint32_t refs = --s->refs;
    if (refs == 0)
    {
        if (s->owns_data) free(s->data);
        free(s);
    }
    return refs;
}

static HRESULT stream_query_interface(Stream *s, const uint8_t *iid, void **out)
{
    for (int i = 0; i < 3; i++)
    {
        if (memcmp(iid, known_iids[i], 16) == 0)
        {
            *out = s;
            stream_add_ref(s);
            return S_OK;
        }
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static HRESULT stream_read(Stream *s, void *buffer, uint32_t count, uint32_t *read)
{
    uint64_t left = s->size - s->position;
    uint32_t n = count < left ? count : (uint32_t)left;
    memcpy(buffer, s->data + s->position, n);
    s->position += n;
    if (read) *read = n;
    return n == count ? S_OK : S_FALSE;
}

static HRESULT stream_seek(Stream *s, int64_t move, uint32_t origin, uint64_t *position)
{
    int64_t base = origin == 0 ? 0 : origin == 1 ? (int64_t)s->position : (int64_t)s->size;
    if (origin > 2 || base + move < 0) return E_INVALIDARG;
    s->position = (uint64_t)(base + move);
    if (position) *position = s->position;
    return S_OK;
}

/* STATSTG: name pointer, type, then the size at offset 16 on 64-bit machines */
static HRESULT stream_stat(Stream *s, void *statstg, uint32_t flag)
{
    memset(statstg, 0, 72);
    *(uint32_t *)((uint8_t *)statstg + sizeof(void *)) = 2; /* STGTY_STREAM */
    *(uint64_t *)((uint8_t *)statstg + 2 * sizeof(void *)) = s->size;
    return S_OK;
}

static HRESULT not_implemented() { return E_NOTIMPL; }

static const StreamVtbl stream_vtbl = {
    stream_query_interface, stream_add_ref, stream_release, stream_read,
    (void *)not_implemented, stream_seek, (void *)not_implemented, (void *)not_implemented,
    (void *)not_implemented, (void *)not_implemented, (void *)not_implemented,
    (void *)not_implemented, stream_stat, (void *)not_implemented,
};

/* The stream's size is the size of the block, as GlobalSize would give it. */
HRESULT CreateStreamOnHGlobal(void *block, int delete_on_release, Stream **out)
{
    Stream *s = calloc(1, sizeof(Stream));
    s->vtbl = &stream_vtbl;
    s->refs = 1;
    s->data = block;
    s->size = block ? malloc_usable_size(block) : 0;
    s->owns_data = delete_on_release;
    *out = s;
    return S_OK;
}

static int write_all(int fd, const void *data, size_t size)
{
    const uint8_t *p = data;
    while (size > 0)
    {
        ssize_t n = write(fd, p, size);
        if (n <= 0) return 0;
        p += n;
        size -= (size_t)n;
    }
    return 1;
}

int32_t MiniDumpWriteDump(void *process, uint32_t process_id, intptr_t file, int32_t dump_type,
                          void *exception_param, void *user_stream_param, void *callback_param)
{
    uint32_t header[3] = {0x504d444d /* "MDMP" */, process_id, (uint32_t)dump_type};
    char maps_path[64];
    snprintf(maps_path, sizeof maps_path, "/proc/%u/maps", process_id);
    FILE *maps = fopen(maps_path, "rb");
    if (!maps) return 0;
    int ok = write_all((int)file, header, sizeof header);
    char buffer[4096];
    size_t n;
    while (ok && (n = fread(buffer, 1, sizeof buffer, maps)) > 0) ok = write_all((int)file, buffer, n);
    ok = ok && !ferror(maps);
    fclose(maps);
    return ok;
}
