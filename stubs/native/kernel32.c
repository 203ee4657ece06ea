/*
 * Stand-in for the few kernel32.dll functions the service's code and the Vanara wrapper call that
 * decide a result here (Mono maps kernel32.dll to this library through dllmap entries in the
 * assemblies' .config files). Everything else kernel32 offers stays missing, so calls that only tune
 * the process fail as the code already allows.
 * Paths come in Windows form; backslashes are read as separators.
 * LoadLibrary/LoadLibraryEx/GetProcAddress/FreeLibrary/AddDllDirectory hand on to dlopen/dlsym/dlclose, so code that
 * loads a vendor module by path at run time loads its stand-in: "<dir>\\Name.dll" is looked for as itself, then as
 * libName.so or Name.so in its folder, in the folders AddDllDirectory added, and on the library search path.
 */
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <ctype.h>
#include <strings.h>

static __thread unsigned int last_error;

static char *unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static unsigned int win32_error(int error)
{
    switch (error) {
    case ENOENT: return 2;  /* ERROR_FILE_NOT_FOUND */
    case EACCES: return 5;  /* ERROR_ACCESS_DENIED */
    case EEXIST: return 183; /* ERROR_ALREADY_EXISTS */
    default: return 31;     /* ERROR_GEN_FAILURE */
    }
}

/* Setup has finished on this machine. */
int OOBEComplete(int *isOobeComplete)
{
    *isOobeComplete = 1;
    return 1;
}

/* A 64-bit system: the directory is reported as present (the Vanara wrapper asks it as it loads). */
unsigned int GetSystemWow64Directory(char *buffer, unsigned int size)
{
    static const char dir[] = "/usr/lib";
    if (buffer && size > sizeof dir)
        strcpy(buffer, dir);
    return sizeof dir - 1;
}

unsigned int GetLastError(void)
{
    return last_error;
}

/* Opens an existing file for reading and keeps it open until CloseHandle; -1 when it cannot. */
long CreateFile(const char *name, unsigned int access, unsigned int share, void *security,
                unsigned int disposition, unsigned int flags, void *template_file)
{
    char *path = unix_path(name);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    free(path);
    if (fd < 0) {
        last_error = win32_error(errno);
        return -1;
    }
    return fd;
}

static int close_event(long handle);

int CloseHandle(long handle)
{
    if (close_event(handle))
        return 1;
    if (handle <= 0) {
        last_error = 6; /* ERROR_INVALID_HANDLE: NULL is never a handle */
        return 0;
    }
    return close((int)handle) == 0;
}

int CreateHardLink(const char *name, const char *existing, void *security)
{
    char *to = unix_path(name), *from = unix_path(existing);
    int ok = link(from, to) == 0;
    if (!ok)
        last_error = win32_error(errno);
    free(to);
    free(from);
    return ok;
}

struct system_power_status {
    unsigned char ac_line_status, battery_flag, battery_life_percent, system_status_flag;
    unsigned int battery_life_time, battery_full_life_time;
};

/* Mains power as /sys/class/power_supply reports it; a system that reports no supply runs on mains. */
int GetSystemPowerStatus(struct system_power_status *status)
{
    memset(status, 0, sizeof *status);
    status->ac_line_status = 1;
    status->battery_flag = 128;          /* no battery */
    status->battery_life_percent = 255;  /* unknown */
    status->battery_life_time = status->battery_full_life_time = 0xFFFFFFFF;
    DIR *supplies = opendir("/sys/class/power_supply");
    if (!supplies)
        return 1;
    struct dirent *entry;
    while ((entry = readdir(supplies))) {
        char path[512], type[32] = "";
        int online = -1;
        snprintf(path, sizeof path, "/sys/class/power_supply/%s/type", entry->d_name);
        FILE *f = fopen(path, "r");
        if (!f)
            continue;
        fscanf(f, "%31s", type);
        fclose(f);
        snprintf(path, sizeof path, "/sys/class/power_supply/%s/online", entry->d_name);
        if (strcmp(type, "Mains") == 0 && (f = fopen(path, "r"))) {
            fscanf(f, "%d", &online);
            fclose(f);
            status->ac_line_status = online == 0 ? 0 : 1;
        }
    }
    closedir(supplies);
    return 1;
}

/* Sets the error both for GetLastError and for Mono's SetLastError (which reads errno). */
static void set_error(unsigned int error)
{
    last_error = error;
    errno = (int)error;
}

/* Callers declare these with CharSet.Unicode or Ansi (under one name): a UTF-16 string of ASCII text is read as such. */
static char *narrow(const void *text)
{
    const unsigned char *b = text;
    if (!(b[0] && !b[1]))
        return strdup(text);
    const unsigned short *w = text;
    size_t n = 0;
    while (w[n])
        n++;
    char *s = malloc(n + 1);
    for (size_t i = 0; i <= n; i++)
        s[i] = w[i] < 128 ? (char)w[i] : '?';
    return s;
}

#define MAX_DLL_DIRS 32
static char *dll_dirs[MAX_DLL_DIRS];

static void *open_in(const char *dir, const char *base)
{
    char path[4096];
    const char *forms[] = { "%s%s%s", "%s%slib%s.so", "%s%s%s.so" };
    char stem[1024];
    snprintf(stem, sizeof stem, "%s", base);
    char *dot = strrchr(stem, '.');
    if (dot && strcasecmp(dot, ".dll") == 0)
        *dot = 0;
    for (int lower = 0; lower < 2; lower++) {
        for (int f = 0; f < 3; f++) {
            snprintf(path, sizeof path, forms[f], dir ? dir : "", dir ? "/" : "", f == 0 ? base : stem);
            void *h = (dir || f > 0) ? dlopen(path, RTLD_NOW | RTLD_LOCAL) : NULL;
            if (h)
                return h;
        }
        for (char *c = stem; *c; c++)
            *c = (char)tolower((unsigned char)*c);
    }
    return NULL;
}

void *LoadLibraryEx(const void *name, void *file, unsigned int flags)
{
    if (!name) {
        set_error(87); /* ERROR_INVALID_PARAMETER */
        return NULL;
    }
    char *text = narrow(name), *path = unix_path(text);
    free(text);
    void *h = strchr(path, '/') ? dlopen(path, RTLD_NOW | RTLD_LOCAL) : NULL;
    char *slash = strrchr(path, '/');
    const char *base = slash ? slash + 1 : path;
    if (!h && slash) {
        *slash = 0;
        h = open_in(*path ? path : "/", base);
    }
    for (int i = 0; !h && i < MAX_DLL_DIRS; i++)
        if (dll_dirs[i])
            h = open_in(dll_dirs[i], base);
    if (!h)
        h = open_in(NULL, base);
    free(path);
    if (!h)
        set_error(126); /* ERROR_MOD_NOT_FOUND */
    return h;
}

void *LoadLibraryExW(const void *name, void *file, unsigned int flags) { return LoadLibraryEx(name, file, flags); }
void *LoadLibrary(const void *name) { return LoadLibraryEx(name, NULL, 0); }
void *LoadLibraryW(const void *name) { return LoadLibraryEx(name, NULL, 0); }

void *GetProcAddress(void *module, const void *name)
{
    if (!module || (unsigned long)name < 0x10000) { /* ordinals are not kept */
        set_error(127); /* ERROR_PROC_NOT_FOUND */
        return NULL;
    }
    char *symbol = narrow(name);
    void *f = dlsym(module, symbol);
    free(symbol);
    if (!f)
        set_error(127);
    return f;
}

int FreeLibrary(void *module)
{
    if (module && dlclose(module) == 0)
        return 1;
    set_error(6); /* ERROR_INVALID_HANDLE */
    return 0;
}

/* The cookie is the directory's place in the list, plus one. */
void *AddDllDirectory(const void *directory)
{
    char *text = narrow(directory), *dir = unix_path(text);
    free(text);
    for (long i = 0; i < MAX_DLL_DIRS; i++)
        if (!dll_dirs[i]) {
            dll_dirs[i] = dir;
            return (void *)(i + 1);
        }
    free(dir);
    set_error(8); /* ERROR_NOT_ENOUGH_MEMORY */
    return NULL;
}

int RemoveDllDirectory(void *cookie)
{
    long i = (long)cookie - 1;
    if (i < 0 || i >= MAX_DLL_DIRS || !dll_dirs[i]) {
        set_error(87);
        return 0;
    }
    free(dll_dirs[i]);
    dll_dirs[i] = NULL;
    return 1;
}

/*
 * Store packages: those the system's app repository registers (HKLM ...\AppModel\Repository\Packages, one key per
 * full name Name_Version_Arch_Resource_PublisherId, as the lib's UapAppModel and the WinRT PackageManager stand-in
 * read it), found here in Mono's registry folders (Mono keeps key names lower-cased).
 */
#define REPOSITORY "software/classes/local settings/software/microsoft/windows/currentversion/appmodel/repository/packages"
#define ERROR_INSUFFICIENT_BUFFER 122

static int split_full_name(char *full, char *parts[5])
{
    int n = 0;
    parts[n++] = full;
    for (char *c = full; *c; c++)
        if (*c == '_') {
            if (n == 5)
                return 0;
            *c = 0;
            parts[n++] = c + 1;
        }
    return n == 5;
}

/* The registered full names of family Name_PublisherId, at most max of them. */
static int find_packages(const char *family, char names[][256], int max)
{
    char roots[2][1024];
    const char *home = getenv("HOME");
    snprintf(roots[0], sizeof roots[0], "/etc/mono/registry/LocalMachine/%s", REPOSITORY);
    snprintf(roots[1], sizeof roots[1], "%s/.mono/registry/LocalMachine/%s", home ? home : "", REPOSITORY);
    const char *sep = strrchr(family, '_');
    int n = 0;
    if (!sep)
        return 0;
    for (int r = 0; r < 2 && n == 0; r++) {
        DIR *dir = opendir(roots[r]);
        struct dirent *e;
        while (dir && (e = readdir(dir)) && n < max) {
            char copy[256], *parts[5];
            snprintf(copy, sizeof copy, "%s", e->d_name);
            if (split_full_name(copy, parts) && strlen(parts[0]) == (size_t)(sep - family)
                && strncasecmp(parts[0], family, sep - family) == 0 && strcasecmp(parts[4], sep + 1) == 0)
                snprintf(names[n++], sizeof names[0], "%s", e->d_name);
        }
        if (dir)
            closedir(dir);
    }
    return n;
}

int FindPackagesByPackageFamily(const void *family, int filters, int *count, unsigned short **full_names,
                                int *buffer_length, unsigned short *buffer, void *properties)
{
    char names[16][256];
    char *name = narrow(family);
    int n = find_packages(name, names, 16), needed = 0;
    free(name);
    for (int i = 0; i < n; i++)
        needed += (int)strlen(names[i]) + 1;
    int room = *buffer_length;
    *count = n;
    *buffer_length = needed;
    if (n == 0)
        return 0;
    if (!full_names || !buffer || room < needed)
        return ERROR_INSUFFICIENT_BUFFER;
    for (int i = 0; i < n; i++) {
        full_names[i] = buffer;
        for (const char *c = names[i]; ; c++) {
            *buffer++ = (unsigned char)*c;
            if (!*c)
                break;
        }
    }
    return 0;
}

/* PACKAGE_ID: reserved, processorArchitecture, version (revision, build, minor, major), then name, publisher,
   resourceId and publisherId pointers into the strings that follow it in the buffer. */
struct package_id {
    unsigned int reserved, architecture;
    unsigned short version[4];
    unsigned short *strings[4];
};

int PackageIdFromFullName(const void *full_name, int flags, int *buffer_length, void *buffer)
{
    char *full = narrow(full_name), *parts[5];
    unsigned int v[4] = {0, 0, 0, 0};
    if (!split_full_name(full, parts) || sscanf(parts[1], "%u.%u.%u.%u", &v[0], &v[1], &v[2], &v[3]) < 1) {
        free(full);
        return 87; /* ERROR_INVALID_PARAMETER */
    }
    const char *strings[4] = {parts[0], "", parts[3], parts[4]};
    int needed = (int)sizeof(struct package_id);
    for (int i = 0; i < 4; i++)
        needed += 2 * ((int)strlen(strings[i]) + 1);
    int room = *buffer_length;
    *buffer_length = needed;
    if (!buffer || room < needed) {
        free(full);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    struct package_id *id = buffer;
    const char *arch = parts[2];
    id->reserved = 0;
    id->architecture = !strcasecmp(arch, "x86") ? 0 : !strcasecmp(arch, "arm") ? 5 : !strcasecmp(arch, "x64") ? 9
                     : !strcasecmp(arch, "arm64") ? 12 : 11;
    id->version[0] = (unsigned short)v[3];
    id->version[1] = (unsigned short)v[2];
    id->version[2] = (unsigned short)v[1];
    id->version[3] = (unsigned short)v[0];
    unsigned short *w = (unsigned short *)(id + 1);
    for (int i = 0; i < 4; i++) {
        id->strings[i] = w;
        for (const char *c = strings[i]; ; c++) {
            *w++ = (unsigned char)*c;
            if (!*c)
                break;
        }
    }
    free(full);
    return 0;
}

/* Long form of a path (UTF-16): paths here have no short 8.3 names, so an existing path is its own long form. */
unsigned int GetLongPathNameW(const unsigned short *path, unsigned short *buffer, unsigned int size)
{
    char *text = narrow(path), *s = unix_path(text);
    int found = access(s, F_OK) == 0;
    free(text);
    free(s);
    if (!found) {
        set_error(2); /* ERROR_FILE_NOT_FOUND */
        return 0;
    }
    size_t n = 0;
    while (path[n])
        n++;
    if (size <= n)
        return (unsigned int)n + 1;
    memcpy(buffer, path, (n + 1) * sizeof *path);
    return (unsigned int)n;
}

/* Events (CreateEvent/SetEvent/CloseHandle): nothing here waits on one, so an event is a handle of this process only
 * (names are not shared across processes here): its slot plus EVENT_BASE, apart from file descriptors. */
#define MAX_EVENTS 1024
#define EVENT_BASE 0x45560000L
static int events[MAX_EVENTS];

long CreateEvent(void *security, int manual_reset, int initial_state, const void *name)
{
    for (long i = 0; i < MAX_EVENTS; i++)
        if (!__sync_lock_test_and_set(&events[i], 1))
            return EVENT_BASE + i;
    set_error(8); /* ERROR_NOT_ENOUGH_MEMORY */
    return 0;
}

long CreateEventW(void *security, int manual_reset, int initial_state, const void *name) { return CreateEvent(security, manual_reset, initial_state, name); }

static int event_slot(long handle)
{
    long i = handle - EVENT_BASE;
    return i >= 0 && i < MAX_EVENTS && events[i] ? (int)i : -1;
}

int SetEvent(long handle)
{
    if (event_slot(handle) < 0) {
        set_error(6);
        return 0;
    }
    return 1;
}

static int close_event(long handle)
{
    int i = event_slot(handle);
    if (i < 0)
        return 0;
    __sync_lock_release(&events[i]);
    return 1;
}
