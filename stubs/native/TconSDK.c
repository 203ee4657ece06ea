/* Stand-in for the panel timing controller SDK TconSDK.dll (no TCON here). It answers as a panel whose colour control
 * (ability bit 0x08) offers gaming/video (0x100), web (0x200) and photo (0x400) gamuts, and keeps the TCON elements
 * (ability mask, gamut 0-3, dynamic OD 0-5, shadow boost 0-4, BeyondVision, display mode) in the device-state file
 * $TCON_STATE (default <TMPDIR or /tmp>/Evritra/tcon-state); a value out of range is a TCON error (2). bool is the
 * 4-byte BOOL of the P/Invoke default. Used by SmartColorAddin (049) and SmartPanelAddin (008). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef unsigned long long u64;
static u64 ability = 0x708, gamut, od, shadow, beyond, display = 2;

static const char *state_file(void)
{
    static char path[1024];
    const char *env = getenv("TCON_STATE"), *tmp = getenv("TMPDIR");
    if (env && *env)
        return env;
    snprintf(path, sizeof path, "%s/Evritra", tmp && *tmp ? tmp : "/tmp");
    mkdir(path, 0777);
    strcat(path, "/tcon-state");
    return path;
}

static void load(void)
{
    u64 v[6];
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%llx %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5]) == 6)
            ability = v[0], gamut = v[1], od = v[2], shadow = v[3], beyond = v[4], display = v[5];
        fclose(f);
    }
}

static u64 set(u64 *element, u64 value, u64 max)
{
    load();
    if (value > max)
        return 2;
    *element = value;
    char tmp[1100];
    snprintf(tmp, sizeof tmp, "%s.new", state_file());
    FILE *f = fopen(tmp, "w");
    if (!f)
        return 1;
    fprintf(f, "%llx %llu %llu %llu %llu %llu\n", ability, gamut, od, shadow, beyond, display);
    fclose(f);
    return rename(tmp, state_file()) == 0 ? 0 : 1;
}

static u64 get(u64 *out, const u64 *element)
{
    load();
    *out = *element;
    return 0;
}

u64 Init(u64 *abilityOut, int inWhiteList) { load(); *abilityOut = ability; return 0; }
int Uninit(void) { return 1; }
u64 GetDynamicOD(u64 *lvl) { return get(lvl, &od); }
u64 SetDynamicOD(u64 lvl) { return set(&od, lvl, 5); }
u64 GetGamutType(u64 *type) { return get(type, &gamut); }
u64 SetGamutType(u64 type) { return set(&gamut, type, 3); }
u64 GetShadowBoost(u64 *lvl) { return get(lvl, &shadow); }
u64 SetShadowBoost(u64 lvl) { return set(&shadow, lvl, 4); }
u64 GetBeyondVision(int *state) { load(); *state = beyond != 0; return 0; }
u64 SetBeyondVision(int state) { return set(&beyond, state != 0, 1); }
u64 GetDisplayMode(u64 *type) { return get(type, &display); }
u64 SetDisplayMode(u64 type) { return set(&display, type, 7); }
