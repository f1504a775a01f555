/* Stand-in for the system's fusion.dll, which does not exist here: CreateAssemblyCache hands back
 * an object whose function table serves IAssemblyCache in the order GACHelper declares it.
 * QueryAssemblyInfo answers whether the named assembly has a folder in Mono's GAC
 * ($MONO_GAC_PREFIX/lib/mono/gac/NAME, else /usr/lib/mono/gac/NAME); the rest answer E_NOTIMPL. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define S_OK 0
#define E_NOTIMPL ((long)0x80004001)
#define E_NOINTERFACE ((long)0x80004002)
#define HRESULT_FILE_NOT_FOUND ((long)0x80070002)

typedef struct AssemblyCache AssemblyCache;
typedef long (*Method)();
struct AssemblyCache {
    Method *table;
};

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } Guid;
static const Guid IUnknownId = { 0x00000000, 0x0000, 0x0000, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const Guid IAssemblyCacheId = { 0xe707dcde, 0xd1cd, 0x11d2, { 0xba, 0xb9, 0x00, 0xc0, 0x4f, 0x8e, 0xce, 0xae } };

static long QueryInterface(AssemblyCache *self, const Guid *iid, void **object) {
    int served = memcmp(iid, &IUnknownId, sizeof(Guid)) == 0 || memcmp(iid, &IAssemblyCacheId, sizeof(Guid)) == 0;
    *object = served ? self : NULL;
    return served ? S_OK : E_NOINTERFACE;
}
static long AddRef(AssemblyCache *self) { (void)self; return 1; }
static long Release(AssemblyCache *self) { (void)self; return 1; }
static long NotImplemented() { return E_NOTIMPL; }

static intptr_t QueryAssemblyInfo(AssemblyCache *self, int flags, const uint16_t *assemblyName, void *assemblyInfo) {
    (void)self; (void)flags; (void)assemblyInfo;
    const char *prefix = getenv("MONO_GAC_PREFIX");
    char path[4096];
    int length = snprintf(path, sizeof path, "%s/lib/mono/gac/", prefix && *prefix ? prefix : "/usr");
    for(; *assemblyName && length < (int)sizeof path - 1; assemblyName++)
        path[length++] = *assemblyName < 128 ? (char)*assemblyName : '?';
    path[length] = 0;
    struct stat info;
    return stat(path, &info) == 0 && S_ISDIR(info.st_mode) ? S_OK : HRESULT_FILE_NOT_FOUND;
}

static Method assemblyCacheTable[] = {
    (Method)QueryInterface, (Method)AddRef, (Method)Release,
    NotImplemented, /* UninstallAssembly */
    (Method)QueryAssemblyInfo,
    NotImplemented, /* CreateAssemblyCacheItem */
    NotImplemented, /* CreateAssemblyScavenger */
    NotImplemented  /* InstallAssembly */
};
static AssemblyCache assemblyCache = { assemblyCacheTable };

intptr_t CreateAssemblyCache(AssemblyCache **assemblyCacheOut, int reserved) {
    (void)reserved;
    *assemblyCacheOut = &assemblyCache;
    return S_OK;
}
