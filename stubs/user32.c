/* Stand-in de user32.dll (paramètres d'affichage) hors Windows, chargé par Mono comme libuser32.so.
 * Chaque écran interrogé accepte les modes du fichier texte nommé par STUB_DISPLAY_MODES :
 * une ligne "largeur hauteur fréquence" par mode, '#' en commentaire, '*' en fin de ligne pour le
 * mode courant de départ (sinon la première ligne). Un changement vers un mode listé devient le
 * mode courant de l'écran (en mémoire du processus) ; un mode absent est refusé. */
#include <stdio.h>
#include "win.h"

typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;

#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define DM_DISPLAYFREQUENCY 0x400000
#define DM_BITSPERPEL 0x40000
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE (-2)
#define MAX_MODES 256

typedef struct { uint32_t w, h, hz; } Mode;
typedef struct { char dev[64]; char path[512]; Mode cur; } Display;
static Display displays[16];
static int ndisplays;

/* Lit la liste des modes ; *current reçoit le mode marqué '*' ou le premier. */
static int load_modes(Mode *modes, Mode *current)
{
    const char *path = getenv("STUB_DISPLAY_MODES");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return 0;
    char line[256];
    int n = 0, marked = -1;
    while (n < MAX_MODES && fgets(line, sizeof line, f)) {
        if (line[0] == '#') continue;
        if (sscanf(line, "%u %u %u", &modes[n].w, &modes[n].h, &modes[n].hz) != 3) continue;
        if (strchr(line, '*')) marked = n;
        n++;
    }
    fclose(f);
    if (n > 0) *current = modes[marked < 0 ? 0 : marked];
    return n;
}

/* L'état d'un écran repart du fichier quand le réglage nomme un autre fichier. */
static Display *display(const WCHAR *name, const Mode *initial)
{
    char dev[64];
    narrow(name, dev, sizeof dev);
    const char *path = getenv("STUB_DISPLAY_MODES");
    Display *d = NULL;
    for (int i = 0; i < ndisplays; i++) if (strcmp(displays[i].dev, dev) == 0) d = &displays[i];
    if (!d) {
        if (ndisplays == 16) return NULL;
        d = &displays[ndisplays++];
        strcpy(d->dev, dev);
    }
    if (strncmp(d->path, path, sizeof d->path - 1) != 0) {
        snprintf(d->path, sizeof d->path, "%s", path);
        d->cur = *initial;
    }
    return d;
}

static void fill(DEVMODEW *dm, const WCHAR *name, Mode m)
{
    for (int i = 0; name && name[i] && i < 31; i++) dm->dmDeviceName[i] = name[i];
    dm->dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
    dm->dmBitsPerPel = 32;
    dm->dmPelsWidth = m.w;
    dm->dmPelsHeight = m.h;
    dm->dmDisplayFrequency = m.hz;
}

/* mode -1 (ENUM_CURRENT_SETTINGS) ou -2 (ENUM_REGISTRY_SETTINGS) : mode courant ; sinon le n-ième */
int EnumDisplaySettingsW(const WCHAR *device, int32_t mode, DEVMODEW *dm)
{
    Mode modes[MAX_MODES], initial;
    int n = load_modes(modes, &initial);
    if (n == 0 || !dm) return 0;
    Display *d = display(device, &initial);
    if (!d) return 0;
    if (mode < 0) fill(dm, device, d->cur);
    else if (mode < n) fill(dm, device, modes[mode]);
    else return 0;
    return 1;
}

/* Les champs absents de dmFields gardent leur valeur courante, comme sous Windows. */
int32_t ChangeDisplaySettingsExW(const WCHAR *device, const DEVMODEW *dm, void *hwnd, uint32_t flags, void *param)
{
    Mode modes[MAX_MODES], initial;
    int n = load_modes(modes, &initial);
    Display *d = n ? display(device, &initial) : NULL;
    if (!d || !dm) return DISP_CHANGE_BADMODE;
    Mode want = d->cur;
    if (dm->dmFields & DM_PELSWIDTH) want.w = dm->dmPelsWidth;
    if (dm->dmFields & DM_PELSHEIGHT) want.h = dm->dmPelsHeight;
    if (dm->dmFields & DM_DISPLAYFREQUENCY) want.hz = dm->dmDisplayFrequency;
    for (int i = 0; i < n; i++)
        if (modes[i].w == want.w && modes[i].h == want.h && modes[i].hz == want.hz) {
            d->cur = want;
            return DISP_CHANGE_SUCCESSFUL;
        }
    return DISP_CHANGE_BADMODE;
}
