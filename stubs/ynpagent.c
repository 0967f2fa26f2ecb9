/* Stand-in for the TordaZa profiler's native agent ynpagent.dll (a Windows COM profiler that is
 * not here), for running TordaZaTools on Linux. It exports the entry points that CLRNatives
 * imports and does their work on this machine: the registry, IIS and the agents' markers are
 * files under the state folder (TORDAZA_STUB_STATE, by default stub-state in the current folder);
 * the running processes are read from /proc, and a process with libcoreclr.so mapped is a .NET one.
 * Built twice: as the 32-bit agent, and with AGENT_64 as the 64-bit one (its registry view).
 * Strings that cross to .NET are UTF-16; those returned are freed by deleteString. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <limits.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/utsname.h>
#include <unistd.h>

#ifdef AGENT_64
#define AGENT_IS_64 1
#else
#define AGENT_IS_64 0
#endif

#define PROFILER_GUID "{7D3F9A42-5C1E-4B8D-A06F-3E92C4B1D857}"
#define INPROC_SERVER_KEY "SOFTWARE\\Classes\\CLSID\\" PROFILER_GUID "\\InprocServer32"
#define HKEY_CLASSES_ROOT 1
#define HKEY_CURRENT_USER 2
#define HKEY_LOCAL_MACHINE 3
#define MARKER_TYPE_ATTACHED_AGENT (4 | 8)
#define FIRST_AGENT_PORT 10001

typedef unsigned short wchar16;

typedef struct {
    int pid, port, type;
} Marker;

static char *toUtf8(const wchar16 *s) {
    size_t n = 0, i;
    while (s && s[n])
        n++;
    char *res = malloc(n * 3 + 1), *p = res;
    for (i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return res;
}

static wchar16 *toUtf16(const char *s) {
    wchar16 *res = malloc((strlen(s) + 1) * sizeof(wchar16)), *p = res;
    while (*s) {
        unsigned c = (unsigned char) *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80)
            c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            *p++ = 0xD800 | c >> 10;
            *p++ = 0xDC00 | (c & 0x3FF);
        } else {
            *p++ = c;
        }
    }
    *p = 0;
    return res;
}

void deleteString(void *stringPtr) {
    free(stringPtr);
}

static void statePath(char *buf, const char *rest) {
    const char *dir = getenv("TORDAZA_STUB_STATE");
    snprintf(buf, PATH_MAX, "%s/%s", dir && *dir ? dir : "stub-state", rest);
}

/* Creates every folder of the path up to its last '/'. */
static void makeParents(const char *path) {
    char buf[PATH_MAX];
    char *p;
    snprintf(buf, sizeof buf, "%s", path);
    for (p = strchr(buf + 1, '/'); p; p = strchr(p + 1, '/')) {
        *p = 0;
        mkdir(buf, 0777);
        *p = '/';
    }
}

static char *readFile(const char *path) {
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    char *res = malloc(size + 1);
    fseek(f, 0, SEEK_SET);
    res[fread(res, 1, size, f)] = 0;
    fclose(f);
    return res;
}

static int writeFile(const char *path, const char *text) {
    makeParents(path);
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    fputs(text, f);
    return fclose(f) == 0;
}

/* A key is a folder of the view's tree, a value the file "@name" in it ("@" for the default one);
 * name NULL gives the key's folder. Paths and names are kept in lower case. */
static void regPath(char *buf, int hKey, const char *keyPath, const char *name, int is64BitMode) {
    char rest[PATH_MAX];
    char *p;
    snprintf(rest, sizeof rest, "registry%d/%s%s/%s%s%s", is64BitMode ? 64 : 32, hKey == HKEY_CURRENT_USER ? "hkcu" : "hklm",
             hKey == HKEY_CLASSES_ROOT ? "/software/classes" : "", keyPath, name ? "/@" : "", name ? name : "");
    for (p = rest; *p; p++)
        *p = *p == '\\' ? '/' : tolower((unsigned char) *p);
    statePath(buf, rest);
}

/* regPath for a key path and a value name as .NET passes them (UTF-16) */
static void regPathOf(char *buf, int hKey, const wchar16 *keyPath, const wchar16 *name, int is64BitMode) {
    char *key = toUtf8(keyPath), *valueName = name ? toUtf8(name) : NULL;
    regPath(buf, hKey, key, valueName, is64BitMode);
    free(key);
    free(valueName);
}

static char *readRegValue(int hKey, const wchar16 *keyPath, const wchar16 *name, int is64BitMode) {
    char path[PATH_MAX];
    regPathOf(path, hKey, keyPath, name, is64BitMode);
    return readFile(path);
}

static void writeRegValue(const wchar16 *keyPath, const wchar16 *name, const char *value, int is64BitMode) {
    char path[PATH_MAX];
    regPathOf(path, HKEY_LOCAL_MACHINE, keyPath, name, is64BitMode);
    writeFile(path, value);
}

void *getWinRegStringValue(int hKey, const wchar16 *keyPath, const wchar16 *name, int is64BitMode) {
    char *value = readRegValue(hKey, keyPath, name, is64BitMode);
    wchar16 *res = value ? toUtf16(value) : NULL;
    free(value);
    return res;
}

int getWinRegIntValue(const wchar16 *keyPath, const wchar16 *name, int is64BitMode) {
    char *value = readRegValue(HKEY_LOCAL_MACHINE, keyPath, name, is64BitMode);
    int res = value ? atoi(value) : -1;
    free(value);
    return res;
}

int createWinRegKey(const wchar16 *keyPath, int is64BitMode) {
    char path[PATH_MAX];
    regPathOf(path, HKEY_LOCAL_MACHINE, keyPath, NULL, is64BitMode);
    strcat(path, "/");
    makeParents(path);
    return 0;
}

void setWinRegStringValue(const wchar16 *keyPath, const wchar16 *name, const wchar16 *value, int is64BitMode) {
    char *text = toUtf8(value);
    writeRegValue(keyPath, name, text, is64BitMode);
    free(text);
}

void setWinRegIntValue(const wchar16 *keyPath, const wchar16 *name, int value, int is64BitMode) {
    char text[16];
    snprintf(text, sizeof text, "%d", value);
    writeRegValue(keyPath, name, text, is64BitMode);
}

const char *getProfilerGUID(void) {
    return PROFILER_GUID;
}

int DllRegisterServer(void) {
    char path[PATH_MAX];
    Dl_info info;
    if (!dladdr((void *) DllRegisterServer, &info) || !info.dli_fname)
        return 1;
    regPath(path, HKEY_LOCAL_MACHINE, INPROC_SERVER_KEY, "", AGENT_IS_64);
    return writeFile(path, info.dli_fname) ? 0 : 1;
}

int DllUnregisterServer(void) {
    char path[PATH_MAX];
    regPath(path, HKEY_LOCAL_MACHINE, INPROC_SERVER_KEY, "", AGENT_IS_64);
    return unlink(path) == 0 || access(path, F_OK) != 0 ? 0 : 1;
}

int isDllRegistered(const wchar16 *dllPath, int is64BitMode) {
    char path[PATH_MAX];
    regPath(path, HKEY_LOCAL_MACHINE, INPROC_SERVER_KEY, "", is64BitMode);
    char *registered = readFile(path), *wanted = toUtf8(dllPath);
    int res = registered && strcmp(registered, wanted) == 0;
    free(registered);
    free(wanted);
    return res;
}

static int processExists(int pid) {
    char path[32];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return access(path, F_OK) == 0;
}

static int hasCLR(int pid) {
    char path[32], line[PATH_MAX + 256];
    int found = 0;
    snprintf(path, sizeof path, "/proc/%d/maps", pid);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f))
        found = strstr(line, "/libcoreclr.so") != NULL;
    fclose(f);
    return found;
}

void *getManagedProcessesImpl(void) {
    size_t length = 0;
    char *list = calloc(1, 1);
    DIR *dir = opendir("/proc");
    struct dirent *e;
    while (dir && (e = readdir(dir))) {
        int pid = atoi(e->d_name);
        char line[48];
        if (pid <= 0 || pid == getpid() || !hasCLR(pid))
            continue;
        length += snprintf(line, sizeof line, "pid=%d v4.0.30319\n", pid);
        list = realloc(list, length + 1);
        strcat(list, line);
    }
    if (dir)
        closedir(dir);
    wchar16 *res = toUtf16(list);
    free(list);
    return res;
}

void *getSessionNameImpl(int pid) {
    char path[32], exe[PATH_MAX] = "";
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t length = readlink(path, exe, sizeof exe - 1);
    exe[length > 0 ? length : 0] = 0;
    char *name = strrchr(exe, '/') ? strrchr(exe, '/') + 1 : exe;
    char *extension = strrchr(name, '.');
    if (extension && extension != name)
        *extension = 0;
    return toUtf16(name);
}

void *getProcessOwnerImpl(int pid) {
    char path[32];
    struct stat st;
    struct passwd *owner;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (stat(path, &st) != 0 || !(owner = getpwuid(st.st_uid)))
        return NULL;
    return toUtf16(owner->pw_name);
}

int getProcessType(int pid) {
    char path[32];
    unsigned char header[5] = { 0 };
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    FILE *f = fopen(path, "rb");
    if (!f)
        return 0;
    size_t read = fread(header, 1, sizeof header, f);
    fclose(f);
    if (read < sizeof header || memcmp(header, "\177ELF", 4) != 0)
        return 0;
    return header[4] == 1 ? 32 : header[4] == 2 ? 64 : 0;
}

int is64BitMachineCLR(void) {
    struct utsname name;
    return uname(&name) == 0 && strstr(name.machine, "64") != NULL;
}

int isAdministrator(void) {
    return geteuid() == 0;
}

/* The markers of processes still alive: the file markers/<PID> holding "<port> <type>". */
static int liveMarkers(Marker **markers) {
    char dir[PATH_MAX], path[PATH_MAX + 32];
    int count = 0;
    DIR *d;
    struct dirent *e;
    *markers = NULL;
    statePath(dir, "markers");
    if (!(d = opendir(dir)))
        return 0;
    while ((e = readdir(d))) {
        Marker m = { atoi(e->d_name), 0, 0 };
        if (m.pid <= 0 || !processExists(m.pid))
            continue;
        snprintf(path, sizeof path, "%s/%d", dir, m.pid);
        FILE *f = fopen(path, "r");
        if (!f)
            continue;
        int ok = fscanf(f, "%d %d", &m.port, &m.type) == 2;
        fclose(f);
        if (!ok)
            continue;
        *markers = realloc(*markers, (count + 1) * sizeof(Marker));
        (*markers)[count++] = m;
    }
    closedir(d);
    return count;
}

int fillMarked(int typeMask, int *triples, int length) {
    Marker *markers;
    int count = liveMarkers(&markers), written = 0, i;
    for (i = 0; i < count; i++) {
        if (!(markers[i].type & typeMask))
            continue;
        if (triples) {
            if (written + 3 > length)
                break;
            triples[written] = markers[i].pid;
            triples[written + 1] = markers[i].port;
            triples[written + 2] = markers[i].type;
        }
        written += 3;
    }
    free(markers);
    return written;
}

void *attachImpl(int pid) {
    char message[128], path[PATH_MAX], text[32];
    Marker *markers;
    int count = liveMarkers(&markers), port = FIRST_AGENT_PORT, i;
    for (i = 0; i < count && markers[i].pid != pid; i++)
        ;
    if (!processExists(pid)) {
        snprintf(message, sizeof message, "Process %d does not exist", pid);
    } else if (!hasCLR(pid)) {
        snprintf(message, sizeof message, "Process %d is not a .NET process", pid);
    } else if (i < count) {
        snprintf(message, sizeof message, "The profiler agent is already loaded into process %d", pid);
    } else {
        for (i = 0; i < count; i++) {
            if (markers[i].port == port) {
                port++;
                i = -1;
            }
        }
        snprintf(text, sizeof text, "%d %d", port, MARKER_TYPE_ATTACHED_AGENT);
        snprintf(message, sizeof message, "markers/%d", pid);
        statePath(path, message);
        snprintf(message, sizeof message, "Cannot publish the agent's marker for process %d", pid);
        if (writeFile(path, text)) {
            free(markers);
            return NULL;
        }
    }
    free(markers);
    return toUtf16(message);
}

void *validateStartupOptionsImpl(const wchar16 *options) {
    char *all = toUtf8(options), *item = all;
    void *res = NULL;
    while (*all) {
        char *end = strchr(item, ','), *p = item;
        if (end)
            *end = 0;
        while (isalnum((unsigned char) *p) || *p == '_')
            p++;
        if (p == item || (*p && *p != '=')) {
            res = toUtf16(item);
            break;
        }
        if (!end)
            break;
        item = end + 1;
    }
    free(all);
    return res;
}

static char *iisState(void) {
    char path[PATH_MAX];
    statePath(path, "iis");
    return readFile(path);
}

int isIISInstalled(void) {
    char *state = iisState();
    int res = state != NULL;
    free(state);
    return res;
}

int isIISRunning(void) {
    char *state = iisState();
    int res = state && strncmp(state, "running", 7) == 0;
    free(state);
    return res;
}

static int setIISState(const char *state) {
    char path[PATH_MAX];
    statePath(path, "iis");
    return isIISInstalled() && writeFile(path, state);
}

int stopIIS(void) {
    return setIISState("stopped");
}

int startIIS(void) {
    return setIISState("running");
}
