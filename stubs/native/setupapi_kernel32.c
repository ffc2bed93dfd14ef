/*
 * Stands in for setupapi.dll device-interface enumeration and kernel32.dll CreateFile, CloseHandle
 * and DeviceIoControl on the tablet's three drivers:
 *   IO driver  {45e4c2db-cbfd-4275-8f5a-52279cc06a36}, state folder "io":
 *              "id" (IO id byte), "config" (RS-232 config byte), "voltage" (pin-9 millivolts)
 *   EC driver  {dc6812e1-17ff-44ca-9681-25eec4fc0bf5}, state folder "ec": one file per register,
 *              named by its decimal number, holding the 16-bit word
 *   expansion  {0b2a187f-b6de-4f8f-a052-3ea6a1b975e4}, state folder "exp":
 *              "id" (expansion id), "barcode_power" (0/1)
 * A driver is present while its state folder exists. Missing values read as 0.
 */
#include "stub.h"

#include <stdio.h>
#include <string.h>

#define SELVELIA_IOCTL_GET_IO_ID        0x9C592000u
#define SELVELIA_IOCTL_GET_RS232        0x9C592004u
#define SELVELIA_IOCTL_SET_RS232        0x9C592008u
#define SELVELIA_IOCTL_GET_VOLTAGE      0x9C59200Cu
#define SELVELIA_IOCTL_SET_VOLTAGE      0x9C592010u
#define SELVELIA_EC_IOCTL_READ_WORD     0x9C5A2000u
#define SELVELIA_EC_IOCTL_WRITE_WORD    0x9C5A2004u
#define SELVELIA_EXP_IOCTL_GET_EXP_ID   0x9C5B2000u
#define SELVELIA_EXP_IOCTL_POWER_BARCODE 0x9C5B2004u

#define DEVICE_PATH_PREFIX "\\\\.\\ST1\\"
#define SPINT_ACTIVE 1

static const struct { const char *guid, *name; } drivers[] = {
	{ "{45e4c2db-cbfd-4275-8f5a-52279cc06a36}", "io" },
	{ "{dc6812e1-17ff-44ca-9681-25eec4fc0bf5}", "ec" },
	{ "{0b2a187f-b6de-4f8f-a052-3ea6a1b975e4}", "exp" },
};

/* The state folder name of a present driver with this interface GUID, else NULL. */
static const char *present_driver(const GUID *guid)
{
	char s[39];
	stub_guid_string(guid, s);
	for (size_t i = 0; i < sizeof drivers / sizeof drivers[0]; i++)
		if (strcmp(s, drivers[i].guid) == 0)
			return stub_exists(drivers[i].name) ? drivers[i].name : NULL;
	return NULL;
}

typedef struct {
	uint32_t cbSize;
	GUID InterfaceClassGuid;
	uint32_t Flags;
	uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

/* The device information set is a handle of kind "devset" named by the class GUID string. */
void *SetupDiGetClassDevs(const GUID *classGuid, const WCHAR *enumerator, void *hwndParent, uint32_t flags)
{
	char s[39];
	return stub_handle_new("devset", classGuid ? stub_guid_string(classGuid, s) : "");
}

BOOL SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
	if (!stub_handle_get(deviceInfoSet, "devset"))
		return stub_fail(ERROR_INVALID_HANDLE);
	stub_handle_free(deviceInfoSet);
	return TRUE;
}

/* Each present driver has one interface, index 0. */
BOOL SetupDiEnumDeviceInterfaces(void *deviceInfoSet, void *devInfo, const GUID *interfaceClassGuid,
	uint32_t memberIndex, SP_DEVICE_INTERFACE_DATA *data)
{
	if (!stub_handle_get(deviceInfoSet, "devset"))
		return stub_fail(ERROR_INVALID_HANDLE);
	if (memberIndex != 0 || !present_driver(interfaceClassGuid))
		return stub_fail(ERROR_NO_MORE_ITEMS);
	data->InterfaceClassGuid = *interfaceClassGuid;
	data->Flags = SPINT_ACTIVE;
	data->Reserved = 0;
	return TRUE;
}

/* Detail data: a 4-byte cbSize, then the UTF-16 device path "\\.\ST1\<name>". */
BOOL SetupDiGetDeviceInterfaceDetail(void *deviceInfoSet, SP_DEVICE_INTERFACE_DATA *data,
	void *detail, uint32_t detailSize, uint32_t *requiredSize, void *deviceInfoData)
{
	if (!stub_handle_get(deviceInfoSet, "devset"))
		return stub_fail(ERROR_INVALID_HANDLE);
	const char *name = present_driver(&data->InterfaceClassGuid);
	if (!name)
		return stub_fail(ERROR_NO_MORE_ITEMS);
	char path[64];
	snprintf(path, sizeof path, DEVICE_PATH_PREFIX "%s", name);
	uint32_t need = 4 + (uint32_t)(strlen(path) + 1) * sizeof(WCHAR);
	if (requiredSize)
		*requiredSize = need;
	if (!detail || detailSize < need)
		return stub_fail(ERROR_INSUFFICIENT_BUFFER);
	stub_to_wide(path, (WCHAR *)((char *)detail + 4), strlen(path) + 1);
	return TRUE;
}

/* Opens a present driver by its device path; a handle of kind "device" named by its folder. */
void *CreateFile(const WCHAR *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
	uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
	char path[512];
	stub_from_wide(fileName, path, sizeof path);
	size_t n = strlen(DEVICE_PATH_PREFIX);
	if (strncmp(path, DEVICE_PATH_PREFIX, n) != 0 || path[n] == 0 || !stub_exists(path + n)) {
		stub_fail(ERROR_FILE_NOT_FOUND);
		return INVALID_HANDLE_VALUE;
	}
	return stub_handle_new("device", path + n);
}

BOOL CloseHandle(void *h)
{
	if (!stub_handle_get(h, NULL))
		return stub_fail(ERROR_INVALID_HANDLE);
	stub_handle_free(h);
	return TRUE;
}

/* Reads a value of at most 4 bytes into out (little-endian, cut to outSize). */
static BOOL answer(const char *name, void *out, uint32_t outSize, uint32_t size, uint32_t *bytesReturned)
{
	long long v = 0;
	if (!out || outSize < 1)
		return stub_fail(ERROR_INSUFFICIENT_BUFFER);
	stub_read_value(name, &v);
	uint32_t u = (uint32_t)v;
	uint32_t n = outSize < size ? outSize : size;
	memcpy(out, &u, n);
	if (bytesReturned)
		*bytesReturned = n;
	return TRUE;
}

/* Keeps an input value of the given size (1, 2 or 4 bytes). */
static BOOL keep(const char *name, const void *in, uint32_t inSize, uint32_t size, uint32_t *bytesReturned)
{
	if (!in || inSize < size)
		return stub_fail(ERROR_INVALID_PARAMETER);
	uint32_t u = 0;
	memcpy(&u, in, size);
	if (stub_write_value(name, u) != 0)
		return stub_fail(ERROR_GEN_FAILURE);
	if (bytesReturned)
		*bytesReturned = 0;
	return TRUE;
}

BOOL DeviceIoControl(void *hDevice, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize,
	uint32_t *bytesReturned, void *overlapped)
{
	stub_handle *h = stub_handle_get(hDevice, "device");
	if (!h || !stub_exists(h->name))
		return stub_fail(ERROR_INVALID_HANDLE);
	char name[300];
	if (strcmp(h->name, "io") == 0) {
		switch (code) {
		case SELVELIA_IOCTL_GET_IO_ID: return answer("io/id", out, outSize, 1, bytesReturned);
		case SELVELIA_IOCTL_GET_RS232: return answer("io/config", out, outSize, 1, bytesReturned);
		case SELVELIA_IOCTL_SET_RS232: return keep("io/config", in, inSize, 1, bytesReturned);
		case SELVELIA_IOCTL_GET_VOLTAGE: return answer("io/voltage", out, outSize, 4, bytesReturned);
		case SELVELIA_IOCTL_SET_VOLTAGE: return keep("io/voltage", in, inSize, 4, bytesReturned);
		}
	} else if (strcmp(h->name, "ec") == 0) {
		/* SELVELIA_EC_WORD_INFO (Pack = 2): the register byte at 0, the word at 2. */
		if (code == SELVELIA_EC_IOCTL_READ_WORD && in && inSize >= 1) {
			snprintf(name, sizeof name, "ec/%u", *(uint8_t *)in);
			return answer(name, out, outSize, 2, bytesReturned);
		}
		if (code == SELVELIA_EC_IOCTL_WRITE_WORD && in && inSize >= 4) {
			snprintf(name, sizeof name, "ec/%u", *(uint8_t *)in);
			return keep(name, (char *)in + 2, 2, 2, bytesReturned);
		}
	} else if (strcmp(h->name, "exp") == 0) {
		switch (code) {
		case SELVELIA_EXP_IOCTL_GET_EXP_ID: return answer("exp/id", out, outSize, 4, bytesReturned);
		case SELVELIA_EXP_IOCTL_POWER_BARCODE: return keep("exp/barcode_power", in, inSize, 4, bytesReturned);
		}
	}
	return stub_fail(ERROR_INVALID_FUNCTION);
}
