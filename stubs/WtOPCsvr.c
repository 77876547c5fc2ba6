/* Stand-in for WtOPCsvr.dll, the native Windows OPC server library that soldeVo calls.
 * It is not that library: it serves no real OPC client and writes no Windows registry.
 * It holds only the functions that velvatixOPCSrvCls calls, keeping the server's state
 * in this process so that the class can run on Linux under Mono. Built with gcc by
 * WtOPCsvr.targets into the output folder of each project that runs the class.
 * ClientConnect, ClientDisconnect and ClientWriteTag, at the end, play the OPC clients that
 * these machines lack: src/ does not declare them; only tests and tries call them. */
#include <ctype.h>
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;

typedef struct { unsigned int low, high; } FILETIME;

typedef struct {
    unsigned short vt, reserved1, reserved2, reserved3;
    union { long long ll; short s; float f; double d; void *p; struct { void *a, *b; } rec; } u;
} VARIANT;

enum { VT_I2 = 2, VT_I4, VT_R4, VT_R8, VT_BSTR = 8, VT_BOOL = 11,
       VT_I1 = 16, VT_UI1, VT_UI2, VT_UI4, VT_I8, VT_UI8, VT_INT, VT_UINT };

struct tag { unsigned int handle; char *name; VARIANT value; unsigned short quality; FILETIME timestamp; BOOL writable; };

typedef void (*WriteNotification)(unsigned int handle, VARIANT *value, unsigned int *resultCode);

struct registration { char clsid[37]; char *name, *descr, *exePath; };

static char *vendorInfo;
static int running;
static struct timespec startedAt;
static WriteNotification writeCallback;
static int convertToNativeType;
static struct registration *registry;
static size_t registryCount;
static struct tag *tags;
static size_t tagCount;
static unsigned int lastHandle;
static int clients;

static char *copy_string(const char *s)
{
    return s ? strdup(s) : NULL;
}

/* A BSTR as Mono makes it here: malloc'ed, its byte length as 4 bytes before the text, a 2-byte 0 after. */
static void *copy_bstr(const void *text)
{
    unsigned int bytes;
    char *block;
    if (!text)
        return NULL;
    memcpy(&bytes, (const char *)text - 4, 4);
    block = malloc(4 + bytes + 2);
    if (!block)
        return NULL;
    memcpy(block, (const char *)text - 4, 4 + bytes);
    block[4 + bytes] = block[5 + bytes] = 0;
    return block + 4;
}

static void clear_variant(VARIANT *v)
{
    if (v->vt == VT_BSTR && v->u.p)
        free((char *)v->u.p - 4);
    memset(v, 0, sizeof *v);
}

/* Replaces *to with a copy of *from that owns its own string. */
static void copy_variant(VARIANT *to, const VARIANT *from)
{
    VARIANT copy = *from;
    if (copy.vt == VT_BSTR)
        copy.u.p = copy_bstr(from->u.p);
    clear_variant(to);
    *to = copy;
}

static FILETIME now_filetime(void)
{
    struct timespec ts;
    unsigned long long ticks;
    FILETIME ft;
    clock_gettime(CLOCK_REALTIME, &ts);
    ticks = ((unsigned long long)ts.tv_sec + 11644473600ULL) * 10000000ULL + (unsigned long long)ts.tv_nsec / 100;
    ft.low = (unsigned int)ticks;
    ft.high = (unsigned int)(ticks >> 32);
    return ft;
}

static struct tag *find_tag(unsigned int handle)
{
    size_t i;
    for (i = 0; handle && i < tagCount; i++)
        if (tags[i].handle == handle)
            return &tags[i];
    return NULL;
}

static void forget_tag(struct tag *t)
{
    free(t->name);
    clear_variant(&t->value);
    *t = tags[--tagCount];
}

static void forget_strings(struct registration *r)
{
    free(r->name);
    free(r->descr);
    free(r->exePath);
}

/* Checks an 8-4-4-4-12 hex CLSID, braces optional, and writes it upper case without braces. */
static int normalize_clsid(const char *clsid, char out[37])
{
    size_t n, i;
    if (!clsid)
        return 0;
    n = strlen(clsid);
    if (n == 38 && clsid[0] == '{' && clsid[37] == '}') {
        clsid++;
        n = 36;
    }
    if (n != 36)
        return 0;
    for (i = 0; i < 36; i++) {
        int dash = i == 8 || i == 13 || i == 18 || i == 23;
        if (dash ? clsid[i] != '-' : !isxdigit((unsigned char)clsid[i]))
            return 0;
        out[i] = (char)toupper((unsigned char)clsid[i]);
    }
    out[36] = 0;
    return 1;
}

void SetVendorInfo(const char *info)
{
    free(vendorInfo);
    vendorInfo = copy_string(info);
}

BOOL InitWTOPCsvr(const char *clsid, unsigned int serverRate)
{
    char normalized[37];
    (void)serverRate;
    if (running || !normalize_clsid(clsid, normalized))
        return 0;
    running = 1;
    clock_gettime(CLOCK_MONOTONIC, &startedAt);
    return 1;
}

BOOL EnableWriteNotification(WriteNotification callback, BOOL convert)
{
    if (!running || !callback)
        return 0;
    writeCallback = callback;
    convertToNativeType = convert;
    return 1;
}

BOOL UninitWTOPCsvr(void)
{
    if (!running)
        return 0;
    running = 0;
    clients = 0;
    writeCallback = NULL;
    while (tagCount)
        forget_tag(&tags[0]);
    return 1;
}

BOOL UpdateRegistry(const char *clsid, const char *name, const char *descr, const char *exePath)
{
    char normalized[37];
    size_t i;
    struct registration *entry;
    if (!normalize_clsid(clsid, normalized) || !name || !*name)
        return 0;
    for (i = 0; i < registryCount && strcmp(registry[i].clsid, normalized); i++)
        ;
    if (i == registryCount) {
        entry = realloc(registry, (registryCount + 1) * sizeof *registry);
        if (!entry)
            return 0;
        registry = entry;
        registryCount++;
    } else {
        forget_strings(&registry[i]);
    }
    entry = &registry[i];
    memcpy(entry->clsid, normalized, sizeof normalized);
    entry->name = copy_string(name);
    entry->descr = copy_string(descr);
    entry->exePath = copy_string(exePath);
    return 1;
}

BOOL UnregisterServer(const char *clsid, const char *name)
{
    char normalized[37];
    size_t i;
    if (!normalize_clsid(clsid, normalized) || !name)
        return 0;
    for (i = 0; i < registryCount; i++) {
        if (!strcmp(registry[i].clsid, normalized) && !strcmp(registry[i].name, name)) {
            forget_strings(&registry[i]);
            registry[i] = registry[--registryCount];
            return 1;
        }
    }
    return 0;
}

/* Like a licence server's stand-in, it accepts no authorization code: the 30-minute limit stays. */
BOOL Deactivate30MinTimer(const char *authorization)
{
    (void)authorization;
    return 0;
}

unsigned int CreateTag(const char *name, VARIANT value, unsigned short quality, BOOL writable)
{
    size_t i;
    struct tag *grown;
    if (!running || !name || !*name)
        return 0;
    for (i = 0; i < tagCount; i++)
        if (!strcmp(tags[i].name, name))
            return 0;
    grown = realloc(tags, (tagCount + 1) * sizeof *tags);
    if (!grown)
        return 0;
    tags = grown;
    memset(&tags[tagCount], 0, sizeof *tags);
    tags[tagCount].handle = ++lastHandle;
    tags[tagCount].name = copy_string(name);
    copy_variant(&tags[tagCount].value, &value);
    tags[tagCount].quality = quality;
    tags[tagCount].timestamp = now_filetime();
    tags[tagCount].writable = writable;
    return tags[tagCount++].handle;
}

BOOL UpdateTagWithTimeStamp(unsigned int handle, VARIANT value, unsigned short quality, FILETIME timestamp)
{
    struct tag *t = find_tag(handle);
    if (!t)
        return 0;
    copy_variant(&t->value, &value);
    t->quality = quality;
    t->timestamp = timestamp;
    return 1;
}

BOOL UpdateTag(unsigned int handle, VARIANT value, unsigned short quality)
{
    return UpdateTagWithTimeStamp(handle, value, quality, now_filetime());
}

BOOL ReadTagWithTimeStamp(unsigned int handle, VARIANT *value, unsigned short *quality, FILETIME *timestamp)
{
    struct tag *t = find_tag(handle);
    if (!t)
        return 0;
    copy_variant(value, &t->value);
    *quality = t->quality;
    *timestamp = t->timestamp;
    return 1;
}

BOOL ReadTag(unsigned int handle, VARIANT *value)
{
    unsigned short quality;
    FILETIME timestamp;
    return ReadTagWithTimeStamp(handle, value, &quality, &timestamp);
}

BOOL RemoveTag(unsigned int handle)
{
    struct tag *t = find_tag(handle);
    if (!t)
        return 0;
    forget_tag(t);
    return 1;
}

int NumbrClientConnections(void)
{
    return clients;
}

/* The demo serves clients for 30 minutes from InitWTOPCsvr. */
static int expired(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec - startedAt.tv_sec >= 30 * 60;
}

static int number_of(const VARIANT *v, double *d)
{
    long long n = v->u.ll;
    switch (v->vt) {
    case VT_I1: *d = (signed char)n; return 1;
    case VT_UI1: *d = (unsigned char)n; return 1;
    case VT_I2: case VT_BOOL: *d = (short)n; return 1;
    case VT_UI2: *d = (unsigned short)n; return 1;
    case VT_I4: case VT_INT: *d = (int)n; return 1;
    case VT_UI4: case VT_UINT: *d = (unsigned int)n; return 1;
    case VT_I8: *d = (double)n; return 1;
    case VT_UI8: *d = (double)(unsigned long long)n; return 1;
    case VT_R4: *d = v->u.f; return 1;
    case VT_R8: *d = v->u.d; return 1;
    }
    return 0;
}

/* Makes *v a number or bool of type vt; integers take the nearest value. */
static int convert_to(unsigned short vt, double d, VARIANT *v)
{
    memset(v, 0, sizeof *v);
    v->vt = vt;
    switch (vt) {
    case VT_R4: v->u.f = (float)d; return 1;
    case VT_R8: v->u.d = d; return 1;
    case VT_BOOL: v->u.s = d != 0 ? -1 : 0; return 1;
    case VT_I1: case VT_UI1: case VT_I2: case VT_UI2: case VT_I4: case VT_INT:
    case VT_UI4: case VT_UINT: case VT_I8: case VT_UI8:
        v->u.ll = (long long)nearbyint(d);
        return 1;
    }
    return 0;
}

BOOL ClientConnect(void)
{
    if (!running || expired())
        return 0;
    clients++;
    return 1;
}

BOOL ClientDisconnect(void)
{
    if (!clients)
        return 0;
    clients--;
    return 1;
}

/* A client writes a tag: the write callback gets it, and its UpdateTag sets the tag. */
BOOL ClientWriteTag(unsigned int handle, VARIANT *value, unsigned int *resultCode)
{
    struct tag *t = find_tag(handle);
    VARIANT converted;
    double number;
    if (!clients || expired() || !t || !t->writable || !writeCallback)
        return 0;
    if (convertToNativeType && value->vt != t->value.vt) {
        if (!number_of(value, &number) || !convert_to(t->value.vt, number, &converted))
            return 0;
        value = &converted;
    }
    writeCallback(handle, value, resultCode);
    return 1;
}
