/* Stand-in for ole32's CoCreateInstance and the Microsoft Monitoring Agent's configuration object
 * (CLSID 7B250F68-BA8C-4353-BC72-8D41A0D4C2C0), for running the program under Mono off Windows.
 * Its proxyUrl is the agent's proxy setting, taken from MMA_PROXY_URL; empty when that is unset. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

static const GUID CLSID_ManagementServiceConfiguration = { 0x7B250F68, 0xBA8C, 0x4353, { 0xBC, 0x72, 0x8D, 0x41, 0xA0, 0xD4, 0xC2, 0xC0 } };
/* the [Guid] of ManagementServiceConfiguration in stubs/AgentConfigManagerLib.cs */
static const GUID IID_ManagementServiceConfiguration = { 0x5C3B1E0A, 0x7F4D, 0x4B8E, { 0x9A, 0x21, 0x3D, 0x6E, 0x8F, 0x0B, 0x4C, 0x17 } };
static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* One object serves every caller; it holds no state, so AddRef and Release do nothing. */
typedef struct { const void *vtbl; } Config;

static uint32_t AddRef(Config *self)
{
    return 1;
}

static HRESULT QueryInterface(Config *self, const GUID *riid, void **ppv)
{
    if (memcmp(riid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(riid, &IID_ManagementServiceConfiguration, sizeof(GUID)) != 0)
    {
        *ppv = NULL;
        return (HRESULT)0x80004002; /* E_NOINTERFACE */
    }
    *ppv = self;
    return 0;
}

/* A BSTR as Mono frees it: malloc'd, a 4-byte length in bytes, then UTF-16 text and a NUL. Proxy URLs are ASCII. */
static HRESULT get_proxyUrl(Config *self, uint16_t **value)
{
    const char *url = getenv("MMA_PROXY_URL");
    uint32_t length = url ? strlen(url) : 0;
    uint32_t *block = malloc(4 + 2 * length + 2);
    block[0] = 2 * length;
    *value = (uint16_t *)(block + 1);
    for (uint32_t i = 0; i <= length; i++)
    {
        (*value)[i] = i < length ? (unsigned char)url[i] : 0;
    }
    return 0;
}

static const void *vtbl[] = { QueryInterface, AddRef, AddRef, get_proxyUrl };
static Config config = { vtbl };

HRESULT CoCreateInstance(const GUID *rclsid, void *outer, uint32_t context, const GUID *riid, void **ppv)
{
    if (memcmp(rclsid, &CLSID_ManagementServiceConfiguration, sizeof(GUID)) != 0)
    {
        *ppv = NULL;
        return (HRESULT)0x80040154; /* REGDB_E_CLASSNOTREG */
    }
    return QueryInterface(&config, riid, ppv);
}
