/*
 * Stand-in for kernel32.dll on Linux: builds libkernel32.so with the three Win32 calls that
 * TorraLix.Memory.Native.MemoryNative imports. A process handle is its pid. Reads go through
 * process_vm_readv, regions come from /proc/<pid>/maps, and errors are left in errno, which
 * .NET hands back as the last Win32 error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/types.h>
#include <sys/uio.h>

#define PAGE_SIZE_BYTES 0x1000UL
#define PAGES_PER_CALL 1024
#define USER_SPACE_END 0x800000000000UL

#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_IMAGE 0x1000000
#define PAGE_NOACCESS 0x01

typedef struct
{
    uint64_t BaseAddress;
    uint64_t AllocationBase;
    uint32_t AllocationProtect;
    uint32_t alignment1;
    uint64_t RegionSize;
    uint32_t State;
    uint32_t Protect;
    uint32_t Type;
    uint32_t alignment2;
} MEMORY_BASIC_INFORMATION64;

/* Access rights and inheritance do not apply here; a pid that does not exist fails with ESRCH. */
intptr_t OpenProcess(uint32_t desiredAccess, int inheritHandle, int processId)
{
    (void)desiredAccess;
    (void)inheritHandle;
    if (processId <= 0)
    {
        errno = ESRCH;
        return 0;
    }

    return kill(processId, 0) == 0 ? processId : 0;
}

/*
 * One remote iovec per page, so the copy stops at the first page that cannot be read. Like
 * Windows, a read that stops early returns FALSE with the bytes copied so far in bytesRead.
 */
int ReadProcessMemory(intptr_t process, uint64_t baseAddress, void *buffer, size_t size, size_t *bytesRead)
{
    struct iovec remote[PAGES_PER_CALL];
    size_t done = 0;
    int ok = 1;

    while (done < size)
    {
        size_t wanted = 0;
        int count = 0;
        while (count < PAGES_PER_CALL && done + wanted < size)
        {
            uint64_t at = baseAddress + done + wanted;
            size_t length = PAGE_SIZE_BYTES - (at % PAGE_SIZE_BYTES);
            if (length > size - done - wanted)
                length = size - done - wanted;
            remote[count].iov_base = (void *)at;
            remote[count].iov_len = length;
            wanted += length;
            count++;
        }

        struct iovec local = { (char *)buffer + done, wanted };
        ssize_t got = process_vm_readv((pid_t)process, &local, 1, remote, count, 0);
        if (got > 0)
            done += (size_t)got;
        if (got != (ssize_t)wanted)
        {
            if (got >= 0)
                errno = EFAULT;
            ok = 0;
            break;
        }
    }

    if (bytesRead)
        *bytesRead = done;
    return ok;
}

static uint32_t ProtectFromPermissions(const char *perms)
{
    /* Indexed by r, w, x bits. */
    static const uint32_t protect[8] = { 0x01, 0x10, 0x04, 0x40, 0x02, 0x20, 0x04, 0x40 };
    int bits = (perms[0] == 'r' ? 4 : 0) | (perms[1] == 'w' ? 2 : 0) | (perms[2] == 'x' ? 1 : 0);
    return protect[bits];
}

/*
 * The mapping that holds the address is committed from the address's page to the mapping's end:
 * MEM_IMAGE when it maps a file, MEM_PRIVATE otherwise. An address between mappings gets one free
 * region that reaches the next mapping.
 */
size_t VirtualQueryEx(intptr_t process, uint64_t address, MEMORY_BASIC_INFORMATION64 *info, size_t length)
{
    if (length < sizeof *info || address >= USER_SPACE_END)
    {
        errno = EINVAL;
        return 0;
    }

    char path[64];
    snprintf(path, sizeof path, "/proc/%d/maps", (int)process);
    FILE *maps = fopen(path, "r");
    if (!maps)
        return 0;

    uint64_t page = address & ~(PAGE_SIZE_BYTES - 1);
    memset(info, 0, sizeof *info);
    info->BaseAddress = page;
    info->RegionSize = USER_SPACE_END - page;
    info->State = MEM_FREE;
    info->Protect = PAGE_NOACCESS;

    char line[4352];
    while (fgets(line, sizeof line, maps))
    {
        unsigned long start, end;
        char perms[5];
        int nameAt = 0;
        if (sscanf(line, "%lx-%lx %4s %*s %*s %*s %n", &start, &end, perms, &nameAt) < 3 || end <= address)
            continue;

        if (start > address)
        {
            info->RegionSize = start - page;
            break;
        }

        info->AllocationBase = start;
        info->RegionSize = end - page;
        info->State = MEM_COMMIT;
        info->Protect = info->AllocationProtect = ProtectFromPermissions(perms);
        info->Type = line[nameAt] == '/' ? MEM_IMAGE : MEM_PRIVATE;
        break;
    }

    fclose(maps);
    return sizeof *info;
}
