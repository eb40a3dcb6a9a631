/* Types et aides communs aux stand-ins des DLL Windows de stubs/. */
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int32_t BOOL;

/* Handle de processus ou de jeton : kernel32 les ouvre et les ferme, advapi32 ouvre les jetons. */
typedef struct { int pid; uint32_t access; } ProcHandle;
#define CURRENT_PROCESS ((ProcHandle *)(intptr_t)-1)

static inline int handle_pid(const ProcHandle *h)
{
    return h == CURRENT_PROCESS ? (int)getpid() : h ? h->pid : -1;
}

static inline int alive(int pid)
{
    return pid > 0 && kill(pid, 0) == 0;
}

/* UTF-16 vers une chaîne d'octets (noms de périphérique et de privilège, ASCII). */
static inline void narrow(const WCHAR *w, char *out, size_t n)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < n; i++) out[i] = (char)w[i];
    out[i] = 0;
}
