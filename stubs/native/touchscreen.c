/*
 * Stands in for ST1DllTouchscreen.dll and the touch controller behind it. State folder "touch"
 * (the driver is present while it exists):
 *   "lcd_id"          id of the fitted LCD
 *   "bundled_version" version number (0-999) of the profiles the DLL carries
 *   "loaded_type", "loaded_version"  the profile in the controller (absent: none loaded)
 * A profile's version string is "S", the type's prefix, the two-digit LCD id and the three-digit
 * version, e.g. "SFST07012".
 */
#include "stub.h"

#include <stdio.h>
#include <string.h>

static const char *const prefixes[] = { "FST", "FIN", "STY", "GLV", "WFN", "WST" };

typedef void (*progress_callback)(void *param, int progress);

static BOOL copy_out(const char *s, WCHAR *buf, uint32_t length)
{
	if (!buf || strlen(s) + 1 > length)
		return stub_fail(ERROR_INSUFFICIENT_BUFFER);
	stub_to_wide(s, buf, length);
	return TRUE;
}

/* The bundled profile version for an LCD (0xff: the fitted one) and a type, into s[16]. */
static BOOL profile_version(uint8_t lcdId, int type, char *s)
{
	long long lcd = lcdId, version;
	if (type < 0 || type > 5)
		return stub_fail(ERROR_INVALID_PARAMETER);
	if (lcdId == 0xff && stub_read_value("touch/lcd_id", &lcd) != 0)
		return stub_fail(ERROR_GEN_FAILURE);
	if (stub_read_value("touch/bundled_version", &version) != 0)
		return stub_fail(ERROR_FILE_NOT_FOUND);
	snprintf(s, 16, "S%s%02u%03u", prefixes[type], (unsigned)(lcd % 100), (unsigned)(version % 1000));
	return TRUE;
}

void *GetTouchDriverHandle(void)
{
	if (!stub_exists("touch")) {
		stub_fail(ERROR_FILE_NOT_FOUND);
		return INVALID_HANDLE_VALUE;
	}
	return stub_handle_new("touch", "touch");
}

void CloseTouchDriverHandle(void *h)
{
	if (stub_handle_get(h, "touch"))
		stub_handle_free(h);
}

BOOL GetLcdId(void *h, uint8_t *id)
{
	long long v;
	if (!stub_handle_get(h, "touch") || stub_read_value("touch/lcd_id", &v) != 0)
		return FALSE;
	*id = (uint8_t)v;
	return TRUE;
}

BOOL GetLoadedTouchProfileType(void *h, int32_t *type)
{
	long long v;
	if (!stub_handle_get(h, "touch") || stub_read_value("touch/loaded_type", &v) != 0)
		return FALSE;
	*type = (int32_t)v;
	return TRUE;
}

BOOL GetLoadedTouchProfileVersion(void *h, WCHAR *version, uint32_t length)
{
	char s[64];
	if (!stub_handle_get(h, "touch") || stub_read_string("touch/loaded_version", s, sizeof s) != 0)
		return FALSE;
	return copy_out(s, version, length);
}

BOOL GetTouchProfileVersion(void *h, uint8_t lcdId, int32_t type, WCHAR *version, uint32_t length)
{
	char s[16];
	if (!stub_handle_get(h, "touch") || !profile_version(lcdId, type, s))
		return FALSE;
	return copy_out(s, version, length);
}

/* Loads the bundled profile of the type for the fitted LCD, reporting progress when asked. */
BOOL LoadTouchProfile(void *h, int32_t type, void *param, progress_callback callback)
{
	char s[16];
	if (!stub_handle_get(h, "touch") || !profile_version(0xff, type, s))
		return FALSE;
	for (int progress = 0; callback && progress <= 100; progress += 25)
		callback(param, progress);
	return stub_write_value("touch/loaded_type", type) == 0 && stub_write_string("touch/loaded_version", s) == 0;
}
