/* Stand-in du pilote NVIDIA (nvapi64.dll, chargé par Mono comme libnvapi64.so) hors Windows.
 * nvapi_QueryInterface ne sert que les fonctions qu'appellent NvDrs.cs et Vibrance.cs.
 * Profil global : réglages DWORD enregistrés par une session (SaveSettings) ; chaque session
 * travaille sur sa copie chargée par LoadSettings. Un écran, vibrance de 0 à 63. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define NVAPI_OK 0
#define NVAPI_ERROR (-1)
#define NVAPI_INVALID_ARGUMENT (-5)
#define NVAPI_END_ENUMERATION (-7)
#define NVAPI_EXPECTED_DISPLAY_HANDLE (-101)
#define NVAPI_INCOMPATIBLE_STRUCT_VERSION (-9)
#define NVAPI_SETTING_NOT_FOUND (-160)

#define MAX_SETTINGS 512
typedef struct { int count; uint32_t id[MAX_SETTINGS], value[MAX_SETTINGS]; } Profile;
typedef struct { int loaded; Profile profile; } Session;

static Profile global;

/* DRS_SETTING, 12320 octets : version, nom UTF-16, identifiant, type, emplacement, … valeur courante. */
#define SETTING_SIZE 12320
#define SETTING_VER (SETTING_SIZE | (1 << 16))
#define OFF_ID 4100
#define OFF_TYPE 4104
#define OFF_LOCATION 4108
#define OFF_CURRENT 8220
#define FIELD(s, off) (*(uint32_t *)((uint8_t *)(s) + (off)))

static int find(const Profile *p, uint32_t id)
{
    for (int i = 0; i < p->count; i++) if (p->id[i] == id) return i;
    return -1;
}

static int32_t Initialize(void) { return NVAPI_OK; }

static int32_t CreateSession(Session **s)
{
    *s = calloc(1, sizeof **s);
    return NVAPI_OK;
}

static int32_t DestroySession(Session *s)
{
    free(s);
    return NVAPI_OK;
}

static int32_t LoadSettings(Session *s)
{
    s->profile = global;
    s->loaded = 1;
    return NVAPI_OK;
}

static int32_t SaveSettings(Session *s)
{
    if (!s->loaded) return NVAPI_ERROR;
    global = s->profile;
    return NVAPI_OK;
}

/* Le profil d'une session est sa copie du profil global. */
static int32_t GetGlobalProfile(Session *s, Profile **p)
{
    if (!s->loaded) return NVAPI_ERROR;
    *p = &s->profile;
    return NVAPI_OK;
}

static int32_t GetSetting(Session *s, Profile *p, uint32_t id, void *setting)
{
    if (p != &s->profile) return NVAPI_INVALID_ARGUMENT;
    if (FIELD(setting, 0) != SETTING_VER) return NVAPI_INCOMPATIBLE_STRUCT_VERSION;
    int i = find(p, id);
    if (i < 0) return NVAPI_SETTING_NOT_FOUND;
    FIELD(setting, OFF_ID) = id;
    FIELD(setting, OFF_TYPE) = 0;     /* DWORD */
    FIELD(setting, OFF_LOCATION) = 0; /* profil courant */
    FIELD(setting, OFF_CURRENT) = p->value[i];
    return NVAPI_OK;
}

static int32_t SetSetting(Session *s, Profile *p, const void *setting)
{
    if (p != &s->profile) return NVAPI_INVALID_ARGUMENT;
    if (FIELD(setting, 0) != SETTING_VER) return NVAPI_INCOMPATIBLE_STRUCT_VERSION;
    if (FIELD(setting, OFF_TYPE) != 0) return NVAPI_INVALID_ARGUMENT;
    uint32_t id = FIELD(setting, OFF_ID);
    int i = find(p, id);
    if (i < 0) {
        if (p->count == MAX_SETTINGS) return NVAPI_ERROR;
        i = p->count++;
        p->id[i] = id;
    }
    p->value[i] = FIELD(setting, OFF_CURRENT);
    return NVAPI_OK;
}

/* Retire la surcharge ; sans surcharge, le réglage est introuvable. */
static int32_t RestoreDefault(Session *s, Profile *p, uint32_t id)
{
    if (p != &s->profile) return NVAPI_INVALID_ARGUMENT;
    int i = find(p, id);
    if (i < 0) return NVAPI_SETTING_NOT_FOUND;
    p->count--;
    p->id[i] = p->id[p->count];
    p->value[i] = p->value[p->count];
    return NVAPI_OK;
}

/* ─── vibrance (DVC) ─── */
typedef struct { uint32_t version; int32_t current, min, max; } DVC;
#define DVC_VER (sizeof(DVC) | (1 << 16))
static int dvc_level;
static int display_handle; /* l'adresse sert de handle du seul écran */

static int32_t EnumDisplayHandle(int32_t index, void **handle)
{
    if (index != 0) return NVAPI_END_ENUMERATION;
    *handle = &display_handle;
    return NVAPI_OK;
}

static int32_t GetDVCInfo(void *handle, int32_t output, DVC *info)
{
    if (handle != &display_handle) return NVAPI_EXPECTED_DISPLAY_HANDLE;
    if (info->version != DVC_VER) return NVAPI_INCOMPATIBLE_STRUCT_VERSION;
    info->current = dvc_level;
    info->min = 0;
    info->max = 63;
    return NVAPI_OK;
}

static int32_t SetDVCLevel(void *handle, int32_t output, int32_t level)
{
    if (handle != &display_handle) return NVAPI_EXPECTED_DISPLAY_HANDLE;
    if (level < 0 || level > 63) return NVAPI_INVALID_ARGUMENT;
    dvc_level = level;
    return NVAPI_OK;
}

void *nvapi_QueryInterface(uint32_t id)
{
    switch (id) {
    case 0x0150E828: return (void *)Initialize;
    case 0x0694D52E: return (void *)CreateSession;
    case 0x375DBD6B: return (void *)LoadSettings;
    case 0x617BFF9F: return (void *)GetGlobalProfile;
    case 0x73BF8338: return (void *)GetSetting;
    case 0x577DD202: return (void *)SetSetting;
    case 0x53F0381E: return (void *)RestoreDefault;
    case 0xFCBC7E14: return (void *)SaveSettings;
    case 0xDAD9CFF8: return (void *)DestroySession;
    case 0x9ABDD40D: return (void *)EnumDisplayHandle;
    case 0x4085DE45: return (void *)GetDVCInfo;
    case 0x172409B4: return (void *)SetDVCLevel;
    default: return NULL;
    }
}
