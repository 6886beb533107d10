/* Stand-in for the two Windows kernel32 calls HandOff makes, for Mono on Linux.
   TorleTo.dll.config maps kernel32.dll to this library. Strings arrive as UTF-16;
   errors go back through errno, which Mono hands to Marshal.GetLastWin32Error. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206

/* Converts between UTF-16 and UTF-8; in and out are byte counts. */
static int convert(const char *to, const char *from, const void *in, size_t in_size, char *out, size_t out_size)
{
    iconv_t cd = iconv_open(to, from);
    char *src = (char *)in, *dst = out;
    size_t left = out_size;
    if (cd == (iconv_t)-1) return -1;
    size_t done = iconv(cd, &src, &in_size, &dst, &left);
    iconv_close(cd);
    return done == (size_t)-1 ? -1 : (int)(out_size - left);
}

static int from_utf16(const uint16_t *text, char *out, size_t out_size)
{
    size_t n = 0;
    while (text[n]) n++;
    int written = convert("UTF-8", "UTF-16LE", text, n * 2, out, out_size - 1);
    if (written < 0) return -1;
    out[written] = 0;
    return 0;
}

/* Flags 0: move without replacing; a taken name fails with ERROR_ALREADY_EXISTS. */
int MoveFileExW(const uint16_t *existing, const uint16_t *target, int flags)
{
    char from[PATH_MAX], to[PATH_MAX];
    (void)flags;
    if (from_utf16(existing, from, sizeof from) || from_utf16(target, to, sizeof to)) {
        errno = ERROR_FILENAME_EXCED_RANGE;
        return 0;
    }
    if (renameat2(AT_FDCWD, from, AT_FDCWD, to, RENAME_NOREPLACE) == 0) return 1;
    if (errno == EEXIST) errno = ERROR_ALREADY_EXISTS;
    return 0;
}

/* The mount point that holds the path: the highest folder above it on the same device.
   A path that does not exist yet is measured from its nearest existing folder. */
int GetVolumePathNameW(const uint16_t *name, uint16_t *volume, int length)
{
    char path[PATH_MAX];
    struct stat here, up;
    if (from_utf16(name, path, sizeof path)) {
        errno = ERROR_FILENAME_EXCED_RANGE;
        return 0;
    }
    while (stat(path, &here) != 0) {
        char *slash = strrchr(path, '/');
        if (!slash) return 0;
        slash[slash == path] = 0; /* a folder just below the root keeps the root */
    }
    while (strcmp(path, "/") != 0) {
        char *slash = strrchr(path, '/');
        char parent[PATH_MAX];
        snprintf(parent, sizeof parent, "%.*s", slash == path ? 1 : (int)(slash - path), path);
        if (stat(parent, &up) != 0 || up.st_dev != here.st_dev) break;
        strcpy(path, parent);
    }
    int written = convert("UTF-16LE", "UTF-8", path, strlen(path), (char *)volume, (size_t)(length - 1) * 2);
    if (written < 0) {
        errno = ERROR_FILENAME_EXCED_RANGE;
        return 0;
    }
    volume[written / 2] = 0;
    return 1;
}
