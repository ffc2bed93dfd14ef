/*
 * Stands in for what the update service (002) calls besides ST1DllInfo:
 *   kernel32/advapi32 token privileges and GetFirmwareEnvironmentVariable, kernel32
 *   WTSGetActiveConsoleSessionId, wtsapi32 WTSQueryUserToken, advapi32 DuplicateTokenEx and
 *   CreateProcessAsUser, userenv Create/DestroyEnvironmentBlock, and setupapi device-class
 *   enumeration, SetupDiGetDeviceRegistryProperty and the class installer.
 * State:
 *   "process/privileges/<name>"  privileges the service's token holds, one empty file each; without
 *                                the folder it runs as LocalSystem and holds every one in the table
 *   "process/enabled/<name>"     privileges enabled in the token (kept by AdjustTokenPrivileges)
 *   "firmware/<name>-<guid>"     firmware variable bytes, named as Linux efivarfs names them
 *                                (guid in lower case without braces), without efivarfs' attribute word
 *   "session/console"            id of the console session, where a user is logged on (absent: none)
 *   "processes"                  one line per CreateProcessAsUser: session, desktop, command line
 *   "devclass/<{class guid}>"    the present devices of a setup class, one description per line
 *   "device_changes"             one line per class-installer state change: action, description
 * The string functions are the A forms: Mono on Linux resolves CharSet.Auto to them.
 */
#include "stub.h"

#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_NO_TOKEN              1008
#define ERROR_ENVVAR_NOT_FOUND      203
#define ERROR_INVALID_DATA          13
#define ERROR_NOT_ALL_ASSIGNED      1300
#define ERROR_NO_SUCH_PRIVILEGE     1313
#define ERROR_PRIVILEGE_NOT_HELD    1314
#define ERROR_INVALID_USER_BUFFER   1784

#define SE_PRIVILEGE_ENABLED        0x00000002u
#define REG_SZ                      1
#define SPDRP_DEVICEDESC            0
#define DIF_PROPERTYCHANGE          0x12
#define CURRENT_PROCESS             ((void *)(intptr_t)-1)

typedef struct { uint32_t LowPart; int32_t HighPart; } LUID;
typedef struct { LUID Luid; uint32_t Attributes; } LUID_AND_ATTRIBUTES;
typedef struct { uint32_t PrivilegeCount; LUID_AND_ATTRIBUTES Privileges[1]; } TOKEN_PRIVILEGES;

/* The privileges the service names, with their Windows LUIDs. */
static const struct { const char *name; uint32_t luid; } privileges[] = {
	{ "SeTcbPrivilege", 7 },
	{ "SeSystemEnvironmentPrivilege", 22 },
};

static const char *privilege_name(LUID luid)
{
	for (size_t i = 0; i < sizeof privileges / sizeof privileges[0]; i++)
		if (luid.HighPart == 0 && luid.LowPart == privileges[i].luid)
			return privileges[i].name;
	return NULL;
}

static int privilege_held(const char *name)
{
	char s[300];
	snprintf(s, sizeof s, "process/privileges/%s", name);
	return !stub_exists("process/privileges") || stub_exists(s);
}

static int privilege_enabled(const char *name)
{
	char s[300];
	snprintf(s, sizeof s, "process/enabled/%s", name);
	return stub_exists(s);
}

static void set_privilege_enabled(const char *name, int enabled)
{
	char s[300], path[1024];
	snprintf(s, sizeof s, "process/enabled/%s", name);
	if (enabled)
		stub_write_file(s, "", 0);
	else
		unlink(stub_path(path, sizeof path, s));
}

void *GetCurrentProcess(void)
{
	return CURRENT_PROCESS;
}

BOOL OpenProcessToken(void *process, uint32_t desiredAccess, void **token)
{
	if (process != CURRENT_PROCESS || !token)
		return stub_fail(ERROR_INVALID_HANDLE);
	*token = stub_handle_new("token", "process");
	return TRUE;
}

BOOL LookupPrivilegeValueA(const char *systemName, const char *name, LUID *luid)
{
	for (size_t i = 0; name && i < sizeof privileges / sizeof privileges[0]; i++) {
		if (strcmp(name, privileges[i].name) == 0) {
			luid->LowPart = privileges[i].luid;
			luid->HighPart = 0;
			return TRUE;
		}
	}
	return stub_fail(ERROR_NO_SUCH_PRIVILEGE);
}

/* Enables or disables the listed privileges that the token holds; PreviousState gets those that
   changed. Success with a privilege not held leaves ERROR_NOT_ALL_ASSIGNED as the last error. */
BOOL AdjustTokenPrivileges(void *token, BOOL disableAll, TOKEN_PRIVILEGES *newState, uint32_t bufferLength,
	TOKEN_PRIVILEGES *previousState, uint32_t *returnLength)
{
	stub_handle *h = stub_handle_get(token, "token");
	if (!h || strcmp(h->name, "process") != 0)
		return stub_fail(ERROR_INVALID_HANDLE);
	if (disableAll || !newState)
		return stub_fail(ERROR_INVALID_PARAMETER);
	uint32_t need = sizeof(uint32_t) + newState->PrivilegeCount * sizeof(LUID_AND_ATTRIBUTES);
	if (previousState && bufferLength < need)
		return stub_fail(ERROR_INSUFFICIENT_BUFFER);

	int notAll = 0;
	uint32_t changed = 0;
	for (uint32_t i = 0; i < newState->PrivilegeCount; i++) {
		const char *name = privilege_name(newState->Privileges[i].Luid);
		if (!name || !privilege_held(name)) {
			notAll = 1;
			continue;
		}
		int was = privilege_enabled(name);
		int now = (newState->Privileges[i].Attributes & SE_PRIVILEGE_ENABLED) != 0;
		if (was == now)
			continue;
		if (previousState) {
			previousState->Privileges[changed].Luid = newState->Privileges[i].Luid;
			previousState->Privileges[changed].Attributes = was ? SE_PRIVILEGE_ENABLED : 0;
		}
		changed++;
		set_privilege_enabled(name, now);
	}
	if (previousState)
		previousState->PrivilegeCount = changed;
	if (returnLength)
		*returnLength = sizeof(uint32_t) + changed * sizeof(LUID_AND_ATTRIBUTES);
	errno = notAll ? ERROR_NOT_ALL_ASSIGNED : 0;
	return TRUE;
}

/* The variable's bytes; needs SeSystemEnvironmentPrivilege enabled. Returns the count, 0 on failure. */
uint32_t GetFirmwareEnvironmentVariableA(const char *name, const char *guid, void *buffer, uint32_t size)
{
	if (!privilege_enabled("SeSystemEnvironmentPrivilege"))
		return stub_fail(ERROR_PRIVILEGE_NOT_HELD);
	if (!name || !guid)
		return stub_fail(ERROR_INVALID_PARAMETER);

	char file[300];
	int n = snprintf(file, sizeof file, "firmware/%s-", name);
	for (const char *p = guid; *p && n < (int)sizeof file - 1; p++)
		if (*p != '{' && *p != '}')
			file[n++] = (*p >= 'A' && *p <= 'Z') ? *p - 'A' + 'a' : *p;
	file[n] = 0;

	char data[4096];
	long count = stub_read_file(file, data, sizeof data);
	if (count < 0)
		return stub_fail(ERROR_ENVVAR_NOT_FOUND);
	if (!buffer || (uint32_t)count > size)
		return stub_fail(ERROR_INSUFFICIENT_BUFFER);
	memcpy(buffer, data, (size_t)count);
	return (uint32_t)count;
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
	long long id;
	return stub_read_value("session/console", &id) == 0 ? (uint32_t)id : 0xFFFFFFFFu;
}

/* The token of the user in the session; the caller must hold SeTcbPrivilege (LocalSystem). */
BOOL WTSQueryUserToken(uint32_t sessionId, void **token)
{
	if (!privilege_held("SeTcbPrivilege"))
		return stub_fail(ERROR_PRIVILEGE_NOT_HELD);
	if (sessionId == 0xFFFFFFFFu || sessionId != WTSGetActiveConsoleSessionId())
		return stub_fail(ERROR_NO_TOKEN);
	char name[32];
	snprintf(name, sizeof name, "session:%u", sessionId);
	*token = stub_handle_new("token", name);
	return TRUE;
}

BOOL DuplicateTokenEx(void *existing, uint32_t desiredAccess, void *tokenAttributes, int impersonationLevel,
	int tokenType, void **newToken)
{
	stub_handle *h = stub_handle_get(existing, "token");
	if (!h || !newToken)
		return stub_fail(ERROR_INVALID_HANDLE);
	*newToken = stub_handle_new("token", h->name);
	return TRUE;
}

/* A UTF-16 block naming the token's session, ended by an empty string. */
BOOL CreateEnvironmentBlock(void **environment, void *token, BOOL inherit)
{
	stub_handle *h = stub_handle_get(token, "token");
	if (!h || !environment)
		return stub_fail(ERROR_INVALID_HANDLE);
	char s[300];
	size_t n = (size_t)snprintf(s, sizeof s, "ST1_SESSION=%s", h->name) + 1;
	WCHAR *block = calloc(n + 1, sizeof(WCHAR));
	stub_to_wide(s, block, n);
	*environment = block;
	return TRUE;
}

BOOL DestroyEnvironmentBlock(void *environment)
{
	free(environment);
	return TRUE;
}

typedef struct {
	uint32_t cb;
	char *lpReserved, *lpDesktop, *lpTitle;
	uint32_t dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
	uint16_t wShowWindow, cbReserved2;
	void *lpReserved2, *hStdInput, *hStdOutput, *hStdError;
} STARTUPINFOA;

typedef struct {
	void *hProcess, *hThread;
	uint32_t dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

/* A Windows exe isn't started here: the session, desktop and command line go to "processes". */
BOOL CreateProcessAsUserA(void *token, const char *applicationName, const char *commandLine,
	void *processAttributes, void *threadAttributes, BOOL inheritHandles, uint32_t creationFlags,
	void *environment, const char *currentDirectory, STARTUPINFOA *startupInfo, PROCESS_INFORMATION *info)
{
	static uint32_t nextId = 1000;
	stub_handle *h = stub_handle_get(token, "token");
	if (!h || strncmp(h->name, "session:", 8) != 0)
		return stub_fail(ERROR_INVALID_HANDLE);
	if (!startupInfo || startupInfo->cb != sizeof(STARTUPINFOA) || !info || (!applicationName && !commandLine))
		return stub_fail(ERROR_INVALID_PARAMETER);

	char line[1800];
	snprintf(line, sizeof line, "%s\t%s\t%s", h->name + 8, startupInfo->lpDesktop ? startupInfo->lpDesktop : "",
		commandLine ? commandLine : applicationName);
	if (stub_append_line("processes", line) != 0)
		return stub_fail(ERROR_GEN_FAILURE);
	info->dwProcessId = nextId++;
	info->dwThreadId = nextId++;
	info->hProcess = stub_handle_new("process", line);
	info->hThread = stub_handle_new("thread", line);
	return TRUE;
}

typedef struct {
	uint32_t cbSize;
	GUID ClassGuid;
	uint32_t DevInst;
	uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct {
	uint32_t cbSize;
	uint32_t InstallFunction;
	uint32_t StateChange;
	uint32_t Scope;
	uint32_t HwProfile;
} SP_PROPCHANGE_PARAMS;

/* Line index (0-based) of the class's device list into buf; 0 on success. */
static int device_description(const char *classGuid, uint32_t index, char *buf, size_t size)
{
	char name[64], list[8192];
	snprintf(name, sizeof name, "devclass/%s", classGuid);
	long n = stub_read_file(name, list, sizeof list - 1);
	if (n < 0)
		return -1;
	list[n] = 0;
	char *line = list;
	for (uint32_t i = 0; i < index; i++) {
		line = strchr(line, '\n');
		if (!line)
			return -1;
		line++;
	}
	size_t len = strcspn(line, "\r\n");
	if (len == 0 && *line == 0)
		return -1;
	snprintf(buf, size, "%.*s", (int)len, line);
	return 0;
}

/* The device set's devices are the lines of its class's list; DevInst is the line number. */
BOOL SetupDiEnumDeviceInfo(void *deviceInfoSet, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
	stub_handle *h = stub_handle_get(deviceInfoSet, "devset");
	char desc[512];
	if (!h)
		return stub_fail(ERROR_INVALID_HANDLE);
	if (!data || data->cbSize != sizeof(SP_DEVINFO_DATA))
		return stub_fail(ERROR_INVALID_USER_BUFFER);
	if (device_description(h->name, memberIndex, desc, sizeof desc) != 0)
		return stub_fail(ERROR_NO_MORE_ITEMS);
	unsigned int d[11];
	sscanf(h->name, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}",
		&d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]);
	data->ClassGuid.d1 = d[0];
	data->ClassGuid.d2 = (uint16_t)d[1];
	data->ClassGuid.d3 = (uint16_t)d[2];
	for (int i = 0; i < 8; i++)
		data->ClassGuid.d4[i] = (uint8_t)d[3 + i];
	data->DevInst = memberIndex + 1;
	data->Reserved = 0;
	return TRUE;
}

BOOL SetupDiGetDeviceRegistryPropertyA(void *deviceInfoSet, SP_DEVINFO_DATA *data, uint32_t property,
	uint32_t *regDataType, void *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
	stub_handle *h = stub_handle_get(deviceInfoSet, "devset");
	char desc[512];
	if (!h)
		return stub_fail(ERROR_INVALID_HANDLE);
	if (!data || data->DevInst == 0 || device_description(h->name, data->DevInst - 1, desc, sizeof desc) != 0)
		return stub_fail(ERROR_INVALID_PARAMETER);
	if (property != SPDRP_DEVICEDESC)
		return stub_fail(ERROR_INVALID_DATA);
	uint32_t need = (uint32_t)strlen(desc) + 1;
	if (requiredSize)
		*requiredSize = need;
	if (regDataType)
		*regDataType = REG_SZ;
	if (!buffer || bufferSize < need)
		return stub_fail(ERROR_INSUFFICIENT_BUFFER);
	memcpy(buffer, desc, need);
	return TRUE;
}

/* Class install parameters set on a device, until the class installer takes them. */
static struct { void *set; uint32_t devInst; SP_PROPCHANGE_PARAMS params; } installParams[16];

BOOL SetupDiSetClassInstallParams(void *deviceInfoSet, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params,
	uint32_t size)
{
	if (!stub_handle_get(deviceInfoSet, "devset"))
		return stub_fail(ERROR_INVALID_HANDLE);
	/* The header's cbSize is the header's own size; the whole size comes in the last argument. */
	if (!data || !params || params->cbSize != 2 * sizeof(uint32_t))
		return stub_fail(ERROR_INVALID_USER_BUFFER);
	if (params->InstallFunction != DIF_PROPERTYCHANGE || size != sizeof(SP_PROPCHANGE_PARAMS))
		return stub_fail(ERROR_INVALID_PARAMETER);
	size_t i = 0, n = sizeof installParams / sizeof installParams[0];
	while (i < n - 1 && installParams[i].set && !(installParams[i].set == deviceInfoSet && installParams[i].devInst == data->DevInst))
		i++;
	installParams[i].set = deviceInfoSet;
	installParams[i].devInst = data->DevInst;
	installParams[i].params = *params;
	return TRUE;
}

/* DIF_PROPERTYCHANGE applies the state change set before (a PropChange restarts the device). */
BOOL SetupDiCallClassInstaller(uint32_t installFunction, void *deviceInfoSet, SP_DEVINFO_DATA *data)
{
	static const char *const actions[] = { "", "enable", "disable", "propchange", "start", "stop" };
	stub_handle *h = stub_handle_get(deviceInfoSet, "devset");
	char desc[512], line[600];
	if (!h)
		return stub_fail(ERROR_INVALID_HANDLE);
	if (!data || data->DevInst == 0 || device_description(h->name, data->DevInst - 1, desc, sizeof desc) != 0)
		return stub_fail(ERROR_INVALID_PARAMETER);
	for (size_t i = 0; i < sizeof installParams / sizeof installParams[0]; i++) {
		if (installParams[i].set == deviceInfoSet && installParams[i].devInst == data->DevInst) {
			SP_PROPCHANGE_PARAMS p = installParams[i].params;
			installParams[i].set = NULL;
			if (installFunction != p.InstallFunction || p.StateChange < 1 || p.StateChange > 5)
				return stub_fail(ERROR_INVALID_PARAMETER);
			snprintf(line, sizeof line, "%s\t%s", actions[p.StateChange], desc);
			return stub_append_line("device_changes", line) == 0 ? TRUE : stub_fail(ERROR_GEN_FAILURE);
		}
	}
	return stub_fail(ERROR_INVALID_PARAMETER);
}
