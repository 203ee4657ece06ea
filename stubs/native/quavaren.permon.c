/* Stand-in for the network optimizer's native helper quavaren.permon.dll.
 * Init/GetSpeedTotal/UnInit: the machine's network throughput (received plus sent) in kbit/s, measured from the byte
 * counters of /proc/net/dev between two readings (all interfaces but loopback, or only the named one).
 * ParseShortcutW: reads a Windows shortcut (.lnk, the MS-SHLLINK format): target path, working directory, arguments,
 * icon location and index; returns 0, or a negative value when the file is not a shortcut. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

static char g_instance[128];
static unsigned long long g_bytes;
static double g_time;
static int g_started;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void narrow(const wchar16 *src, char *dst, size_t size)
{
    size_t i = 0;
    for (; src && src[i] && i + 1 < size; i++)
        dst[i] = (char)(src[i] < 128 ? src[i] : '?');
    dst[i] = 0;
}

static unsigned long long read_bytes(void)
{
    FILE *f = fopen("/proc/net/dev", "r");
    char line[512];
    unsigned long long total = 0;
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        char *colon = strchr(line, ':');
        char name[64];
        unsigned long long rx, tx, skip;
        if (!colon)
            continue;
        *colon = 0;
        if (sscanf(line, " %63s", name) != 1 || strcmp(name, "lo") == 0)
            continue;
        if (g_instance[0] && strcmp(name, g_instance) != 0)
            continue;
        if (sscanf(colon + 1, "%llu %llu %llu %llu %llu %llu %llu %llu %llu", &rx, &skip, &skip, &skip, &skip, &skip, &skip, &skip, &tx) == 9)
            total += rx + tx;
    }
    fclose(f);
    return total;
}

void Init(const wchar16 *instanceName)
{
    narrow(instanceName, g_instance, sizeof g_instance);
    g_bytes = read_bytes();
    g_time = now();
    g_started = 1;
}

double GetSpeedTotal(void)
{
    unsigned long long bytes;
    double t, speed;
    if (!g_started)
        Init(NULL);
    if (now() - g_time < 0.1)
        usleep(200000);
    bytes = read_bytes();
    t = now();
    speed = t > g_time ? (double)(bytes - g_bytes) * 8.0 / 1000.0 / (t - g_time) : 0;
    g_bytes = bytes;
    g_time = t;
    return speed;
}

void UnInit(void)
{
    g_started = 0;
}

typedef struct {
    wchar16 targetPath[1024];
    wchar16 workingDir[1024];
    wchar16 arguments[2048];
    wchar16 iconPath[1024];
    int32_t iconIndex;
    wchar16 aumid[1024];
    int32_t isUwp;
} ShortcutInfoP;

static uint32_t u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t u16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

static void put_ansi(wchar16 *dst, size_t size, const unsigned char *src, size_t len)
{
    size_t i;
    for (i = 0; i < len && i + 1 < size && src[i]; i++)
        dst[i] = src[i];
    dst[i] = 0;
}

/* Reads one StringData entry (a count then the characters) into dst; returns the bytes used, 0 when it does not fit. */
static size_t string_data(const unsigned char *buf, size_t at, size_t len, int unicode, wchar16 *dst, size_t size)
{
    size_t count, bytes, i;
    if (at + 2 > len)
        return 0;
    count = u16(buf + at);
    bytes = unicode ? count * 2 : count;
    if (at + 2 + bytes > len)
        return 0;
    if (dst) {
        for (i = 0; i < count && i + 1 < size; i++)
            dst[i] = unicode ? u16(buf + at + 2 + i * 2) : buf[at + 2 + i];
        dst[i] = 0;
    }
    return 2 + bytes;
}

int ParseShortcutW(const wchar16 *lnkPath, ShortcutInfoP *info)
{
    static unsigned char buf[1 << 16];
    char path[4096];
    FILE *f;
    size_t len, at;
    uint32_t flags;
    wchar16 relative[1024] = {0};
    int unicode, i;
    static const unsigned char clsid[16] = {0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46};

    narrow(lnkPath, path, sizeof path);
    for (i = 0; path[i]; i++)
        if (path[i] == '\\')
            path[i] = '/';
    f = fopen(path, "rb");
    if (!f)
        return -1;
    len = fread(buf, 1, sizeof buf, f);
    fclose(f);
    if (len < 76 || u32(buf) != 0x4C || memcmp(buf + 4, clsid, 16) != 0)
        return -2;
    flags = u32(buf + 20);
    unicode = (flags & 0x80) != 0;
    info->iconIndex = (int32_t)u32(buf + 56);
    at = 76;
    if (flags & 0x1) {                       /* HasLinkTargetIDList */
        if (at + 2 > len)
            return -3;
        at += 2 + u16(buf + at);
    }
    if (flags & 0x2) {                       /* HasLinkInfo: LocalBasePath (+ CommonPathSuffix) */
        uint32_t size, header, liflags, base, suffix;
        if (at + 28 > len)
            return -3;
        size = u32(buf + at);
        header = u32(buf + at + 4);
        liflags = u32(buf + at + 8);
        base = u32(buf + at + 16);
        suffix = u32(buf + at + 24);
        if (at + size > len)
            return -3;
        if ((liflags & 1) && base < size) {
            size_t n;
            put_ansi(info->targetPath, 1024, buf + at + base, size - base);
            for (n = 0; info->targetPath[n]; n++)
                ;
            if (suffix && suffix < size && buf[at + suffix])
                put_ansi(info->targetPath + n, 1024 - n, buf + at + suffix, size - suffix);
        }
        (void)header;
        at += size;
    }
    {
        wchar16 *targets[5] = {NULL, relative, info->workingDir, info->arguments, info->iconPath};
        size_t sizes[5] = {0, 1024, 1024, 2048, 1024};
        int k;
        for (k = 0; k < 5; k++) {
            size_t used;
            if (!(flags & (0x4u << k)))      /* HasName, HasRelativePath, HasWorkingDir, HasArguments, HasIconLocation */
                continue;
            used = string_data(buf, at, len, unicode, targets[k], sizes[k]);
            if (!used)
                return -3;
            at += used;
        }
    }
    if (!info->targetPath[0] && relative[0])
        memcpy(info->targetPath, relative, sizeof relative);
    info->isUwp = 0;
    return info->targetPath[0] ? 0 : -4;
}
