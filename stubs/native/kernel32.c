/*
 * Stand-in for the few kernel32.dll functions the service's code and the Vanara wrapper call that
 * decide a result here (Mono maps kernel32.dll to this library through dllmap entries in the
 * assemblies' .config files). Everything else kernel32 offers stays missing, so calls that only tune
 * the process fail as the code already allows.
 * Paths come in Windows form; backslashes are read as separators.
 */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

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

/* A 64-bit system: the directory is reported as present. */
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

int CloseHandle(long handle)
{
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
