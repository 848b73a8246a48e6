/* Shared header of the stand-ins for Windows' user32.dll and kernel32.dll, used under Mono on
 * Linux (built into libuser32.so and libkernel32.so): the Win32 types with their Windows sizes,
 * the error codes and the UTF-16 string helpers both libraries use. */
#ifndef STANDIN_H
#define STANDIN_H

#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef int32_t LONG;
typedef uint32_t UINT;
typedef uint32_t DWORD;
typedef uint32_t COLORREF;
typedef uint16_t ATOM;
typedef uint16_t WCHAR; /* UTF-16: wchar_t is 32-bit on Linux */
typedef uint8_t BYTE;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef intptr_t LRESULT;
typedef intptr_t LONG_PTR;
typedef void *HWND;
typedef void *HANDLE;
typedef void *HMENU;
typedef void *HINSTANCE;
typedef void *HMODULE;
typedef void *HWINEVENTHOOK;
typedef const WCHAR *LPCWSTR;
typedef WCHAR *LPWSTR;

#define TRUE 1
#define FALSE 0

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BAD_EXE_FORMAT 193
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_TLW_WITH_WSCHILD 1406
#define ERROR_CANNOT_FIND_WND_CLASS 1407
#define ERROR_CLASS_ALREADY_EXISTS 1410
#define ERROR_INVALID_INDEX 1413
#define ERROR_INVALID_HOOK_FILTER 1426
#define ERROR_INVALID_FILTER_PROC 1427
#define ERROR_HOOK_NEEDS_HMOD 1428
#define ERROR_RESOURCE_NAME_NOT_FOUND 1814

/* kernel32 exports that user32 uses, as user32 does on Windows. */
EXPORT DWORD GetLastError(void);
EXPORT void SetLastError(DWORD code);
/* Not a Windows export: the string `id` of a module loaded by LoadLibraryExW, or NULL when the
 * module is not loaded or has no such string; *len gets its length in UTF-16 units. */
EXPORT const WCHAR *StubModuleString(HMODULE module, UINT id, size_t *len);

static inline size_t u16len(const WCHAR *s)
{
    size_t n = 0;
    if (s)
        while (s[n])
            n++;
    return n;
}

static inline WCHAR u16fold(WCHAR c)
{
    return (c >= 'a' && c <= 'z') ? (WCHAR)(c - 'a' + 'A') : c;
}

/* Case-insensitive (ASCII letters) equality, as Windows compares class names and titles. */
static inline int u16ieq(const WCHAR *a, const WCHAR *b)
{
    for (;; a++, b++) {
        if (u16fold(*a) != u16fold(*b))
            return 0;
        if (!*a)
            return 1;
    }
}

#endif
