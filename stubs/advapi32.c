/* Stand-in de advapi32.dll hors Windows (libadvapi32.so).
 * - Jetons et privilèges : le jeton d'un processus vivant s'ouvre, les privilèges connus se
 *   résolvent et s'activent.
 * - Session d'événements temps réel (StartTrace, ControlTrace, EnableTraceEx2, OpenTrace,
 *   ProcessTrace, CloseTrace) : les événements viennent du fichier nommé par STUB_PRESENT_FEED,
 *   une ligne "pid GUID-du-fournisseur id-d'événement horodatage" par événement, l'horodatage sur
 *   l'horloge que lit Stopwatch. Seules les lignes ajoutées pendant que la session tourne, par un
 *   fournisseur activé sur elle, sont livrées. */
#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdio.h>
#include "win.h"

#define ERROR_SUCCESS 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_CANCELLED 1223
#define ERROR_NO_SYSTEM_RESOURCES 1450
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201
#define INVALID_PROCESSTRACE_HANDLE UINT64_MAX

/* ─── jetons et privilèges ─── */

BOOL OpenProcessToken(ProcHandle *process, uint32_t access, ProcHandle **token)
{
    int pid = handle_pid(process);
    if (!alive(pid)) return 0;
    *token = malloc(sizeof **token);
    (*token)->pid = pid;
    return 1;
}

/* LUID des privilèges qu'on demande, comme Windows les numérote. */
BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, int64_t *luid)
{
    static const struct { const char *name; int64_t luid; } known[] = {
        { "SeIncreaseQuotaPrivilege", 5 }, { "SeProfileSingleProcessPrivilege", 13 }, { "SeDebugPrivilege", 20 },
    };
    char n[64];
    narrow(name, n, sizeof n);
    for (size_t i = 0; i < sizeof known / sizeof known[0]; i++)
        if (strcmp(n, known[i].name) == 0) { *luid = known[i].luid; return 1; }
    errno = ERROR_NO_SUCH_PRIVILEGE;
    return 0;
}

BOOL AdjustTokenPrivileges(ProcHandle *token, BOOL disable_all, const void *state, uint32_t len, void *prev, uint32_t *ret_len)
{
    return token && alive(token->pid);
}

/* ─── session d'événements temps réel ─── */

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    uint16_t Size, HeaderType, Flags, EventProperty;
    uint32_t ThreadId, ProcessId;
    int64_t TimeStamp;
    GUID ProviderId;
    struct { uint16_t Id; uint8_t Version, Channel, Level, Opcode; uint16_t Task; uint64_t Keyword; } EventDescriptor;
    uint64_t ProcessorTime;
    GUID ActivityId;
} EVENT_HEADER;

typedef struct {
    EVENT_HEADER EventHeader;
    uint32_t BufferContext;
    uint16_t ExtendedDataCount, UserDataLength;
    void *ExtendedData, *UserData, *UserContext;
} EVENT_RECORD;

typedef struct EVENT_TRACE_LOGFILEW {
    WCHAR *LogFileName, *LoggerName;
    int64_t CurrentTime;
    uint32_t BuffersRead, ProcessTraceMode;
    uint8_t CurrentEvent[88];  /* EVENT_TRACE, non lu ici */
    uint8_t LogfileHeader[280]; /* TRACE_LOGFILE_HEADER, non lu ici */
    uint32_t (*BufferCallback)(struct EVENT_TRACE_LOGFILEW *);
    uint32_t BufferSize, Filled, EventsLost;
    void (*EventRecordCallback)(EVENT_RECORD *);
    uint32_t IsKernelTrace;
    void *Context;
} EVENT_TRACE_LOGFILEW;
_Static_assert(offsetof(EVENT_TRACE_LOGFILEW, EventRecordCallback) == 424, "disposition de Fps.cs");

#define PROCESS_TRACE_MODE_REAL_TIME 0x100
#define PROCESS_TRACE_MODE_EVENT_RECORD 0x10000000
#define MAX_SESSIONS 8
#define MAX_PROVIDERS 8

typedef struct {
    int used, generation;
    char name[128], feed[1024];
    long start; /* taille du fichier au démarrage : seules les lignes suivantes sont livrées */
    GUID providers[MAX_PROVIDERS];
    int nproviders;
} Session;

typedef struct {
    int used, closed, processing;
    uint64_t handle; /* unique, comme sous Windows : jamais redonné à une autre trace */
    char logger[128];
    EVENT_TRACE_LOGFILEW logfile;
} Trace;

static Session sessions[MAX_SESSIONS];
static Trace traces[MAX_SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int generations;

static Session *session_named(const char *name)
{
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].used && strcmp(sessions[i].name, name) == 0) return &sessions[i];
    return NULL;
}

static Session *session_at(uint64_t handle)
{
    return handle >= 1 && handle <= MAX_SESSIONS && sessions[handle - 1].used ? &sessions[handle - 1] : NULL;
}

static long file_size(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fclose(f);
    return n;
}

uint32_t StartTrace(uint64_t *handle, const WCHAR *name, void *props)
{
    char n[128];
    narrow(name, n, sizeof n);
    if (!props || !n[0]) return ERROR_INVALID_PARAMETER;
    if (geteuid() != 0) return ERROR_ACCESS_DENIED;
    pthread_mutex_lock(&lock);
    Session *s = NULL;
    for (int i = 0; !session_named(n) && !s && i < MAX_SESSIONS; i++)
        if (!sessions[i].used) s = &sessions[i];
    uint32_t rc = session_named(n) ? ERROR_ALREADY_EXISTS : s ? ERROR_SUCCESS : ERROR_NO_SYSTEM_RESOURCES;
    if (s) {
        memset(s, 0, sizeof *s);
        s->used = 1;
        s->generation = ++generations;
        strcpy(s->name, n);
        const char *feed = getenv("STUB_PRESENT_FEED");
        snprintf(s->feed, sizeof s->feed, "%s", feed ? feed : "");
        s->start = file_size(s->feed);
        *handle = (uint64_t)(s - sessions) + 1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Seul EVENT_TRACE_CONTROL_STOP (1) est servi : il arrête la session, par handle ou par nom. */
uint32_t ControlTrace(uint64_t handle, const WCHAR *name, void *props, uint32_t code)
{
    char n[128];
    narrow(name, n, sizeof n);
    if (code != 1) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    Session *s = handle ? session_at(handle) : session_named(n);
    if (s) s->used = 0;
    pthread_mutex_unlock(&lock);
    return s ? ERROR_SUCCESS : ERROR_WMI_INSTANCE_NOT_FOUND;
}

/* control 1 active le fournisseur sur la session, 0 le retire. */
uint32_t EnableTraceEx2(uint64_t handle, const GUID *provider, uint32_t control, uint8_t level,
                        uint64_t any, uint64_t all, uint32_t timeout, void *params)
{
    pthread_mutex_lock(&lock);
    Session *s = session_at(handle);
    uint32_t rc = s && control <= 1 ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
    for (int i = 0; rc == ERROR_SUCCESS && i < s->nproviders; i++)
        if (memcmp(&s->providers[i], provider, sizeof *provider) == 0) s->providers[i] = s->providers[--s->nproviders];
    if (rc == ERROR_SUCCESS && control == 1 && s->nproviders < MAX_PROVIDERS) s->providers[s->nproviders++] = *provider;
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Consommateur temps réel d'une session par son nom, avec rappels EVENT_RECORD. */
uint64_t OpenTrace(EVENT_TRACE_LOGFILEW *log)
{
    uint32_t need = PROCESS_TRACE_MODE_REAL_TIME | PROCESS_TRACE_MODE_EVENT_RECORD;
    if (!log || !log->LoggerName || (log->ProcessTraceMode & need) != need || !log->EventRecordCallback) {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_PROCESSTRACE_HANDLE;
    }
    uint64_t handle = INVALID_PROCESSTRACE_HANDLE;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SESSIONS && handle == INVALID_PROCESSTRACE_HANDLE; i++)
        if (!traces[i].used) {
            memset(&traces[i], 0, sizeof traces[i]);
            traces[i].used = 1;
            narrow(log->LoggerName, traces[i].logger, sizeof traces[i].logger);
            traces[i].logfile = *log;
            traces[i].logfile.LogFileName = traces[i].logfile.LoggerName = NULL;
            handle = traces[i].handle = (uint64_t)++generations << 8 | (uint64_t)(i + 1);
        }
    pthread_mutex_unlock(&lock);
    return handle;
}

static Trace *trace_at(uint64_t handle)
{
    uint64_t i = (handle & 0xFF) - 1;
    return i < MAX_SESSIONS && traces[i].used && traces[i].handle == handle ? &traces[i] : NULL;
}

static int parse_guid(const char *s, GUID *g)
{
    return sscanf(s, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &g->Data1, &g->Data2, &g->Data3,
                  &g->Data4[0], &g->Data4[1], &g->Data4[2], &g->Data4[3], &g->Data4[4], &g->Data4[5],
                  &g->Data4[6], &g->Data4[7]) == 11;
}

/* Livre les lignes complètes ajoutées depuis *offset par un fournisseur activé. */
static void deliver(Trace *t, Session copy, long *offset)
{
    FILE *f = copy.feed[0] ? fopen(copy.feed, "r") : NULL;
    if (!f) return;
    fseek(f, *offset, SEEK_SET);
    char line[512], guid[64];
    while (fgets(line, sizeof line, f) && strchr(line, '\n')) {
        *offset += (long)strlen(line);
        EVENT_RECORD rec;
        memset(&rec, 0, sizeof rec);
        unsigned id;
        long long ts;
        if (sscanf(line, "%u %63s %u %lld", &rec.EventHeader.ProcessId, guid, &id, &ts) != 4) continue;
        if (!parse_guid(guid, &rec.EventHeader.ProviderId)) continue;
        int enabled = 0;
        for (int i = 0; i < copy.nproviders; i++)
            enabled |= memcmp(&copy.providers[i], &rec.EventHeader.ProviderId, sizeof(GUID)) == 0;
        if (!enabled) continue;
        rec.EventHeader.Size = sizeof(EVENT_HEADER);
        rec.EventHeader.EventDescriptor.Id = (uint16_t)id;
        rec.EventHeader.TimeStamp = ts;
        t->logfile.EventRecordCallback(&rec);
    }
    fclose(f);
}

/* Rend la main quand le rappel de tampon dit stop, que la trace est fermée ou la session arrêtée. */
uint32_t ProcessTrace(const uint64_t *handles, uint32_t count, void *start, void *end)
{
    pthread_mutex_lock(&lock);
    Trace *t = count == 1 ? trace_at(handles[0]) : NULL;
    Session *s = t ? session_named(t->logger) : NULL;
    long offset = s ? s->start : 0;
    int generation = s ? s->generation : 0;
    if (t && s) t->processing = 1;
    pthread_mutex_unlock(&lock);
    if (!t) return ERROR_INVALID_PARAMETER;
    if (!s) return ERROR_WMI_INSTANCE_NOT_FOUND;
    uint32_t rc = ERROR_SUCCESS;
    for (;;) {
        pthread_mutex_lock(&lock);
        int open = !t->closed && s->used && s->generation == generation;
        Session copy = *s;
        rc = t->closed ? ERROR_CANCELLED : ERROR_SUCCESS;
        pthread_mutex_unlock(&lock);
        if (!open) break;
        deliver(t, copy, &offset);
        if (t->logfile.BufferCallback && !t->logfile.BufferCallback(&t->logfile)) break;
        usleep(100000);
    }
    pthread_mutex_lock(&lock);
    t->processing = 0;
    if (t->closed) t->used = 0;
    pthread_mutex_unlock(&lock);
    return rc;
}

uint32_t CloseTrace(uint64_t handle)
{
    pthread_mutex_lock(&lock);
    Trace *t = trace_at(handle);
    if (t) {
        t->closed = 1;
        if (!t->processing) t->used = 0;
    }
    pthread_mutex_unlock(&lock);
    return t ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}
