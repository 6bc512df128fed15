// Stand-in for kernel32.dll on Linux: the four calls FoxyMk64 makes (OpenProcess, ReadProcessMemory,
// WriteProcessMemory, CloseHandle), doing real reads and writes on the other process with
// process_vm_readv / process_vm_writev. The handle is the pid. Mapped by foxy-mk64.exe.config.
#define _GNU_SOURCE
#include <signal.h>
#include <stdint.h>
#include <sys/uio.h>

void *OpenProcess(uint32_t acceso, int heredar, int pid) {
    return pid > 0 && kill(pid, 0) == 0 ? (void *)(intptr_t)pid : 0; // 0 = no se pudo abrir
}

// Como en Win32: TRUE solo si se copio todo; en *hechos, los bytes que se copiaron.
static int Copiar(void *h, void *dir, void *buf, size_t n, size_t *hechos, int escribir) {
    struct iovec local = { buf, n }, remoto = { dir, n };
    ssize_t r = escribir ? process_vm_writev((pid_t)(intptr_t)h, &local, 1, &remoto, 1, 0)
                         : process_vm_readv((pid_t)(intptr_t)h, &local, 1, &remoto, 1, 0);
    if (hechos) *hechos = r < 0 ? 0 : (size_t)r;
    return r >= 0 && (size_t)r == n;
}
int ReadProcessMemory(void *h, void *dir, void *buf, size_t n, size_t *leidos) { return Copiar(h, dir, buf, n, leidos, 0); }
int WriteProcessMemory(void *h, void *dir, void *buf, size_t n, size_t *escritos) { return Copiar(h, dir, buf, n, escritos, 1); }
int CloseHandle(void *h) { return 1; }
