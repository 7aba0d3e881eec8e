/* Stand-in for kernel32.dll: FindFirstFile and FindClose, as the custom actions call them to read
 * a folder's reparse tag. Paths and names are UTF-16; the path is looked up with lstat. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct {
    uint32_t dwLowDateTime, dwHighDateTime;
} FILETIME;

typedef struct {
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t nFileSizeHigh, nFileSizeLow;
    uint32_t dwReserved0, dwReserved1;
    uint16_t cFileName[260];
    uint16_t cAlternateFileName[14];
} WIN32_FIND_DATAW;

/* UTF-16 to UTF-8; returns 0 when the path does not fit. */
static int to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len >= size)
            return 0;
        if (len == 1) {
            out[n++] = (char)c;
        } else {
            out[n++] = (char)((len == 2 ? 0xC0 : len == 3 ? 0xE0 : 0xF0) | (c >> (6 * (len - 1))));
            for (int i = len - 2; i >= 0; i--)
                out[n++] = (char)(0x80 | ((c >> (6 * i)) & 0x3F));
        }
    }
    out[n] = 0;
    return 1;
}

void *FindFirstFile(const uint16_t *lpFileName, WIN32_FIND_DATAW *data)
{
    char path[4096];
    struct stat st, target;
    if (lpFileName == NULL || !to_utf8(lpFileName, path, sizeof path) || lstat(path, &st) != 0)
        return INVALID_HANDLE_VALUE;

    memset(data, 0, sizeof *data);
    int link = S_ISLNK(st.st_mode);
    int dir = S_ISDIR(st.st_mode) || (link && stat(path, &target) == 0 && S_ISDIR(target.st_mode));
    data->dwFileAttributes = (dir ? FILE_ATTRIBUTE_DIRECTORY : 0) | (link ? FILE_ATTRIBUTE_REPARSE_POINT : 0);
    if (data->dwFileAttributes == 0)
        data->dwFileAttributes = FILE_ATTRIBUTE_NORMAL;
    if (link)
        data->dwReserved0 = IO_REPARSE_TAG_SYMLINK;

    /* The name is the last part of the path, kept in UTF-16 as given. */
    const uint16_t *name = lpFileName, *p;
    for (p = lpFileName; *p; p++)
        if ((*p == '/' || *p == '\\') && p[1])
            name = p + 1;
    size_t i = 0;
    for (; name[i] && name[i] != '/' && name[i] != '\\' && i < 259; i++)
        data->cFileName[i] = name[i];

    /* The handle holds nothing: only one entry is ever found, and FindClose frees it. */
    void *handle = malloc(1);
    return handle != NULL ? handle : INVALID_HANDLE_VALUE;
}

int FindClose(void *hFindFile)
{
    if (hFindFile == NULL || hFindFile == INVALID_HANDLE_VALUE)
        return 0;
    free(hFindFile);
    return 1;
}
