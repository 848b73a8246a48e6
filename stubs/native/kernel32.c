/* Stand-in for Windows' kernel32.dll, used under Mono on Linux (Mono resolves "kernel32.dll" to
 * libkernel32.so). It holds the last-error value and loads "resource DLLs": here a resource DLL is
 * a UTF-8 text file of `id<TAB>text` lines, whose string table user32's LoadStringW reads. */
#include "standin.h"

#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Entry {
    UINT id;
    WCHAR *text;
    size_t len;
} Entry;

typedef struct Module {
    struct Module *next;
    Entry *entries;
    size_t count;
} Module;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Module *modules;
static __thread DWORD last_error;

EXPORT DWORD GetLastError(void)
{
    return last_error;
}

/* Mono reads errno after a [DllImport(SetLastError = true)] call, so errno carries the code too
 * and Marshal.GetLastWin32Error() answers as on Windows. */
EXPORT void SetLastError(DWORD code)
{
    last_error = code;
    errno = (int)code;
}

/* UTF-16 path to UTF-8 (surrogate pairs joined, lone surrogates as U+FFFD). */
static char *path_utf8(LPCWSTR s)
{
    size_t n = u16len(s);
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* UTF-8 bytes [s, s+n) to a NUL-terminated UTF-16 string; invalid sequences become U+FFFD. */
static WCHAR *text_utf16(const unsigned char *s, size_t n, size_t *len)
{
    WCHAR *out = malloc((n + 1) * sizeof(WCHAR)), *o = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < n;) {
        uint32_t c = s[i];
        int extra = c >= 0xC2 && c <= 0xDF ? 1 : c >= 0xE0 && c <= 0xEF ? 2 : c >= 0xF0 && c <= 0xF4 ? 3 : 0;
        if (c >= 0x80 && extra == 0) {
            c = 0xFFFD;
            i++;
        } else if (extra) {
            uint32_t v = c & (0x3F >> extra);
            int ok = i + (size_t)extra < n;
            for (int k = 1; ok && k <= extra; k++) {
                ok = (s[i + k] & 0xC0) == 0x80;
                v = (v << 6) | (s[i + k] & 0x3F);
            }
            if (ok && ((extra == 2 && v < 0x800) || (extra == 3 && (v < 0x10000 || v > 0x10FFFF)) ||
                       (v >= 0xD800 && v <= 0xDFFF)))
                ok = 0;
            c = ok ? v : 0xFFFD;
            i += ok ? (size_t)extra + 1 : 1;
        } else {
            i++;
        }
        if (c >= 0x10000) {
            *o++ = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            *o++ = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else {
            *o++ = (WCHAR)c;
        }
    }
    *o = 0;
    *len = (size_t)(o - out);
    return out;
}

static void free_module(Module *m)
{
    for (size_t i = 0; i < m->count; i++)
        free(m->entries[i].text);
    free(m->entries);
    free(m);
}

/* Parses the whole file into a module; returns 0 or the Windows error code. */
static DWORD parse(const unsigned char *data, size_t size, Module *m)
{
    size_t pos = 0;
    if (size >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        pos = 3;
    while (pos < size) {
        const unsigned char *nl = memchr(data + pos, '\n', size - pos);
        size_t end = nl ? (size_t)(nl - data) : size, next = nl ? end + 1 : size;
        if (end > pos && data[end - 1] == '\r')
            end--;
        if (end > pos) {
            size_t i = pos;
            UINT id = 0;
            while (i < end && data[i] >= '0' && data[i] <= '9' && id <= 0xFFFF)
                id = id * 10 + (UINT)(data[i++] - '0');
            if (i == pos || i >= end || data[i] != '\t' || id > 0xFFFF)
                return ERROR_BAD_EXE_FORMAT;
            Entry *grown = realloc(m->entries, (m->count + 1) * sizeof(Entry));
            if (!grown)
                return ERROR_NOT_ENOUGH_MEMORY;
            m->entries = grown;
            Entry *e = &m->entries[m->count];
            e->id = id;
            e->text = text_utf16(data + i + 1, end - i - 1, &e->len);
            if (!e->text)
                return ERROR_NOT_ENOUGH_MEMORY;
            m->count++;
        }
        pos = next;
    }
    return 0;
}

static DWORD error_from_errno(int e)
{
    switch (e) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_ACCESS_DENIED;
    }
}

EXPORT HMODULE LoadLibraryExW(LPCWSTR path, HANDLE file, DWORD flags)
{
    (void)flags; /* a string table loads the same way as data file, image resource or library */
    if (!path || !*path || file) {
        SetLastError(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    char *name = path_utf8(path);
    if (!name) {
        SetLastError(ERROR_NOT_ENOUGH_MEMORY);
        return NULL;
    }
    FILE *f = fopen(name, "rb");
    free(name);
    if (!f) {
        SetLastError(error_from_errno(errno));
        return NULL;
    }
    unsigned char *data = NULL;
    size_t size = 0, cap = 0, got;
    DWORD err = 0;
    do {
        if (size == cap) {
            unsigned char *grown = realloc(data, cap = cap ? cap * 2 : 4096);
            if (!grown) {
                err = ERROR_NOT_ENOUGH_MEMORY;
                break;
            }
            data = grown;
        }
        got = fread(data + size, 1, cap - size, f);
        size += got;
    } while (got > 0);
    if (!err && ferror(f))
        err = error_from_errno(errno);
    fclose(f);
    Module *m = err ? NULL : calloc(1, sizeof(Module));
    if (!err && !m)
        err = ERROR_NOT_ENOUGH_MEMORY;
    if (!err)
        err = parse(data, size, m);
    free(data);
    if (err) {
        if (m)
            free_module(m);
        SetLastError(err);
        return NULL;
    }
    pthread_mutex_lock(&lock);
    m->next = modules;
    modules = m;
    pthread_mutex_unlock(&lock);
    return m;
}

EXPORT BOOL FreeLibrary(HMODULE module)
{
    pthread_mutex_lock(&lock);
    for (Module **p = &modules; *p; p = &(*p)->next) {
        if (*p == module) {
            Module *m = *p;
            *p = m->next;
            pthread_mutex_unlock(&lock);
            free_module(m);
            return TRUE;
        }
    }
    pthread_mutex_unlock(&lock);
    SetLastError(ERROR_INVALID_HANDLE);
    return FALSE;
}

EXPORT const WCHAR *StubModuleString(HMODULE module, UINT id, size_t *len)
{
    const WCHAR *found = NULL;
    pthread_mutex_lock(&lock);
    for (Module *m = modules; m && !found; m = m->next) {
        if (m != module)
            continue;
        for (size_t i = 0; i < m->count; i++) {
            if (m->entries[i].id == id) {
                found = m->entries[i].text;
                *len = m->entries[i].len;
                break;
            }
        }
        break;
    }
    pthread_mutex_unlock(&lock);
    return found;
}
