/* Shared helpers of the stand-in library: state files under $ST1_STUB_STATE, handles, strings. */
#include "stub.h"

#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define STUB_MAGIC 0x53543153u

const char *stub_state_dir(void)
{
	const char *dir = getenv("ST1_STUB_STATE");
	return (dir && *dir) ? dir : "state";
}

char *stub_path(char *buf, size_t size, const char *name)
{
	snprintf(buf, size, "%s/%s", stub_state_dir(), name);
	return buf;
}

int stub_exists(const char *name)
{
	char path[1024];
	struct stat st;
	return stat(stub_path(path, sizeof path, name), &st) == 0;
}

static void make_parents(char *path)
{
	for (char *p = path + 1; *p; p++) {
		if (*p == '/') {
			*p = 0;
			mkdir(path, 0777);
			*p = '/';
		}
	}
}

long stub_read_file(const char *name, void *buf, size_t size)
{
	char path[1024];
	FILE *f = fopen(stub_path(path, sizeof path, name), "rb");
	if (!f)
		return -1;
	long n = (long)fread(buf, 1, size, f);
	fclose(f);
	return n;
}

static int write_mode(const char *name, const void *buf, size_t size, const char *mode)
{
	char path[1024];
	stub_path(path, sizeof path, name);
	make_parents(path);
	FILE *f = fopen(path, mode);
	if (!f)
		return -1;
	size_t n = fwrite(buf, 1, size, f);
	return (fclose(f) == 0 && n == size) ? 0 : -1;
}

int stub_write_file(const char *name, const void *buf, size_t size)
{
	return write_mode(name, buf, size, "wb");
}

int stub_append_line(const char *name, const char *line)
{
	char buf[2048];
	int n = snprintf(buf, sizeof buf, "%s\n", line);
	return write_mode(name, buf, (size_t)n < sizeof buf ? (size_t)n : sizeof buf - 1, "ab");
}

int stub_read_string(const char *name, char *buf, size_t size)
{
	long n = stub_read_file(name, buf, size - 1);
	if (n < 0)
		return -1;
	while (n > 0 && (buf[n - 1] == '\n' || buf[n - 1] == '\r'))
		n--;
	buf[n] = 0;
	return 0;
}

int stub_write_string(const char *name, const char *value)
{
	return stub_write_file(name, value, strlen(value));
}

int stub_read_value(const char *name, long long *value)
{
	char buf[64], *end;
	if (stub_read_string(name, buf, sizeof buf) != 0)
		return -1;
	long long v = strtoll(buf, &end, 0);
	if (end == buf)
		return -1;
	*value = v;
	return 0;
}

int stub_write_value(const char *name, long long value)
{
	char buf[32];
	snprintf(buf, sizeof buf, "%lld", value);
	return stub_write_string(name, buf);
}

char *stub_guid_string(const GUID *g, char *buf)
{
	snprintf(buf, 39, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}",
		g->d1, g->d2, g->d3, g->d4[0], g->d4[1],
		g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
	return buf;
}

void stub_to_wide(const char *src, WCHAR *dst, size_t count)
{
	size_t i = 0;
	for (; src[i] && i + 1 < count; i++)
		dst[i] = (unsigned char)src[i];
	if (count)
		dst[i] = 0;
}

void stub_from_wide(const WCHAR *src, char *dst, size_t size)
{
	size_t i = 0;
	for (; src && src[i] && i + 1 < size; i++)
		dst[i] = src[i] < 0x80 ? (char)src[i] : '?';
	if (size)
		dst[i] = 0;
}

void *stub_handle_new(const char *kind, const char *name)
{
	stub_handle *h = calloc(1, sizeof *h);
	h->magic = STUB_MAGIC;
	snprintf(h->kind, sizeof h->kind, "%s", kind);
	snprintf(h->name, sizeof h->name, "%s", name ? name : "");
	return h;
}

stub_handle *stub_handle_get(void *p, const char *kind)
{
	stub_handle *h = p;
	if (!h || p == INVALID_HANDLE_VALUE || h->magic != STUB_MAGIC)
		return NULL;
	return (!kind || strcmp(h->kind, kind) == 0) ? h : NULL;
}

void stub_handle_free(void *p)
{
	stub_handle *h = stub_handle_get(p, NULL);
	if (h) {
		h->magic = 0;
		free(h);
	}
}

BOOL stub_fail(int error)
{
	errno = error;
	return FALSE;
}
