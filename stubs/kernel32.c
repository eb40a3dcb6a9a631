/* Stand-in de kernel32.dll hors Windows (libkernel32.so, par <dllmap> dans Program.exe.config) :
 * handles de processus vivants, chemin réel de leur exécutable, mémoire de cette machine. */
#include <stdio.h>
#include "win.h"

ProcHandle *GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

/* Un handle ne s'ouvre que pour un processus vivant. */
ProcHandle *OpenProcess(uint32_t access, BOOL inherit, int32_t pid)
{
    if (!alive(pid)) return NULL;
    ProcHandle *h = malloc(sizeof *h);
    h->pid = pid;
    h->access = access;
    return h;
}

BOOL CloseHandle(ProcHandle *h)
{
    if (!h) return 0;
    if (h != CURRENT_PROCESS) free(h);
    return 1;
}

/* Chemin de l'exécutable en UTF-16 ; *size : capacité en entrée, caractères écrits en sortie. */
BOOL QueryFullProcessImageNameW(ProcHandle *h, uint32_t flags, WCHAR *name, uint32_t *size)
{
    char link[64], path[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", handle_pid(h));
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0) return 0;
    uint32_t len = 0;
    for (ssize_t i = 0; i < n;) { /* UTF-8 vers UTF-16 */
        unsigned char c = (unsigned char)path[i++];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t cp = extra ? c & (0x3F >> extra) : c;
        while (extra-- > 0 && i < n) cp = cp << 6 | (path[i++] & 0x3F);
        if (len + (cp >= 0x10000) + 1 >= *size) return 0;
        if (cp >= 0x10000) { cp -= 0x10000; name[len++] = (WCHAR)(0xD800 | cp >> 10); cp = 0xDC00 | (cp & 0x3FF); }
        name[len++] = (WCHAR)cp;
    }
    name[len] = 0;
    *size = len;
    return 1;
}

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Valeur en octets d'une ligne "Nom: n kB" de /proc/meminfo ou /proc/self/status. */
static uint64_t kb(const char *file, const char *key)
{
    FILE *f = fopen(file, "r");
    char line[256];
    unsigned long long v = 0;
    size_t k = strlen(key);
    while (f && fgets(line, sizeof line, f))
        if (strncmp(line, key, k) == 0 && line[k] == ':') { sscanf(line + k + 1, "%llu", &v); break; }
    if (f) fclose(f);
    return v * 1024;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    if (m->dwLength != sizeof *m) return 0;
    m->ullTotalPhys = kb("/proc/meminfo", "MemTotal");
    if (m->ullTotalPhys == 0) return 0;
    m->ullAvailPhys = kb("/proc/meminfo", "MemAvailable");
    m->ullTotalPageFile = m->ullTotalPhys + kb("/proc/meminfo", "SwapTotal");
    m->ullAvailPageFile = m->ullAvailPhys + kb("/proc/meminfo", "SwapFree");
    m->ullTotalVirtual = 0x7FFFFFFE0000ull; /* espace utilisateur d'un processus 64 bits */
    m->ullAvailVirtual = m->ullTotalVirtual - kb("/proc/self/status", "VmSize");
    m->ullAvailExtendedVirtual = 0;
    m->dwMemoryLoad = (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys);
    return 1;
}
