/* Stand-in de psapi.dll hors Windows (libpsapi.so) : le vidage du working set réussit pour un
 * processus vivant ; Linux récupère seul les pages, rien n'est forcé. */
#include "win.h"

BOOL EmptyWorkingSet(ProcHandle *h)
{
    return alive(handle_pid(h));
}
