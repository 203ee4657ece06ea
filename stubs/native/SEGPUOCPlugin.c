/*
 * Stand-in for the smart engine's GPU overclock plugin SEGPUOCPlugin.dll (module F1003), which 036's SmartOCAgent loads
 * by path (LoadLibrary through the kernel32 stand-in, GetProcAddress) and by DllImport. No GPU is clocked here: the
 * device-state file of "key=value" lines ($SE_GPUOC_STATE, else <TMPDIR or /tmp>/Evritra/se-gpuoc-state; made with the
 * defaults below when missing; state_keys.h) holds what the GPU offers (ability, the linkage modes 1 geek and 2 EPM,
 * X-power and SMB machine, the ITS and power modes, base/default/max clocks) and what was set: the switch (1 off, 2 on)
 * with the GPU and VRAM offsets, once for the plain calls and once per linkage mode. A set beyond the GPU's maximum is
 * refused. Built by standins.targets into x64/ beside the addin (where the addin's path names it), mapped by
 * SmartDisplayAddin.dll.config.
 */
#define MAX_KEYS 32
#define STATE_ENV "SE_GPUOC_STATE"
#define STATE_NAME "se-gpuoc-state"

static const char *defaults[] = {
    "ability=1", "linkage.1=1", "linkage.2=0", "xpower=0", "smb=0", "its_mode=1", "power_mode=1",
    "gpu_base=1500", "gpu_default=100", "gpu_max=200", "vram_base=7000", "vram_default=200", "vram_max=500",
    "state=1", "gpu=0", "vram=0", "state.1=1", "gpu.1=0", "vram.1=0", "state.2=1", "gpu.2=0", "vram.2=0",
};

#include "state_keys.h"
#include "se_plugin.h"

typedef void (*log_callback)(const char *log);
static int seen_its_mode = -1;

static int value_of(const char *key)
{
    unsigned int value;
    read_value((void *)1, key, &value);
    return (int)value;
}

static void set(const char *key, int value) { write_value((void *)1, key, (unsigned int)value); }

/* The key for a linkage mode ("gpu.1"), or the plain key for mode 0; valid until the next call. */
static const char *in_mode(const char *key, int mode)
{
    static char name[32];
    snprintf(name, sizeof name, mode ? "%s.%d" : "%s", key, mode);
    return name;
}

static int apply(int mode, int state, int gpu, int vram)
{
    if (gpu < 0 || gpu > value_of("gpu_max") || vram < 0 || vram > value_of("vram_max"))
        return 2;
    set(in_mode("state", mode), state);
    set(in_mode("gpu", mode), gpu);
    set(in_mode("vram", mode), vram);
    return 0;
}

static void params(int mode, int *gpu, int *gpu_base, int *gpu_default, int *gpu_max,
                   int *vram, int *vram_base, int *vram_default, int *vram_max)
{
    *gpu = value_of(in_mode("gpu", mode)), *vram = value_of(in_mode("vram", mode));
    *gpu_base = value_of("gpu_base"), *gpu_default = value_of("gpu_default"), *gpu_max = value_of("gpu_max");
    *vram_base = value_of("vram_base"), *vram_default = value_of("vram_default"), *vram_max = value_of("vram_max");
}

/* The plugin writes no log here. */
int SWRegisterLogCallback(log_callback cb) { return 0; }
void InitPlugin(void) { seen_its_mode = value_of("its_mode"); }
int GetAbility(void) { return value_of("ability"); }
int GetAbilityLinkageMode(int mode) { return value_of(in_mode("linkage", mode)); }
int IsXPowerMachine(void) { return value_of("xpower"); }
int GetIsSMBMachine(void) { return value_of("smb"); }
int GetITSMode(void) { return value_of("its_mode"); }
int GetPowerMode(void) { return value_of("power_mode"); }
int GetOCState(void) { return value_of("state"); }

/* A linkage mode the GPU lacks reports 0; else the mode's switch. */
int GetOCStateEx(int mode) { return GetAbilityLinkageMode(mode) ? value_of(in_mode("state", mode)) : 0; }

void SetOCState(int state, int gpu, int vram) { apply(0, state, gpu, vram); }

/* 0 when set; 1 for a linkage mode the GPU lacks, 2 for offsets beyond its maximum. */
int SetOCStateEx(int mode, int state, int gpu, int vram)
{
    return GetAbilityLinkageMode(mode) ? apply(mode, state, gpu, vram) : 1;
}

void GetOCParam(int *gpu, int *gpu_base, int *gpu_default, int *gpu_max, int *vram, int *vram_base, int *vram_default, int *vram_max)
{
    params(0, gpu, gpu_base, gpu_default, gpu_max, vram, vram_base, vram_default, vram_max);
}

void GetOCParamEx(int mode, int *gpu, int *gpu_base, int *gpu_default, int *gpu_max, int *vram, int *vram_base,
                  int *vram_default, int *vram_max)
{
    params(mode, gpu, gpu_base, gpu_default, gpu_max, vram, vram_base, vram_default, vram_max);
}

/* After a logon the overclock that was on is put back: 1 then, 0 when it was off. */
int TurnOnGPUOC(void) { return value_of("state") == 2; }

/* The ITS mode changed: the addin is told the switch (F1003AsynEvent {"F1003":N}) when the mode differs from the one
 * last seen, or always when asked. */
int ITSModeChanged(int always)
{
    char data[32], reply[256] = "";
    int mode = value_of("its_mode");
    if ((always || mode != seen_its_mode) && callback) {
        snprintf(data, sizeof data, "{\"F1003\":%d}", value_of("state"));
        callback("F1003", "F1003AsynEvent", data, reply, (int)sizeof reply);
    }
    seen_its_mode = mode;
    return 0;
}
