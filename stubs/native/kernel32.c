/*
 * Stand-in for the Windows kernel32 functions this project imports, for Linux. Built by gcc into
 * kernel32.dll.so, which .NET finds for [DllImport("kernel32.dll")] in the program's folder or
 * through LD_LIBRARY_PATH. .NET passes CharSet.Unicode strings as UTF-16 and takes the last error
 * from errno.
 *   Loader (CaptureOneImageCoreBridge): SetDefaultDllDirectories, AddDllDirectory, LoadLibraryEx
 *   (dlopen).
 *   Process memory (the native map reader): OpenProcess, ReadProcessMemory, VirtualQueryEx and
 *   CloseHandle, over /proc/<pid>/mem and /proc/<pid>/maps.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;

#define MAX_DLL_DIRECTORIES 16
#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_MAPPED 0x40000
#define PAGE_NOACCESS 0x01
#define PAGE_READONLY 0x02
#define PAGE_READWRITE 0x04
#define PAGE_EXECUTE 0x10
#define PAGE_EXECUTE_READ 0x20
#define PAGE_EXECUTE_READWRITE 0x40

static char *dll_directories[MAX_DLL_DIRECTORIES];
static int dll_directory_count;

/* UTF-16 to UTF-8, surrogate pairs included. The caller frees the result. */
static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

BOOL SetDefaultDllDirectories(uint32_t flags)
{
    (void)flags;
    return 1;
}

void *AddDllDirectory(const uint16_t *directory)
{
    if (!directory || dll_directory_count == MAX_DLL_DIRECTORIES) { errno = EINVAL; return NULL; }
    char *path = utf16_to_utf8(directory);
    if (!path) { errno = ENOMEM; return NULL; }
    dll_directories[dll_directory_count++] = path;
    return path;
}

static void *open_library(const char *path)
{
    void *handle = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    if (!handle) {
        fprintf(stderr, "LoadLibraryEx: %s\n", dlerror());
        errno = access(path, F_OK) == 0 ? ENOEXEC : ENOENT;
    }
    return handle;
}

/* A name with a folder is loaded as it is; a bare name is looked for in the added folders. */
void *LoadLibraryEx(const uint16_t *file_name, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    if (!file_name) { errno = EINVAL; return NULL; }
    char *name = utf16_to_utf8(file_name), path[4096];
    if (!name) { errno = ENOMEM; return NULL; }
    void *handle = NULL;
    errno = ENOENT;
    if (strchr(name, '/')) {
        handle = open_library(name);
    } else {
        for (int i = 0; i < dll_directory_count && !handle; i++) {
            snprintf(path, sizeof path, "%s/%s", dll_directories[i], name);
            if (access(path, F_OK) == 0) handle = open_library(path);
        }
    }
    free(name);
    return handle;
}

typedef struct { int pid; int fd; } process_handle;

typedef struct {
    uint64_t BaseAddress;
    uint64_t AllocationBase;
    uint32_t AllocationProtect;
    uint16_t PartitionId;
    uint64_t RegionSize;
    uint32_t State;
    uint32_t Protect;
    uint32_t Type;
} MEMORY_BASIC_INFORMATION;

void *OpenProcess(uint32_t access_rights, BOOL inherit, uint32_t pid)
{
    (void)access_rights; (void)inherit;
    char path[64];
    snprintf(path, sizeof path, "/proc/%u/mem", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return NULL;
    process_handle *handle = malloc(sizeof *handle);
    if (!handle) { close(fd); errno = ENOMEM; return NULL; }
    handle->pid = (int)pid;
    handle->fd = fd;
    return handle;
}

/* Like Windows, a read that cannot give every byte fails, with the count it did read. */
BOOL ReadProcessMemory(void *process, uint64_t address, void *buffer, size_t size, size_t *bytes_read)
{
    process_handle *handle = process;
    size_t total = 0;
    if (bytes_read) *bytes_read = 0;
    if (!handle || address > INT64_MAX) { errno = EINVAL; return 0; }
    while (total < size) {
        ssize_t n = pread(handle->fd, (char *)buffer + total, size - total, (off_t)(address + total));
        if (n <= 0) {
            if (n == 0) errno = EIO;
            else if (errno == EINTR) continue;
            break;
        }
        total += (size_t)n;
    }
    if (bytes_read) *bytes_read = total;
    return total == size;
}

/* The mapping that holds the address, or the free gap up to the next one. */
size_t VirtualQueryEx(void *process, uint64_t address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    process_handle *handle = process;
    if (!handle || !info || length < sizeof *info) { errno = EINVAL; return 0; }
    char path[64], line[4096];
    snprintf(path, sizeof path, "/proc/%d/maps", handle->pid);
    FILE *maps = fopen(path, "re");
    if (!maps) return 0;
    uint64_t gap_start = 0;
    size_t result = 0;
    memset(info, 0, sizeof *info);
    while (fgets(line, sizeof line, maps)) {
        unsigned long long start, end, inode = 0;
        char perms[8] = "", device[16] = "";
        unsigned long long offset = 0;
        if (sscanf(line, "%llx-%llx %7s %llx %15s %llu", &start, &end, perms, &offset, device, &inode) < 3) continue;
        if (address < start) {
            info->BaseAddress = address > gap_start ? address : gap_start;
            info->RegionSize = start - info->BaseAddress;
            info->State = MEM_FREE;
            info->Protect = PAGE_NOACCESS;
            result = sizeof *info;
            break;
        }
        if (address < end) {
            int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
            info->BaseAddress = info->AllocationBase = start;
            info->RegionSize = end - start;
            info->State = MEM_COMMIT;
            info->Type = inode ? MEM_MAPPED : MEM_PRIVATE;
            info->Protect = !r ? (x ? PAGE_EXECUTE : PAGE_NOACCESS)
                : x ? (w ? PAGE_EXECUTE_READWRITE : PAGE_EXECUTE_READ)
                : (w ? PAGE_READWRITE : PAGE_READONLY);
            info->AllocationProtect = info->Protect;
            result = sizeof *info;
            break;
        }
        gap_start = end;
    }
    fclose(maps);
    if (!result) errno = EINVAL;
    return result;
}

BOOL CloseHandle(void *object)
{
    process_handle *handle = object;
    if (!handle) { errno = EINVAL; return 0; }
    close(handle->fd);
    free(handle);
    return 1;
}
