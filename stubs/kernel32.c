/* Stand-in for the kernel32 functions the scanner imports, on Linux: process memory through
   /proc/<pid>/mem and /proc/<pid>/maps, and the time since boot. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

typedef struct { int fd, pid; } Handle;

/* The 64-bit MEMORY_BASIC_INFORMATION layout that Scanner.cs declares as MBI. */
typedef struct {
    uint64_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect, Align1;
    uint64_t RegionSize;
    uint32_t State, Protect, Type, Align2;
} MBI;

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    int fd = open(path, O_RDONLY);
    if (fd < 0) return NULL;
    Handle *h = malloc(sizeof *h);
    h->fd = fd;
    h->pid = pid;
    return h;
}

int CloseHandle(void *handle)
{
    Handle *h = handle;
    if (!h) return 0;
    close(h->fd);
    free(h);
    return 1;
}

size_t VirtualQueryEx(void *handle, void *address, MBI *mbi, size_t len)
{
    Handle *h = handle;
    uint64_t addr = (uint64_t)(uintptr_t)address, lo, hi;
    char path[64], perm[5], line[512];
    /* PAGE_NOACCESS, READONLY, READWRITE, EXECUTE, EXECUTE_READ, EXECUTE_READWRITE by r|w<<1|x<<2. */
    static const uint32_t protect[8] = { 0x01, 0x02, 0x04, 0x04, 0x10, 0x20, 0x40, 0x40 };
    size_t found = 0;
    snprintf(path, sizeof path, "/proc/%d/maps", h->pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%lx-%lx %4s", &lo, &hi, perm) != 3 || hi <= addr) continue;
        mbi->Type = mbi->Align1 = mbi->Align2 = 0;
        if (addr < lo)
        {
            mbi->BaseAddress = mbi->AllocationBase = addr;
            mbi->RegionSize = lo - addr;
            mbi->State = 0x10000;
            mbi->Protect = mbi->AllocationProtect = 0x01;
        }
        else
        {
            mbi->BaseAddress = mbi->AllocationBase = lo;
            mbi->RegionSize = hi - lo;
            mbi->State = 0x1000;
            mbi->Protect = mbi->AllocationProtect = protect[(perm[0] == 'r') | (perm[1] == 'w') << 1 | (perm[2] == 'x') << 2];
        }
        found = sizeof *mbi;
        break;
    }
    fclose(f);
    return found;
}

int ReadProcessMemory(void *handle, void *address, void *buf, size_t size, size_t *read)
{
    Handle *h = handle;
    ssize_t n = pread(h->fd, buf, size, (off_t)(uintptr_t)address);
    *read = n > 0 ? (size_t)n : 0;
    return n > 0;
}

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}
