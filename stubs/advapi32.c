/*
 * Stand-in for advapi32.dll, the Windows service control manager, on machines that have none.
 * Its services live in the text file named by the environment variable SERVICES_FILE, one a line:
 *     name|start type|state|logon account|dependency|dependency...
 * with Windows' start types (2 automatic, 3 on demand, 4 disabled) and the state Running or
 * Stopped. Every change is written back to that file. Failures set errno to Win32's error number,
 * which Mono hands on as the last error.
 */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <uchar.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DISABLED 1058
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_DEPENDENCY_FAIL 1068
#define ERROR_SERVICE_LOGON_FAILED 1069
#define SERVICE_WIN32_OWN_PROCESS 0x10
#define SERVICE_ERROR_NORMAL 1
#define SERVICE_DISABLED 4
#define SERVICE_NO_CHANGE 0xFFFFFFFF
#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4

typedef struct
{
    uint32_t dwServiceType;
    uint32_t dwStartType;
    uint32_t dwErrorControl;
    char16_t *lpBinaryPathName;
    char16_t *lpLoadOrderGroup;
    uint32_t dwTagId;
    char16_t *lpDependencies;
    char16_t *lpServiceStartName;
    char16_t *lpDisplayName;
} QUERY_SERVICE_CONFIG;

typedef struct
{
    char *name;
    uint32_t startType;
    int running;
    char *account;
    size_t dependencyCount;
    char **dependencies;
} Service;

static Service *services;
static size_t serviceCount;
static int loaded;

/* The accounts that log on without a password; the stand-in has no user accounts. */
static const char *builtInAccounts[] =
{
    "LocalSystem", ".\\LocalSystem", "NT AUTHORITY\\LocalSystem",
    "NT AUTHORITY\\LocalService", "NT AUTHORITY\\NetworkService"
};

static char *NextField(char **rest)
{
    char *field = strsep(rest, "|");
    return field != NULL ? field : "";
}

static void Load(void)
{
    const char *path = getenv("SERVICES_FILE");
    FILE *file;
    char *line = NULL, *rest;
    size_t size = 0;
    Service *service;

    if (loaded)
        return;
    loaded = 1;
    file = path != NULL ? fopen(path, "r") : NULL;
    if (file == NULL)
    {
        fprintf(stderr, "advapi32 stand-in: cannot read SERVICES_FILE '%s'\n", path != NULL ? path : "");
        return;
    }
    while (getline(&line, &size, file) != -1)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0')
            continue;
        services = realloc(services, (serviceCount + 1) * sizeof(Service));
        service = &services[serviceCount++];
        rest = strdup(line);
        service->name = NextField(&rest);
        service->startType = (uint32_t)strtoul(NextField(&rest), NULL, 10);
        service->running = strcmp(NextField(&rest), "Running") == 0;
        service->account = NextField(&rest);
        service->dependencyCount = 0;
        service->dependencies = NULL;
        while (rest != NULL)
        {
            service->dependencies = realloc(service->dependencies, (service->dependencyCount + 1) * sizeof(char *));
            service->dependencies[service->dependencyCount++] = NextField(&rest);
        }
    }
    free(line);
    fclose(file);
}

static void Save(void)
{
    FILE *file = fopen(getenv("SERVICES_FILE"), "w");
    size_t i, j;

    for (i = 0; i < serviceCount; i++)
    {
        fprintf(file, "%s|%u|%s|%s", services[i].name, services[i].startType,
            services[i].running ? "Running" : "Stopped", services[i].account);
        for (j = 0; j < services[i].dependencyCount; j++)
            fprintf(file, "|%s", services[i].dependencies[j]);
        fputc('\n', file);
    }
    fclose(file);
}

/* Converts length bytes of text with iconv; the result ends in two zero bytes. */
static char *Convert(const char *to, const char *from, const char *text, size_t length, size_t *converted)
{
    iconv_t converter = iconv_open(to, from);
    size_t left = length * 2;
    char *result = calloc(left + 2, 1), *in = (char *)text, *out = result;

    iconv(converter, &in, &length, &out, &left);
    iconv_close(converter);
    *converted = (size_t)(out - result);
    return result;
}

static char *ToUtf8(const char16_t *text)
{
    size_t length = 0, converted;

    while (text[length] != 0)
        length++;
    return Convert("UTF-8", "UTF-16LE", (const char *)text, length * 2, &converted);
}

/* Puts text as UTF-16 at offset *used of buffer when it fits in size, and moves *used past it. */
static char16_t *Append(char *buffer, size_t size, size_t *used, const char *text)
{
    size_t bytes;
    char *converted = Convert("UTF-16LE", "UTF-8", text, strlen(text), &bytes);
    char *start = buffer + *used;

    bytes += 2;
    if (*used + bytes <= size)
        memcpy(start, converted, bytes);
    *used += bytes;
    free(converted);
    return (char16_t *)start;
}

static Service *Find(const char *name)
{
    size_t i;

    for (i = 0; i < serviceCount; i++)
    {
        if (strcasecmp(services[i].name, name) == 0)
            return &services[i];
    }
    return NULL;
}

static Service *FromHandle(void *handle)
{
    return &services[(uintptr_t)handle - 1];
}

static int LogsOn(const char *account)
{
    size_t i;

    for (i = 0; i < sizeof(builtInAccounts) / sizeof(builtInAccounts[0]); i++)
    {
        if (strcasecmp(account, builtInAccounts[i]) == 0)
            return 1;
    }
    return 0;
}

/* Starts the dependencies that are not running, then the service itself; returns 0 or an error. */
static int Start(Service *service)
{
    Service *dependency;
    size_t i;

    if (service->startType == SERVICE_DISABLED)
        return ERROR_SERVICE_DISABLED;
    for (i = 0; i < service->dependencyCount; i++)
    {
        dependency = Find(service->dependencies[i]);
        if (dependency == NULL || (!dependency->running && Start(dependency) != 0))
            return ERROR_SERVICE_DEPENDENCY_FAIL;
    }
    if (!LogsOn(service->account))
        return ERROR_SERVICE_LOGON_FAILED;
    service->running = 1;
    return 0;
}

/* The handle is the service's place in the table, counted from 1. */
void *OpenService(const char16_t *name)
{
    char *text = ToUtf8(name);
    Service *service;

    Load();
    service = Find(text);
    free(text);
    if (service == NULL)
    {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return (void *)(uintptr_t)(service - services + 1);
}

int QueryServiceStatus(void *handle, uint32_t *state)
{
    *state = FromHandle(handle)->running ? SERVICE_RUNNING : SERVICE_STOPPED;
    return 1;
}

int StartService(void *handle)
{
    Service *service = FromHandle(handle);
    int error;

    if (service->running)
    {
        errno = ERROR_SERVICE_ALREADY_RUNNING;
        return 0;
    }
    error = Start(service);
    Save();
    errno = error;
    return error == 0;
}

int QueryServiceConfig(void *handle, QUERY_SERVICE_CONFIG *config, uint32_t size, uint32_t *needed)
{
    Service *service = FromHandle(handle);
    char *buffer = (char *)config;
    size_t used = sizeof(QUERY_SERVICE_CONFIG), i;
    char16_t *binaryPath = Append(buffer, size, &used, "");
    char16_t *loadOrderGroup = Append(buffer, size, &used, "");
    char16_t *dependencies = (char16_t *)(buffer + used);
    char16_t *account, *displayName;

    for (i = 0; i < service->dependencyCount; i++)
        Append(buffer, size, &used, service->dependencies[i]);
    Append(buffer, size, &used, "");
    account = Append(buffer, size, &used, service->account);
    displayName = Append(buffer, size, &used, service->name);
    *needed = (uint32_t)used;
    if (used > size)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    config->dwServiceType = SERVICE_WIN32_OWN_PROCESS;
    config->dwStartType = service->startType;
    config->dwErrorControl = SERVICE_ERROR_NORMAL;
    config->lpBinaryPathName = binaryPath;
    config->lpLoadOrderGroup = loadOrderGroup;
    config->dwTagId = 0;
    config->lpDependencies = dependencies;
    config->lpServiceStartName = account;
    config->lpDisplayName = displayName;
    return 1;
}

/* Changes the start type, the account and the dependencies; the other settings are not kept. */
int ChangeServiceConfig(void *handle, uint32_t serviceType, uint32_t startType, uint32_t errorControl,
    const char16_t *binaryPath, const char16_t *loadOrderGroup, uint32_t tagId,
    const char16_t *dependencies, const char16_t *account, const char16_t *password, const char16_t *displayName)
{
    Service *service = FromHandle(handle);

    if (startType != SERVICE_NO_CHANGE)
        service->startType = startType;
    if (account != NULL)
        service->account = ToUtf8(account);
    if (dependencies != NULL)
    {
        service->dependencies = realloc(service->dependencies, sizeof(char *));
        service->dependencies[0] = ToUtf8(dependencies);
        service->dependencyCount = service->dependencies[0][0] != '\0';
    }
    Save();
    return 1;
}
