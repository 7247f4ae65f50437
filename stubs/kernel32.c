/*
 * Stand-in for the three kernel32.dll calls that ArkMemoryFinder.Native imports, for Mono on
 * Linux (the dllmap in ArkMemoryFinder.exe.config sends kernel32.dll here). A process "handle" is
 * the process id; reads go through process_vm_readv, so they need the same rights as ptrace.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/types.h>
#include <sys/uio.h>

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    (void)access; (void)inherit;
    if (pid <= 0 || kill(pid, 0) != 0) { errno = 5; return NULL; } /* 5: access denied */
    return (void *)(intptr_t)pid;
}

int ReadProcessMemory(void *process, void *address, void *buffer, size_t size, size_t *bytes_read)
{
    struct iovec local = { buffer, size }, remote = { address, size };
    ssize_t n = process_vm_readv((pid_t)(intptr_t)process, &local, 1, &remote, 1, 0);
    if (bytes_read) *bytes_read = n < 0 ? 0 : (size_t)n;
    return n == (ssize_t)size;
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}
