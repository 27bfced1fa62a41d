/*
 * Stand-in for the kernel32 functions that BackupLib (APIWrapper) and Trinet.Core.IO.Ntfs call,
 * written over POSIX for Mono on Linux, where there is no kernel32.dll. The *.dll.config files
 * beside it map kernel32 to this library. Paths come in as UTF-16 with or without the \\?\ and
 * \\?\UNC\ prefixes; errors go out through errno as the Win32 codes, which Mono reads as the last
 * error. The DOS attributes that SetFileAttributes stores are kept in a user xattr together with
 * the file's modification time; a file reads as archive when none are stored or when it was
 * written since.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <unistd.h>

#define ATTR_HIDDEN 0x2
#define ATTR_DIRECTORY 0x10
#define ATTR_ARCHIVE 0x20
#define ATTR_NORMAL 0x80
#define XATTR_NAME "user.dosattrib"
#define MAX_SEARCHES 256
#define HANDLE_BASE 0x40000000 /* file handles are fd + HANDLE_BASE, never one of Mono's fds */

typedef struct {
    uint32_t dwFileAttributes;
    uint32_t ftCreationTime[2], ftLastAccessTime[2], ftLastWriteTime[2];
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
    uint16_t cFileName[260];
    uint16_t cAlternateFileName[14];
} WIN32_FIND_DATAW;

typedef struct {
    uint32_t attributes;
    int64_t sec, nsec;
} stored_attributes;

typedef struct {
    DIR *dir;
    char path[4096];
    char pattern[4096];
} search;

typedef struct {
    int header_read;
    int64_t remaining;
} backup_context;

static search *searches[MAX_SEARCHES];

/* UTF-16 path to UTF-8, without the \\?\ prefixes and with '/' for '\' */
static void path_from(const uint16_t *w, char *out, size_t size)
{
    static const uint16_t unc[] = {'\\', '\\', '?', '\\', 'U', 'N', 'C', '\\'};
    size_t n = 0;
    if (memcmp(w, unc, sizeof unc) == 0) {
        w += 8;
        out[n++] = '/';
        out[n++] = '/';
    } else if (w[0] == '\\' && w[1] == '\\' && w[2] == '?' && w[3] == '\\') {
        w += 4;
    }
    for (; *w && n + 4 < size; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c == '\\')
            c = '/';
        if (c < 0x80) {
            out[n++] = c;
        } else if (c < 0x800) {
            out[n++] = 0xC0 | c >> 6;
            out[n++] = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            out[n++] = 0xE0 | c >> 12;
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        } else {
            out[n++] = 0xF0 | c >> 18;
            out[n++] = 0x80 | (c >> 12 & 0x3F);
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        }
    }
    out[n] = 0;
}

/* UTF-8 name to UTF-16, cut to fit */
static void name_to(const char *s, uint16_t *out, size_t size)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 3 < size) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && *p; more--)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            out[n++] = 0xD800 + ((c - 0x10000) >> 10);
            out[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            out[n++] = c;
        }
    }
    out[n] = 0;
}

/* The Win32 code for errno; a missing entry is a missing path when its folder is missing too */
static int win32_error(int error, const char *path)
{
    char parent[4096];
    char *slash;
    switch (error) {
    case ENOENT:
        snprintf(parent, sizeof parent, "%s", path);
        slash = strrchr(parent, '/');
        if (slash && slash != parent) {
            *slash = 0;
            if (access(parent, F_OK) != 0)
                return 3;
        }
        return 2;
    case ENOTDIR:
        return 3;
    case EACCES:
    case EPERM:
    case EISDIR:
        return 5;
    case EEXIST:
        return 183;
    case ENOSPC:
        return 112;
    default:
        return 31;
    }
}

static int fail(int code)
{
    errno = code;
    return 0;
}

static void filetime(struct timespec t, uint32_t *ft)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
    ft[0] = (uint32_t)v;
    ft[1] = (uint32_t)(v >> 32);
}

static uint32_t attributes(const char *path, const struct stat *st)
{
    stored_attributes stored;
    const char *name = strrchr(path, '/');
    uint32_t a = ATTR_ARCHIVE;
    if (getxattr(path, XATTR_NAME, &stored, sizeof stored) == sizeof stored) {
        a = stored.attributes & ~ATTR_NORMAL;
        if (stored.sec != st->st_mtim.tv_sec || stored.nsec != st->st_mtim.tv_nsec)
            a |= ATTR_ARCHIVE;
    }
    if (S_ISDIR(st->st_mode))
        a = (a & ~ATTR_ARCHIVE) | ATTR_DIRECTORY;
    if ((name ? name[1] : path[0]) == '.')
        a |= ATTR_HIDDEN;
    return a ? a : ATTR_NORMAL;
}

static int fill(const char *path, const char *name, WIN32_FIND_DATAW *fd)
{
    struct stat st;
    struct statx stx;
    if (stat(path, &st) != 0)
        return 0;
    memset(fd, 0, sizeof *fd);
    fd->dwFileAttributes = attributes(path, &st);
    filetime(st.st_mtim, fd->ftCreationTime);
    if (statx(AT_FDCWD, path, 0, STATX_BTIME, &stx) == 0 && (stx.stx_mask & STATX_BTIME)) {
        struct timespec born = {stx.stx_btime.tv_sec, stx.stx_btime.tv_nsec};
        filetime(born, fd->ftCreationTime);
    }
    filetime(st.st_atim, fd->ftLastAccessTime);
    filetime(st.st_mtim, fd->ftLastWriteTime);
    if (!S_ISDIR(st.st_mode)) {
        fd->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
        fd->nFileSizeLow = (uint32_t)st.st_size;
    }
    name_to(name, fd->cFileName, 260);
    return 1;
}

static int next_match(search *s, WIN32_FIND_DATAW *fd)
{
    struct dirent *e;
    char path[8192];
    while ((e = readdir(s->dir)) != NULL) {
        if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0)
            continue;
        if (fnmatch(s->pattern, e->d_name, FNM_CASEFOLD) != 0)
            continue;
        snprintf(path, sizeof path, "%s/%s", s->path, e->d_name);
        if (fill(path, e->d_name, fd))
            return 1;
    }
    return 0;
}

/* A name with * or ? lists its folder, any other name finds just that entry */
intptr_t FindFirstFileW(const uint16_t *w, WIN32_FIND_DATAW *fd)
{
    char path[4096];
    char *name;
    int i, code;
    search *s;
    path_from(w, path, sizeof path);
    name = strrchr(path, '/');
    name = name ? name + 1 : path;
    for (i = 0; i < MAX_SEARCHES && searches[i]; i++)
        ;
    if (i == MAX_SEARCHES || !(s = calloc(1, sizeof(search)))) {
        errno = 8;
        return -1;
    }
    if (!strpbrk(name, "*?")) {
        code = fill(path, name, fd) ? 0 : win32_error(errno, path);
    } else {
        snprintf(s->pattern, sizeof s->pattern, "%s", strcmp(name, "*.*") == 0 ? "*" : name);
        *name = 0;
        snprintf(s->path, sizeof s->path, "%s", name == path ? "." : path);
        if (!(s->dir = opendir(s->path)))
            code = win32_error(errno, s->path);
        else if (!next_match(s, fd))
            code = 2;
        else
            code = 0;
        if (code && s->dir)
            closedir(s->dir);
    }
    if (code) {
        free(s);
        errno = code;
        return -1;
    }
    searches[i] = s;
    return i + 1;
}

int FindNextFileW(intptr_t h, WIN32_FIND_DATAW *fd)
{
    if (h < 1 || h > MAX_SEARCHES || !searches[h - 1])
        return fail(6);
    if (!searches[h - 1]->dir || !next_match(searches[h - 1], fd))
        return fail(18);
    return 1;
}

int FindClose(intptr_t h)
{
    if (h < 1 || h > MAX_SEARCHES || !searches[h - 1])
        return fail(6);
    if (searches[h - 1]->dir)
        closedir(searches[h - 1]->dir);
    free(searches[h - 1]);
    searches[h - 1] = NULL;
    return 1;
}

int CreateDirectoryW(const uint16_t *w, void *security)
{
    char path[4096];
    path_from(w, path, sizeof path);
    if (mkdir(path, 0777) != 0)
        return fail(win32_error(errno, path));
    return 1;
}

int CopyFileW(const uint16_t *wsource, const uint16_t *wtarget, int failIfExists)
{
    char source[4096], target[4096], buffer[65536];
    struct stat st;
    struct timespec times[2];
    ssize_t n = 0;
    int in, out, code;
    path_from(wsource, source, sizeof source);
    path_from(wtarget, target, sizeof target);
    if ((in = open(source, O_RDONLY)) < 0)
        return fail(win32_error(errno, source));
    if (fstat(in, &st) != 0 || S_ISDIR(st.st_mode)) {
        close(in);
        return fail(5);
    }
    out = open(target, O_WRONLY | O_CREAT | (failIfExists ? O_EXCL : O_TRUNC), st.st_mode & 0777);
    if (out < 0) {
        code = errno == EEXIST ? 80 : win32_error(errno, target);
        close(in);
        return fail(code);
    }
    while ((n = read(in, buffer, sizeof buffer)) > 0)
        if (write(out, buffer, n) != n) {
            n = -1;
            break;
        }
    code = n < 0 ? win32_error(errno, target) : 0;
    times[0] = st.st_atim;
    times[1] = st.st_mtim;
    futimens(out, times);
    close(in);
    close(out);
    return code ? fail(code) : 1;
}

int CreateHardLinkW(const uint16_t *wlink, const uint16_t *wexisting, void *security)
{
    char existing[4096], link_path[4096];
    path_from(wlink, link_path, sizeof link_path);
    path_from(wexisting, existing, sizeof existing);
    if (link(existing, link_path) != 0)
        return fail(win32_error(errno, errno == EEXIST ? link_path : existing));
    return 1;
}

int SetFileAttributesW(const uint16_t *w, uint32_t attributes)
{
    char path[4096];
    struct stat st;
    stored_attributes stored;
    path_from(w, path, sizeof path);
    if (stat(path, &st) != 0)
        return fail(win32_error(errno, path));
    memset(&stored, 0, sizeof stored);
    stored.attributes = attributes;
    stored.sec = st.st_mtim.tv_sec;
    stored.nsec = st.st_mtim.tv_nsec;
    if (setxattr(path, XATTR_NAME, &stored, sizeof stored, 0) != 0)
        return fail(errno == ENOTSUP ? 50 : win32_error(errno, path));
    return 1;
}

uint32_t GetFileAttributesW(const uint16_t *w)
{
    char path[4096];
    struct stat st;
    path_from(w, path, sizeof path);
    if (stat(path, &st) != 0) {
        errno = win32_error(errno, path);
        return 0xFFFFFFFF;
    }
    return attributes(path, &st);
}

intptr_t CreateFileW(const uint16_t *w, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[4096];
    int fd;
    path_from(w, path, sizeof path);
    if ((fd = open(path, O_RDONLY)) < 0) {
        errno = win32_error(errno, path);
        return -1;
    }
    return fd + HANDLE_BASE;
}

int GetFileType(intptr_t h)
{
    struct stat st;
    return fstat((int)(h - HANDLE_BASE), &st) == 0 ? 1 : 0;
}

/* Reads the file as one unnamed data stream: its header, then its content; a file here has no
 * alternate streams. */
int BackupRead(intptr_t h, uint8_t *buffer, uint32_t size, uint32_t *read_bytes, int abort_read,
               int process_security, backup_context **context)
{
    int fd = (int)(h - HANDLE_BASE);
    struct stat st;
    ssize_t n;
    *read_bytes = 0;
    if (abort_read) {
        free(*context);
        *context = NULL;
        close(fd);
        return 1;
    }
    if (!*context && !(*context = calloc(1, sizeof(backup_context))))
        return fail(8);
    if (!(*context)->header_read) {
        uint32_t header[5] = {1, 0, 0, 0, 0};
        if (fstat(fd, &st) != 0)
            return fail(6);
        if (!S_ISREG(st.st_mode))
            return 1;
        if (size < sizeof header)
            return fail(122);
        header[2] = (uint32_t)st.st_size;
        header[3] = (uint32_t)((uint64_t)st.st_size >> 32);
        memcpy(buffer, header, sizeof header);
        *read_bytes = sizeof header;
        (*context)->header_read = 1;
        (*context)->remaining = st.st_size;
        return 1;
    }
    if ((*context)->remaining <= 0)
        return 1;
    if ((n = read(fd, buffer, (*context)->remaining < size ? (*context)->remaining : size)) < 0)
        return fail(win32_error(errno, ""));
    (*context)->remaining -= n;
    *read_bytes = n;
    return 1;
}

int BackupSeek(intptr_t h, uint32_t low, uint32_t high, uint32_t *seeked_low,
               uint32_t *seeked_high, backup_context **context)
{
    int64_t wanted = (int64_t)high << 32 | low;
    int64_t seeked = *context ? ((*context)->remaining < wanted ? (*context)->remaining : wanted) : 0;
    if (seeked > 0 && lseek((int)(h - HANDLE_BASE), seeked, SEEK_CUR) < 0)
        return fail(win32_error(errno, ""));
    if (*context)
        (*context)->remaining -= seeked;
    *seeked_low = (uint32_t)seeked;
    *seeked_high = (uint32_t)(seeked >> 32);
    return seeked == wanted ? 1 : fail(38);
}
