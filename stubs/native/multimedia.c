/*
 * Stand-in for three vendor dlls of the multimedia devices (no such drivers here):
 * - EvritraCleanSoundEffectsControl.dll, the CleanSound audio effect of the speaker driver (dllmap in
 *   MultimediaAddin.dll.config): render.type (1 internal speaker, 2 headphone; default 1), cleansound.ability
 *   (mode bits, default 31 on the speaker, 0 on a headphone), cleansound.mode (default 1), cleansound.dns.support
 *   and cleansound.dns (downlink noise suppression); setters answer 1 on success. The registered callback is
 *   kept; the driver calls it when another program changes the mode, which does not happen here.
 * - EvritraBGBlur.dll, the camera driver's background blur (dllmap): a profile word, bit 0 supported, bit 1 on,
 *   bits 2-3 mode (camera.bgblur, default 1: supported, off); answers 0 on success.
 * - EventMonitor.dll, the Dolby audio-optimization monitor loaded by full path (the same library is built under
 *   that name): LaunchUWP starts the Dolby app for a SKU, recorded as dolby.uwp.launched, answering 0; the
 *   monitor loop (RunCustomMonitor) does not run here.
 * State: the multimedia device-state file shared with the CoreAudio stand-in (AUDIO_DEVICE_STATE, else
 * $TMPDIR/Evritra/audio-devices.ini, lines "key=value").
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_LINES 64

static void (*render_callback)(const char *msg);

static void state_path(char *path, size_t size)
{
    const char *env = getenv("AUDIO_DEVICE_STATE");
    const char *tmp = getenv("TMPDIR");
    if (env && *env)
        snprintf(path, size, "%s", env);
    else
        snprintf(path, size, "%s/Evritra/audio-devices.ini", tmp && *tmp ? tmp : "/tmp");
}

static int read_value(const char *key, int fallback)
{
    char path[1024], line[512];
    size_t len = strlen(key);
    int value = fallback;
    state_path(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return fallback;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, len) == 0 && line[len] == '=')
            value = atoi(line + len + 1);
    fclose(f);
    return value;
}

static int write_value(const char *key, int value)
{
    char path[1024], lines[MAX_LINES][512];
    size_t len = strlen(key);
    int count = 0, found = 0;
    state_path(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (f) {
        while (count < MAX_LINES && fgets(lines[count], sizeof lines[count], f)) {
            if (strncmp(lines[count], key, len) == 0 && lines[count][len] == '=') {
                snprintf(lines[count], sizeof lines[count], "%s=%d\n", key, value);
                found = 1;
            }
            count++;
        }
        fclose(f);
    }
    if (!found && count < MAX_LINES)
        snprintf(lines[count++], sizeof lines[0], "%s=%d\n", key, value);
    char dir[1024];
    snprintf(dir, sizeof dir, "%s", path);
    char *slash = strrchr(dir, '/');
    if (slash) {
        *slash = 0;
        mkdir(dir, 0755);
    }
    f = fopen(path, "w");
    if (!f)
        return 0;
    for (int i = 0; i < count; i++)
        fputs(lines[i], f);
    fclose(f);
    return 1;
}

static int device_type(void) { return read_value("render.type", 1); }

void RenderRegCallback(void (*cb)(const char *msg)) { render_callback = cb; }

int RenderGetDeviceType(const char *device) { return device_type(); }

int RenderGetAbilityByEndpoint(const char *device)
{
    return read_value("cleansound.ability", device_type() == 1 ? 31 : 0);
}

int RenderGetEffectMode(const char *device)
{
    return RenderGetAbilityByEndpoint(device) ? read_value("cleansound.mode", 1) : -1;
}

int RenderSetEffectMode(int mode, const char *device)
{
    int ability = RenderGetAbilityByEndpoint(device);
    if (mode < 0 || mode > 5 || (mode > 0 && !(ability & (1 << (mode - 1)))))
        return 0;
    return write_value("cleansound.mode", mode);
}

int RenderReset(const char *device)
{
    return RenderGetAbilityByEndpoint(device) ? write_value("cleansound.mode", 1) : 0;
}

int RenderGetDownlinkNoiseSupressionSupport(const char *device) { return read_value("cleansound.dns.support", 1); }

int RenderGetDownlinkNoiseSupressionStatus(const char *device) { return read_value("cleansound.dns", 0); }

int RenderSetDownlinkNoiseSupressionStatus(int status, const char *device)
{
    return RenderGetDownlinkNoiseSupressionSupport(device) ? write_value("cleansound.dns", status ? 1 : 0) : 0;
}

int GetBlurProfile(long *profile)
{
    *profile = read_value("camera.bgblur", 1);
    return 0;
}

int SetBlurProfile(int key, int value)
{
    int word = read_value("camera.bgblur", 1);
    if (!(word & 1) || key < 0 || key > 1)
        return -1;
    int mask = key == 0 ? 0x2 : 0xC;
    return write_value("camera.bgblur", (word & ~mask) | (value & mask)) ? 0 : -1;
}

static void (*optimization_callback)(int value);
static void (*device_change_callback)(void);

void RunCustomMonitor(void *hwnd, void *hinstance, const unsigned short *aud_path, const unsigned short *reg_path) {}

void CallbackRegistry(void (*optimization)(int value), void (*device_change)(void))
{
    optimization_callback = optimization;
    device_change_callback = device_change;
}

void GetEndpoint(char *endpoint) { strcpy(endpoint, "render"); }

int LaunchUWP(int sku) { return write_value("dolby.uwp.launched", sku) ? 0 : -1; }
