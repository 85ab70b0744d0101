/* Stand-in for the Windows Task Scheduler COM service: ole32's CoCreateInstance of the TaskScheduler class,
   and objects for only the members that src/TaskScheduler declares, in their vtable order (IUnknown, the
   IDispatch slots left unimplemented, then the declared members, a getter before its setter). A registered
   task is one small text file, $HOME/.tasks/<folder>/<name>; DeleteTask removes it. Only time triggers and
   exec actions exist, one of each per task. Objects live until the process ends. Mono looks ole32.dll up
   as libole32.so through LD_LIBRARY_PATH. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint32_t HRESULT;
typedef uint16_t *BSTR;  /* UTF-16 text, its byte length in the 32 bits before it; malloc'ed, as Mono does */
typedef int16_t VARIANT_BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint16_t vt, reserved[3]; void *value[2]; } VARIANT;

#define S_OK 0u
#define E_NOTIMPL 0x80004001u
#define E_NOINTERFACE 0x80004002u
#define REGDB_E_CLASSNOTREG 0x80040154u
#define CLASS_E_NOAGGREGATION 0x80040110u
#define FILE_NOT_FOUND 0x80070002u   /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
#define ALREADY_EXISTS 0x800700B7u   /* HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS) */
#define TASK_CREATE 2
#define TASK_UPDATE 4

#define CLSID_TASK_SCHEDULER "0F87369F-A4E5-4CFC-BD3E-73E6154572DD"
#define IID_IUNKNOWN "00000000-0000-0000-C000-000000000046"
#define IID_TASK_SERVICE "2FABA4C7-4DA9-4013-9697-20CC3FD40F85"
#define IID_TASK_FOLDER "8CFAC062-A080-4C15-9A88-AA7C2AF80DFC"
#define IID_TASK_DEFINITION "F5BC8FC5-536D-4F77-B852-FBC1356FDEB6"
#define IID_REGISTRATION_INFO "416D8B73-CB41-4EA1-805C-9BE9A5AC4A74"
#define IID_TRIGGER_COLLECTION "85DF5081-1B24-4F32-878A-D9D14DF4CB77"
#define IID_TRIGGER "09941815-EA89-4B5B-89E0-2A773801FAC3"
#define IID_TIME_TRIGGER "B45747E0-EBA7-4276-9F29-85C5BB300006"
#define IID_REPETITION_PATTERN "7FB9ACF1-26BE-400E-85B5-294B9C75DFD6"
#define IID_TASK_SETTINGS "8FD4711D-2D02-4C8C-87E3-EFF699DE127E"
#define IID_ACTION_COLLECTION "02820E19-7B98-4ED2-B2E8-FDCCCEFF619B"
#define IID_ACTION "BAE54997-48B1-4CBE-9965-D6BE263EBEA4"
#define IID_EXEC_ACTION "4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047"
#define IID_REGISTERED_TASK "9C86F320-DEE3-4DD1-B972-A303F26B061E"

/* A task definition, shared by the objects that NewTask's definition hands out */
struct task {
    BSTR description, path, arguments, start_boundary, interval;
    VARIANT_BOOL stop_if_going_on_batteries, disallow_start_if_on_batteries, start_when_available;
};

struct object {
    void **vtbl;
    uint32_t refs;
    const char *iids[2];  /* the interfaces it answers besides IUnknown */
    struct task *task;
    BSTR path;            /* a folder's or a registered task's path */
    VARIANT_BOOL connected;
};

static int same(const GUID *g, const char *text)
{
    char s[37];
    if (!text)
        return 0;
    snprintf(s, sizeof s, "%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X", g->d1, g->d2, g->d3,
             g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
    return strcasecmp(s, text) == 0;
}

static size_t length(BSTR s) { return s ? ((uint32_t *)s)[-1] / 2 : 0; }

/* a new BSTR of the two texts one after the other, the separator (unless 0) between them */
static BSTR join(BSTR a, uint16_t separator, BSTR b)
{
    size_t n = length(a) + (separator != 0), m = length(b);
    uint32_t *block = malloc(4 + 2 * (n + m) + 2);
    BSTR s = (BSTR)(block + 1);
    block[0] = (uint32_t)(2 * (n + m));
    memcpy(s, a ? a : s, 2 * length(a));
    if (separator)
        s[n - 1] = separator;
    memcpy(s + n, b ? b : s, 2 * m);
    s[n + m] = 0;
    return s;
}

static BSTR copy(BSTR s) { return join(s, 0, NULL); }

static char *utf8(BSTR s)
{
    size_t n = length(s), j = 0;
    char *out = malloc(3 * n + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            out[j++] = (char)c;
        } else if (c < 0x800) {
            out[j++] = (char)(0xC0 | c >> 6);
            out[j++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[j++] = (char)(0xE0 | c >> 12);
            out[j++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[j++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[j++] = (char)(0xF0 | c >> 18);
            out[j++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[j++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[j++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[j] = 0;
    return out;
}

/* $HOME/.tasks/<folder>[/<name>], the folder's backslashes as slashes */
static char *store_path(BSTR folder, BSTR name)
{
    char *f = utf8(folder), *n = utf8(name), *home = getenv("HOME");
    char *path = malloc(strlen(home ? home : "") + strlen(f) + strlen(n) + 16);
    sprintf(path, "%s/.tasks/%s/%s", home ? home : "", f, n);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    free(f);
    free(n);
    return path;
}

static HRESULT query_interface(struct object *o, const GUID *iid, void **out)
{
    if (same(iid, IID_IUNKNOWN) || same(iid, o->iids[0]) || same(iid, o->iids[1])) {
        o->refs++;
        *out = o;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t add_ref(struct object *o) { return ++o->refs; }
static uint32_t release(struct object *o) { return --o->refs; }
static HRESULT not_implemented(void) { return E_NOTIMPL; }

#define IUNKNOWN_IDISPATCH (void *)query_interface, (void *)add_ref, (void *)release, \
    (void *)not_implemented, (void *)not_implemented, (void *)not_implemented, (void *)not_implemented

static struct object *make(void **vtbl, const char *iid, const char *iid2, struct task *task)
{
    struct object *o = calloc(1, sizeof *o);
    *o = (struct object){ vtbl, 1, { iid, iid2 }, task, NULL, 0 };
    return o;
}

#define STRING_PROPERTY(name) \
    static HRESULT get_##name(struct object *o, BSTR *out) { *out = copy(o->task->name); return S_OK; } \
    static HRESULT put_##name(struct object *o, BSTR value) { free(o->task->name ? (uint32_t *)o->task->name - 1 : NULL); o->task->name = copy(value); return S_OK; }
#define BOOL_PROPERTY(name) \
    static HRESULT get_##name(struct object *o, VARIANT_BOOL *out) { *out = o->task->name; return S_OK; } \
    static HRESULT put_##name(struct object *o, VARIANT_BOOL value) { o->task->name = value ? -1 : 0; return S_OK; }
#define OBJECT_GETTER(name, vtbl, iid, iid2) \
    static HRESULT get_##name(struct object *o, struct object **out) { *out = make(vtbl, iid, iid2, o->task); return S_OK; }

STRING_PROPERTY(description)
STRING_PROPERTY(path)
STRING_PROPERTY(arguments)
STRING_PROPERTY(start_boundary)
STRING_PROPERTY(interval)
BOOL_PROPERTY(stop_if_going_on_batteries)
BOOL_PROPERTY(disallow_start_if_on_batteries)
BOOL_PROPERTY(start_when_available)

static void *registration_info_vtbl[] = { IUNKNOWN_IDISPATCH, get_description, put_description };
static void *repetition_vtbl[] = { IUNKNOWN_IDISPATCH, get_interval, put_interval };
OBJECT_GETTER(repetition, repetition_vtbl, IID_REPETITION_PATTERN, NULL)
static void *time_trigger_vtbl[] = { IUNKNOWN_IDISPATCH, get_repetition, not_implemented, get_start_boundary, put_start_boundary };
static void *exec_action_vtbl[] = { IUNKNOWN_IDISPATCH, get_path, put_path, get_arguments, put_arguments };
static void *settings_vtbl[] = { IUNKNOWN_IDISPATCH, get_stop_if_going_on_batteries, put_stop_if_going_on_batteries,
    get_disallow_start_if_on_batteries, put_disallow_start_if_on_batteries, get_start_when_available, put_start_when_available };

static HRESULT create_trigger(struct object *o, int type, struct object **out)
{
    *out = type == 1 /* TASK_TRIGGER_TIME */ ? make(time_trigger_vtbl, IID_TRIGGER, IID_TIME_TRIGGER, o->task) : NULL;
    return *out ? S_OK : E_NOTIMPL;
}

static HRESULT create_action(struct object *o, int type, struct object **out)
{
    *out = type == 0 /* TASK_ACTION_EXEC */ ? make(exec_action_vtbl, IID_ACTION, IID_EXEC_ACTION, o->task) : NULL;
    return *out ? S_OK : E_NOTIMPL;
}

static void *trigger_collection_vtbl[] = { IUNKNOWN_IDISPATCH, create_trigger };
static void *action_collection_vtbl[] = { IUNKNOWN_IDISPATCH, create_action };
OBJECT_GETTER(registration_info, registration_info_vtbl, IID_REGISTRATION_INFO, NULL)
OBJECT_GETTER(triggers, trigger_collection_vtbl, IID_TRIGGER_COLLECTION, NULL)
OBJECT_GETTER(settings, settings_vtbl, IID_TASK_SETTINGS, NULL)
OBJECT_GETTER(actions, action_collection_vtbl, IID_ACTION_COLLECTION, NULL)
static void *definition_vtbl[] = { IUNKNOWN_IDISPATCH, get_registration_info, not_implemented, get_triggers, not_implemented,
    get_settings, not_implemented, get_actions, not_implemented };

static HRESULT get_registered_path(struct object *o, BSTR *out) { *out = copy(o->path); return S_OK; }
static void *registered_task_vtbl[] = { IUNKNOWN_IDISPATCH, get_registered_path };

static HRESULT delete_task(struct object *folder, BSTR name, int flags)
{
    char *file = store_path(folder->path, name);
    int gone = unlink(file) == 0;
    (void)flags;
    free(file);
    return gone ? S_OK : FILE_NOT_FOUND;
}

static HRESULT register_task_definition(struct object *folder, BSTR name, struct object *definition, int flags,
    VARIANT user, VARIANT password, int logon_type, VARIANT sddl, struct object **out)
{
    char *file = store_path(folder->path, name);
    struct task *t = definition->task;
    int exists = access(file, F_OK) == 0;
    FILE *f = NULL;
    (void)user; (void)password; (void)logon_type; (void)sddl;
    if ((exists && !(flags & TASK_UPDATE)) || (!exists && !(flags & TASK_CREATE))) {
        free(file);
        return exists ? ALREADY_EXISTS : FILE_NOT_FOUND;
    }
    for (char *c = strchr(file + 1, '/'); c; c = strchr(c + 1, '/')) {
        *c = 0;
        mkdir(file, 0755);
        *c = '/';
    }
    BSTR texts[] = { folder->path, name, t->path, t->arguments, t->description, t->start_boundary, t->interval };
    if ((f = fopen(file, "w"))) {
        const char *keys[] = { "Folder", "Name", "Path", "Arguments", "Description", "StartBoundary", "Interval" };
        for (int i = 0; i < 7; i++) {
            char *value = utf8(texts[i]);
            fprintf(f, "%s=%s\n", keys[i], value);
            free(value);
        }
        fprintf(f, "StopIfGoingOnBatteries=%s\nDisallowStartIfOnBatteries=%s\nStartWhenAvailable=%s\n",
                t->stop_if_going_on_batteries ? "true" : "false", t->disallow_start_if_on_batteries ? "true" : "false",
                t->start_when_available ? "true" : "false");
        fclose(f);
    }
    free(file);
    if (!f)
        return FILE_NOT_FOUND;
    size_t n = length(folder->path);
    *out = make(registered_task_vtbl, IID_REGISTERED_TASK, NULL, NULL);
    (*out)->path = join(folder->path, n && folder->path[n - 1] == '\\' ? 0 : '\\', name);
    return S_OK;
}

static void *folder_vtbl[] = { IUNKNOWN_IDISPATCH, delete_task, register_task_definition };

static HRESULT get_folder(struct object *service, BSTR path, struct object **out)
{
    char *dir = store_path(path, NULL);
    struct stat st;
    int found = (length(path) == 1 && path[0] == '\\') || stat(dir, &st) == 0;
    (void)service;
    free(dir);
    *out = NULL;
    if (!found)
        return FILE_NOT_FOUND;
    *out = make(folder_vtbl, IID_TASK_FOLDER, NULL, NULL);
    (*out)->path = copy(path);
    return S_OK;
}

static HRESULT new_task(struct object *service, uint32_t flags, struct object **out)
{
    struct task *t = calloc(1, sizeof *t);
    (void)service; (void)flags;
    t->stop_if_going_on_batteries = t->disallow_start_if_on_batteries = -1; /* Windows' defaults */
    *out = make(definition_vtbl, IID_TASK_DEFINITION, NULL, t);
    return S_OK;
}

static HRESULT service_connect(struct object *service, VARIANT server, VARIANT user, VARIANT domain, VARIANT password)
{
    (void)server; (void)user; (void)domain; (void)password;
    service->connected = -1;
    return S_OK;
}

static HRESULT get_connected(struct object *service, VARIANT_BOOL *out) { *out = service->connected; return S_OK; }
static void *service_vtbl[] = { IUNKNOWN_IDISPATCH, get_folder, new_task, service_connect, get_connected };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)context;
    *out = NULL;
    if (!same(clsid, CLSID_TASK_SCHEDULER))
        return REGDB_E_CLASSNOTREG;
    if (outer)
        return CLASS_E_NOAGGREGATION;
    struct object *service = make(service_vtbl, IID_TASK_SERVICE, NULL, NULL);
    HRESULT result = query_interface(service, iid, out);
    service->refs--;
    return result;
}
