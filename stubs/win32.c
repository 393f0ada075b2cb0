/*
 * Stand-in for the Windows system libraries kernel32.dll and advapi32.dll, so that shadda-ocr runs
 * on Linux. It is not Windows: it holds only the members that src/ShaddaOcr.cs imports.
 * LoadLibraryEx and GetProcAddress map to dlopen and dlsym, so the real ONNX Runtime is loaded and
 * called. For OrtGetApiBase it hands out a wrapper whose table is the runtime's own, except that
 * CreateSession takes the model path as UTF-16, as a Windows build of the runtime does.
 * Linux has no tokens or job objects: those calls succeed as Windows answers an ordinary process,
 * and no limit is enforced.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "onnxruntime_c_api.h"

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

/* Converts a NUL-terminated UTF-16 string to a new UTF-8 string that the caller frees. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | c >> 6); *out++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000)
        {
            *out++ = (char)(0xE0 | c >> 12); *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | c >> 18); *out++ = (char)(0x80 | (c >> 12 & 0x3F));
            *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

/* kernel32.dll */

int SetDefaultDllDirectories(uint32_t flags) { return 1; }

void *LoadLibraryEx(const uint16_t *file, void *reserved, uint32_t flags)
{
    char *path = utf8(file);
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return module;
}

typedef const OrtApiBase *(ORT_API_CALL *GetApiBaseFn)(void);
typedef OrtStatus *(ORT_API_CALL *CreateSessionFn)(const OrtEnv *, const char *, const OrtSessionOptions *, OrtSession **);
static GetApiBaseFn runtime_base;
static CreateSessionFn runtime_create_session;
static OrtApi table;

static OrtStatus *ORT_API_CALL create_session(const OrtEnv *env, const uint16_t *path,
    const OrtSessionOptions *options, OrtSession **session)
{
    char *converted = utf8(path);
    OrtStatus *status = runtime_create_session(env, converted, options, session);
    free(converted);
    return status;
}

static const OrtApi *ORT_API_CALL get_api(uint32_t version)
{
    const OrtApi *api = runtime_base()->GetApi(version);
    if (api == NULL) return NULL;
    memcpy(&table, api, sizeof table);
    runtime_create_session = (CreateSessionFn)api->CreateSession;
    table.CreateSession = (void *)create_session;
    return &table;
}

static const char *ORT_API_CALL get_version_string(void) { return runtime_base()->GetVersionString(); }

static const OrtApiBase api_base = { get_api, get_version_string };

static const OrtApiBase *ORT_API_CALL get_api_base(void) { return &api_base; }

void *GetProcAddress(void *module, const char *name)
{
    void *symbol = dlsym(module, name);
    if (symbol == NULL || strcmp(name, "OrtGetApiBase") != 0) return symbol;
    runtime_base = (GetApiBaseFn)symbol;
    return (void *)get_api_base;
}

/* The pseudo handle that stands for the calling process. */
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

int CloseHandle(void *handle) { return 1; }

static char job;

void *CreateJobObject(void *attributes, const char *name) { return &job; }

int SetInformationJobObject(void *handle, int cls, void *info, uint32_t length) { return 1; }

int AssignProcessToJobObject(void *handle, void *process) { return 1; }

/* advapi32.dll */

static char token;

int OpenProcessToken(void *process, uint32_t access, void **result)
{
    *result = &token;
    return 1;
}

#pragma pack(push, 4)
typedef struct { uint32_t LowPart; int32_t HighPart; uint32_t Attributes; } LUID_AND_ATTRIBUTES;
typedef struct { uint32_t Count; LUID_AND_ATTRIBUTES Privileges[5]; } TOKEN_PRIVILEGES;
#pragma pack(pop)

/* An ordinary user's privileges: shutdown, change notify (enabled), undock, working set, time zone. */
static const TOKEN_PRIVILEGES privileges = { 5, { { 19, 0, 0 }, { 23, 0, 3 }, { 25, 0, 0 }, { 33, 0, 0 }, { 34, 0, 0 } } };

int GetTokenInformation(void *handle, int cls, void *info, uint32_t length, uint32_t *returned)
{
    if (cls != 3) { errno = ERROR_INVALID_PARAMETER; return 0; }
    *returned = sizeof privileges;
    if (info == NULL || length < sizeof privileges) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(info, &privileges, sizeof privileges);
    return 1;
}

int AdjustTokenPrivileges(void *handle, int disableAll, void *state, uint32_t length, void *previous, uint32_t *returned)
{
    errno = 0;
    return 1;
}

/* Parses "S-revision-authority-subauthority..." into a SID: revision, count, 6-byte big-endian
 * authority, then the subauthorities. */
int ConvertStringSidToSid(const uint16_t *text, void **result)
{
    char *string = utf8(text), *cursor = string;
    uint8_t *sid = calloc(1, 8 + 15 * 4);
    int ok = strncmp(string, "S-", 2) == 0;
    if (ok) cursor += 2;
    sid[0] = (uint8_t)strtoul(cursor, &cursor, 10);
    uint64_t authority = *cursor == '-' ? strtoull(cursor + 1, &cursor, 10) : 0;
    for (int i = 0; i < 6; i++) sid[2 + i] = (uint8_t)(authority >> (40 - 8 * i));
    while (ok && *cursor == '-' && sid[1] < 15)
    {
        uint32_t part = (uint32_t)strtoul(cursor + 1, &cursor, 10);
        memcpy(sid + 8 + 4 * sid[1]++, &part, 4);
    }
    ok = ok && *cursor == 0 && sid[0] == 1;
    free(string);
    if (!ok) { free(sid); errno = ERROR_INVALID_PARAMETER; return 0; }
    *result = sid;
    return 1;
}

int GetLengthSid(void *sid) { return 8 + 4 * ((uint8_t *)sid)[1]; }

int SetTokenInformation(void *handle, int cls, void *info, uint32_t length) { return 1; }
