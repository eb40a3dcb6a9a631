/* Stand-in de ntdll.dll hors Windows (libntdll.so) : résolution du minuteur du processus et purge
 * de la liste standby, faite ici en vidant le cache de pages du noyau. */
#include <stdio.h>
#include <unistd.h>
#include <stdint.h>

#define STATUS_SUCCESS 0
#define STATUS_INVALID_INFO_CLASS ((int32_t)0xC0000003)
#define STATUS_ACCESS_DENIED ((int32_t)0xC0000022)
#define STATUS_TIMER_RESOLUTION_NOT_SET ((int32_t)0xC0000245)

/* Bornes de Windows en unités de 100 ns : 15,625 ms par défaut, 0,5 ms au plus fin. */
#define COARSEST 156250u
#define FINEST 5000u

static uint32_t requested; /* 0 : aucune demande de ce processus */

int32_t NtQueryTimerResolution(uint32_t *min, uint32_t *max, uint32_t *current)
{
    *min = COARSEST;
    *max = FINEST;
    *current = requested ? requested : COARSEST;
    return STATUS_SUCCESS;
}

int32_t NtSetTimerResolution(uint32_t desired, int32_t set, uint32_t *current)
{
    if (set) requested = desired < FINEST ? FINEST : desired > COARSEST ? COARSEST : desired;
    else if (!requested) return STATUS_TIMER_RESOLUTION_NOT_SET;
    else requested = 0;
    *current = requested ? requested : COARSEST;
    return STATUS_SUCCESS;
}

/* Seule SystemMemoryListInformation (80) avec MemoryPurgeStandbyList (4) est servie. */
int32_t NtSetSystemInformation(int32_t info_class, int32_t *info, uint32_t length)
{
    if (info_class != 80 || length != 4 || *info != 4) return STATUS_INVALID_INFO_CLASS;
    sync();
    FILE *f = fopen("/proc/sys/vm/drop_caches", "w");
    if (!f) return STATUS_ACCESS_DENIED;
    int ok = fputs("1\n", f) >= 0;
    ok &= fclose(f) == 0;
    return ok ? STATUS_SUCCESS : STATUS_ACCESS_DENIED;
}
