/* Stand-in for WtOPCsvr.dll, the native Windows OPC server library that soldeVo calls.
 * It is not that library: it serves no real OPC client and writes no Windows registry.
 * It holds only the functions that velvatixOPCSrvCls calls, keeping the server's state
 * in this process so that the class can run on Linux under Mono. Built with gcc by
 * WtOPCsvr.targets into the output folder of each project that runs the class. */
#include <ctype.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;

typedef struct { unsigned int low, high; } FILETIME;

typedef struct {
    unsigned short vt, reserved1, reserved2, reserved3;
    union { long long ll; double d; void *p; struct { void *a, *b; } rec; } u;
} VARIANT;

typedef void (*WriteNotification)(unsigned int handle, VARIANT *value, unsigned int *resultCode);

struct registration { char clsid[37]; char *name, *descr, *exePath; };

static char *vendorInfo;
static int running;
static struct timespec startedAt;
static WriteNotification writeCallback;
static int convertToNativeType;
static struct registration *registry;
static size_t registryCount;

static char *copy_string(const char *s)
{
    return s ? strdup(s) : NULL;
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
    writeCallback = NULL;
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
        free(registry[i].name);
        free(registry[i].descr);
        free(registry[i].exePath);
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
            free(registry[i].name);
            free(registry[i].descr);
            free(registry[i].exePath);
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
