/* Stand-in de psapi.dll hors Windows (libpsapi.so) : le vidage du working set réussit pour un
 * processus vivant ouvert avec les droits que Windows exige (PROCESS_SET_QUOTA et
 * PROCESS_QUERY_[LIMITED_]INFORMATION) ; Linux récupère seul les pages, rien n'est forcé. */
#include "win.h"

BOOL EmptyWorkingSet(ProcHandle *h)
{
    if (h != CURRENT_PROCESS && (!h || !(h->access & 0x0100) || !(h->access & 0x1400))) return 0;
    return alive(handle_pid(h));
}
