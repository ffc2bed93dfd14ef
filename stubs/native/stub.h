/*
 * Shared helpers of the stand-in library (libst1stub.so): the tablet's state lives in files under
 * the folder named by ST1_STUB_STATE, read afresh at each call so a test can move it at run time.
 * Names below are paths relative to that folder, e.g. "io/config" or "ec/138".
 * Numbers are kept as text ("17", "0x11"), strings as the whole file without a trailing newline.
 */
#ifndef ST1_STUB_H
#define ST1_STUB_H

#include <stddef.h>
#include <stdint.h>

typedef int BOOL;
typedef uint16_t WCHAR;                 /* UTF-16, as CharSet.Unicode marshals strings */
#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* Win32 error codes set in errno, which Marshal.GetLastWin32Error reads under Mono. */
#define ERROR_INVALID_FUNCTION     1
#define ERROR_FILE_NOT_FOUND       2
#define ERROR_INVALID_HANDLE       6
#define ERROR_GEN_FAILURE          31
#define ERROR_INVALID_PARAMETER    87
#define ERROR_INSUFFICIENT_BUFFER  122
#define ERROR_NO_MORE_ITEMS        259

/* GUID as marshalled from System.Guid. */
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

/* Folder of the state: $ST1_STUB_STATE, else "./state". */
const char *stub_state_dir(void);
/* Full path of a state name into buf; returns buf. */
char *stub_path(char *buf, size_t size, const char *name);
/* 1 when the file or folder exists. */
int stub_exists(const char *name);
/* Whole file into buf (at most size bytes); returns the count read, -1 when missing. */
long stub_read_file(const char *name, void *buf, size_t size);
/* Whole file from buf, creating its folders; 0 on success, -1 on failure. */
int stub_write_file(const char *name, const void *buf, size_t size);
/* Appends one line (a newline is added), creating folders; 0 on success. */
int stub_append_line(const char *name, const char *line);
/* A string value without trailing newline; 0 on success, -1 when missing. */
int stub_read_string(const char *name, char *buf, size_t size);
int stub_write_string(const char *name, const char *value);
/* A number value (decimal or 0x hex); 0 on success, -1 when missing or not a number. */
int stub_read_value(const char *name, long long *value);
int stub_write_value(const char *name, long long value);

/* GUID as lower case "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}" into buf (39 bytes). */
char *stub_guid_string(const GUID *guid, char *buf);
/* UTF-16 <-> ASCII/UTF-8 (ASCII range only) for CharSet.Unicode strings. */
void stub_to_wide(const char *src, WCHAR *dst, size_t count);
void stub_from_wide(const WCHAR *src, char *dst, size_t size);

/*
 * Handles given out by any stand-in (devices, touch driver, tokens, processes...): kind says
 * what it is, name which one. CloseHandle frees any of them.
 */
typedef struct {
	uint32_t magic;
	char kind[16];
	char name[240];
} stub_handle;
void *stub_handle_new(const char *kind, const char *name);
/* The handle when it is a live stub handle of that kind (any kind when kind is NULL), else NULL. */
stub_handle *stub_handle_get(void *h, const char *kind);
void stub_handle_free(void *h);

/* Sets errno (the caller's last Win32 error) and returns FALSE. */
BOOL stub_fail(int error);

#endif
