/*
 * Stand-in for the game process. Built non-PIE at 0x10000000 with a large initialised image
 * section, so its main module (the executable's file-backed mappings) covers every
 * module-relative address the readers use.
 *
 * Usage: game [image-file]. An image file is a run of records, each a little-endian
 * u64 address, u64 length, u32 protection (a Win32 PAGE_* value), then length bytes.
 * A record inside the image section is copied there (its protection is not applied); any other
 * record is mapped anonymously at its own address, and its pages get its protection once every
 * record of the file is in place.
 * It prints "ready pid=<pid> image=<start>-<end>" when the image is applied. Each further line on
 * stdin names another image file to apply the same way, answered by another ready line. It exits
 * when stdin closes.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/prctl.h>
#include <unistd.h>

#define MODULE_BASE 0x10000000UL
#define IMAGE_SIZE 0x04600000UL
#define PAGE_SIZE_BYTES 0x1000UL

/* Initialised, so it is file-backed data beside the code rather than an anonymous bss tail. */
__attribute__((aligned(4096))) unsigned char image[IMAGE_SIZE] = { 1 };

static int ProtectionFromWin32(uint32_t protect)
{
    switch (protect)
    {
    case 0x01: return PROT_NONE;
    case 0x02: return PROT_READ;
    case 0x04: return PROT_READ | PROT_WRITE;
    case 0x10: return PROT_EXEC;
    case 0x20: return PROT_READ | PROT_EXEC;
    case 0x40: return PROT_READ | PROT_WRITE | PROT_EXEC;
    default: return -1;
    }
}

static int ReadHeader(FILE *file, uint64_t *address, uint64_t *length, uint32_t *protect)
{
    return fread(address, 8, 1, file) == 1 && fread(length, 8, 1, file) == 1 && fread(protect, 4, 1, file) == 1;
}

static int Fail(const char *path, const char *what, uint64_t address)
{
    fprintf(stderr, "%s: %s at 0x%llx\n", path, what, (unsigned long long)address);
    return -1;
}

static int Apply(const char *path)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return Fail(path, strerror(errno), 0);

    uint64_t address, length;
    uint32_t protect;
    uint64_t imageStart = (uintptr_t)image, imageEnd = imageStart + IMAGE_SIZE;
    int result = 0;

    /* First pass: place every record's bytes, with its pages writable. */
    while (result == 0 && ReadHeader(file, &address, &length, &protect))
    {
        if (ProtectionFromWin32(protect) < 0)
            result = Fail(path, "unknown protection", address);
        else if (address >= imageStart && address + length <= imageEnd)
            result = fread((void *)(uintptr_t)address, 1, length, file) == length ? 0 : Fail(path, "short record", address);
        else if (address < imageEnd && address + length > MODULE_BASE)
            result = Fail(path, "record in the module but outside the image section", address);
        else
        {
            uint64_t end = (address + length + PAGE_SIZE_BYTES - 1) & ~(PAGE_SIZE_BYTES - 1);
            for (uint64_t page = address & ~(PAGE_SIZE_BYTES - 1); result == 0 && page < end; page += PAGE_SIZE_BYTES)
            {
                void *at = (void *)(uintptr_t)page;
                if (mmap(at, PAGE_SIZE_BYTES, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0) == MAP_FAILED &&
                    (errno != EEXIST || mprotect(at, PAGE_SIZE_BYTES, PROT_READ | PROT_WRITE) != 0))
                    result = Fail(path, strerror(errno), page);
            }

            if (result == 0 && fread((void *)(uintptr_t)address, 1, length, file) != length)
                result = Fail(path, "short record", address);
        }
    }

    /* Second pass: give the mapped records their protection. */
    rewind(file);
    while (result == 0 && ReadHeader(file, &address, &length, &protect))
    {
        if (address >= imageEnd || address + length <= MODULE_BASE)
        {
            uint64_t page = address & ~(PAGE_SIZE_BYTES - 1);
            uint64_t end = (address + length + PAGE_SIZE_BYTES - 1) & ~(PAGE_SIZE_BYTES - 1);
            if (mprotect((void *)(uintptr_t)page, end - page, ProtectionFromWin32(protect)) != 0)
                result = Fail(path, strerror(errno), page);
        }

        fseek(file, (long)length, SEEK_CUR);
    }

    fclose(file);
    return result;
}

static void Ready(void)
{
    printf("ready pid=%d image=0x%lx-0x%lx\n", (int)getpid(), (unsigned long)image, (unsigned long)(image + IMAGE_SIZE));
    fflush(stdout);
}

int main(int argc, char **argv)
{
    /* Lets a reader that is not this process's parent read it where Yama restricts ptrace. */
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY, 0, 0, 0);

    if (argc > 1 && Apply(argv[1]) != 0)
        return 1;
    Ready();

    char line[4096];
    while (fgets(line, sizeof line, stdin))
    {
        line[strcspn(line, "\n")] = '\0';
        if (line[0] != '\0' && Apply(line) != 0)
            return 1;
        Ready();
    }

    return 0;
}
