/* Stand-in for the energy driver \\.\EnergyDrv, which VantageCoreAddin reaches through kernel32's CreateFile,
 * DeviceIoControl and CloseHandle (its dll config maps kernel32.dll here). The AC adapter plugged in is kept in the
 * device-state file $ENERGYDRV_STATE (default <TMPDIR or /tmp>/Evritra/energydrv-state, lines "<key> <value>"):
 * certified_charger (1: the charger reports its identity), adapter_vid and adapter_pid (hex); defaults 1, 17EF, 0A01.
 * IOCTL GBMD (0x831020F8) answers the capability word, bit 24 the certified charger; GAPD (0x8310215C) answers the
 * adapter's PID then VID, little-endian. Built by standins.targets. */
#include <errno.h>
#define STATE_ENV "ENERGYDRV_STATE"
#define STATE_NAME "energydrv-state"
#include "state_file.h"

#define ENERGY_DRV_HANDLE 0xE4E4
#define IOCTL_GBMD 0x831020F8u
#define IOCTL_GAPD 0x8310215Cu

static unsigned int certified, vid, pid;

static void load(void)
{
    char line[128], key[64];
    unsigned int value;
    certified = 1, vid = 0x17EF, pid = 0x0A01;
    FILE *f = fopen(state_file(), "r");
    while (f && fgets(line, sizeof line, f)) {
        if (sscanf(line, "%63s %x", key, &value) != 2)
            continue;
        if (strcmp(key, "certified_charger") == 0)
            certified = value;
        else if (strcmp(key, "adapter_vid") == 0)
            vid = value;
        else if (strcmp(key, "adapter_pid") == 0)
            pid = value;
    }
    if (f)
        fclose(f);
}

/* The name comes narrow (Mono's CharSet.Auto off Windows) or as UTF-16: compared either way. */
long CreateFile(const char *name, unsigned int access, unsigned int share, void *security,
                unsigned int disposition, unsigned int flags, void *template_file)
{
    static const char device[] = "\\\\.\\EnergyDrv";
    int wide = name && name[0] && !name[1], i = 0;
    while (name && device[i] && name[wide ? 2 * i : i] == device[i])
        i++;
    if (!name || device[i] || name[wide ? 2 * i : i]) {
        errno = ENOENT; /* ERROR_FILE_NOT_FOUND */
        return -1;
    }
    return ENERGY_DRV_HANDLE;
}

int DeviceIoControl(long handle, unsigned int code, void *in, int in_size, unsigned char *out, int out_size,
                    int *returned, void *overlapped)
{
    *returned = 0;
    if (handle != ENERGY_DRV_HANDLE) {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return 0;
    }
    load();
    if (code == IOCTL_GBMD && out_size >= 4) {
        unsigned int word = certified ? 0x1000000u : 0;
        memcpy(out, &word, 4);
        *returned = 4;
    } else if (code == IOCTL_GAPD && out_size >= 4 && certified) {
        memset(out, 0, out_size);
        out[0] = pid & 0xFF;
        out[1] = pid >> 8;
        out[2] = vid & 0xFF;
        out[3] = vid >> 8;
        *returned = out_size;
    } else {
        errno = 1; /* ERROR_INVALID_FUNCTION */
        return 0;
    }
    return 1;
}

int CloseHandle(long handle)
{
    return handle == ENERGY_DRV_HANDLE;
}
