/*
 * Stand-in for the Windows HID stack as 002's KeyboardControl reaches it: the hid.dll and setupapi.dll functions it calls
 * (both mapped to this library by KeyboardCore.dll.config; kernel32's CreateFile, in kernel32.c, opens a device as the
 * file it is). No HID device is read here. Each HID device present is a file in the folder $HID_DEVICES (default
 * <TMPDIR or /tmp>/Evritra/hid-devices): its first line "VID PID UsagePage Usage" (hexadecimal) and its feature report
 * length, then its feature reports, one a line, as hexadecimal bytes beginning with the report id. HidD_GetFeature reads
 * the report of the id asked, HidD_SetFeature writes it. Built by standins.targets.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <unistd.h>
#define STATE_ENV "HID_DEVICES"
#define STATE_NAME "hid-devices"
#include "state_file.h"

#define MAX_DEVICES 32
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid_t;
struct device_set { int count; char paths[MAX_DEVICES][1024]; };
struct interface_data { int size; guid_t guid; int flags; uintptr_t reserved; };
struct attributes { int size; uint16_t vendor, product, version; };
struct caps { uint16_t usage, usage_page, input_length, output_length, feature_length; uint16_t rest[27]; };
struct device { unsigned int vendor, product, usage_page, usage, feature_length; };

static const guid_t hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

/* The file of a handle kernel32's CreateFile gave (a descriptor). */
static int handle_path(long handle, char *path, size_t size)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%ld", handle);
    ssize_t n = readlink(link, path, size - 1);
    if (n < 0)
        return 0;
    path[n] = 0;
    return 1;
}

static int read_device(const char *path, struct device *d)
{
    FILE *f = fopen(path, "r");
    int ok = f && fscanf(f, "%x %x %x %x %u", &d->vendor, &d->product, &d->usage_page, &d->usage, &d->feature_length) == 5;
    if (f)
        fclose(f);
    return ok;
}

void HidD_GetHidGuid(guid_t *guid) { *guid = hid_guid; }

void *SetupDiGetClassDevs(const guid_t *guid, void *enumerator, void *parent, unsigned int flags)
{
    struct device_set *set = calloc(1, sizeof *set);
    DIR *dir = opendir(state_file());
    struct dirent *e;
    while (dir && (e = readdir(dir)) && set->count < MAX_DEVICES)
        if (e->d_name[0] != '.')
            snprintf(set->paths[set->count++], sizeof set->paths[0], "%s/%s", state_file(), e->d_name);
    if (dir)
        closedir(dir);
    return set;
}

int SetupDiEnumDeviceInterfaces(struct device_set *set, void *info, const guid_t *guid, unsigned int index,
                                struct interface_data *data)
{
    if (index >= (unsigned int)set->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->guid = *guid;
    data->flags = 1; /* SPINT_ACTIVE */
    data->reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(struct device_set *set, const struct interface_data *data, char *detail, int size,
                                    int *required, void *info)
{
    const char *path = set->paths[data->reserved];
    int needed = (int)(sizeof(int) + strlen(path) + 1);
    if (required)
        *required = needed;
    if (!detail || size < needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(detail + sizeof(int), path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(struct device_set *set)
{
    free(set);
    return 1;
}

int HidD_GetAttributes(long handle, struct attributes *attributes)
{
    char path[1024];
    struct device d;
    if (!handle_path(handle, path, sizeof path) || !read_device(path, &d))
        return 0;
    attributes->vendor = (uint16_t)d.vendor;
    attributes->product = (uint16_t)d.product;
    attributes->version = 0;
    return 1;
}

/* The preparsed data is the device's file name. */
int HidD_GetPreparsedData(long handle, char **data)
{
    char path[1024];
    if (!handle_path(handle, path, sizeof path))
        return 0;
    *data = strdup(path);
    return 1;
}

int HidD_FreePreparsedData(char *data)
{
    free(data);
    return 1;
}

int HidP_GetCaps(const char *data, struct caps *caps)
{
    struct device d;
    memset(caps, 0, sizeof *caps);
    if (!read_device(data, &d))
        return (int)0xC0110001; /* HIDP_STATUS_INVALID_PREPARSED_DATA */
    caps->usage = (uint16_t)d.usage;
    caps->usage_page = (uint16_t)d.usage_page;
    caps->feature_length = (uint16_t)d.feature_length;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

/* The device's lines; the report whose id is report[0] is read into report, or replaced by it when set. */
static int feature(long handle, unsigned char *report, int length, int set)
{
    char path[1024], lines[64][256];
    int count = 0, found = 0;
    if (!handle_path(handle, path, sizeof path) || length < 1)
        return 0;
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    while (count < 64 && fgets(lines[count], sizeof lines[0], f))
        count++;
    fclose(f);
    for (int i = 1; i < count && !found; i++) {
        unsigned int id, byte;
        int offset, at = 0;
        if (sscanf(lines[i], "%x%n", &id, &offset) != 1 || id != report[0])
            continue;
        found = 1;
        if (set) {
            for (int b = 0; b < length && at < (int)sizeof lines[0] - 4; b++)
                at += snprintf(lines[i] + at, sizeof lines[0] - at, b ? " %02X" : "%02X", report[b]);
            snprintf(lines[i] + at, sizeof lines[0] - at, "\n");
        } else {
            for (char *p = lines[i] + offset; at + 1 < length && sscanf(p, "%x%n", &byte, &offset) == 1; p += offset)
                report[++at] = (unsigned char)byte;
        }
    }
    if (!found || !set)
        return found;
    if (!(f = fopen(path, "w")))
        return 0;
    for (int i = 0; i < count; i++)
        fputs(lines[i], f);
    fclose(f);
    return 1;
}

int HidD_GetFeature(long handle, unsigned char *report, int length) { return feature(handle, report, length, 0); }
int HidD_SetFeature(long handle, unsigned char *report, int length) { return feature(handle, report, length, 1); }
