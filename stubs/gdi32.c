/* Stand-in de gdi32.dll hors Windows (libgdi32.so, par <dllmap> dans Program.exe.config) :
 * un contexte de périphérique s'ouvre pour un nom d'écran ("Display 0" sous Mono, "\\.\DISPLAY1"
 * sous Windows) et garde la rampe gamma qu'on lui donne. */
#include <strings.h>
#include "win.h"

typedef struct { WCHAR red[256], green[256], blue[256]; } RAMP;
typedef struct { char device[64]; RAMP ramp; } DC;

DC *CreateDCW(const WCHAR *driver, const WCHAR *device, const WCHAR *output, void *init)
{
    char name[64];
    narrow(device, name, sizeof name);
    const char *d = strncmp(name, "\\\\.\\", 4) == 0 ? name + 4 : name;
    if (strncasecmp(d, "DISPLAY", 7) != 0) return NULL;
    DC *dc = calloc(1, sizeof *dc);
    strcpy(dc->device, name);
    return dc;
}

BOOL DeleteDC(DC *dc)
{
    if (!dc) return 0;
    free(dc);
    return 1;
}

BOOL SetDeviceGammaRamp(DC *dc, const RAMP *ramp)
{
    if (!dc || !ramp) return 0;
    dc->ramp = *ramp;
    return 1;
}
