/* Stand-in for the panel timing controller SDK TconSDK.dll (no TCON here). It answers as a panel whose colour control
 * (ability bit 0x08) offers gaming/video (0x100), web (0x200) and photo (0x400) gamuts, and keeps the TCON elements the
 * addins use (ability mask, gamut 0-3, display mode 0-7) in the device-state file $TCON_STATE (default
 * <TMPDIR or /tmp>/Evritra/tcon-state); a value out of range is a TCON error (2). Used by SmartColorAddin (049) and
 * SmartPanelAddin (008). */
#define STATE_ENV "TCON_STATE"
#define STATE_NAME "tcon-state"
#include "state_file.h"

typedef unsigned long long u64;
static u64 ability = 0x708, gamut, display = 2;

static void load(void)
{
    u64 v[3];
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%llx %llu %llu", &v[0], &v[1], &v[2]) == 3)
            ability = v[0], gamut = v[1], display = v[2];
        fclose(f);
    }
}

static u64 set(u64 *element, u64 value, u64 max)
{
    load();
    if (value > max)
        return 2;
    *element = value;
    FILE *f = state_create();
    if (!f)
        return 1;
    fprintf(f, "%llx %llu %llu\n", ability, gamut, display);
    return state_commit(f) ? 0 : 1;
}

u64 Init(u64 *abilityOut, int inWhiteList) { load(); *abilityOut = ability; return 0; }
int Uninit(void) { return 1; }
u64 GetGamutType(u64 *type) { load(); *type = gamut; return 0; }
u64 SetGamutType(u64 type) { return set(&gamut, type, 3); }
u64 SetDisplayMode(u64 type) { return set(&display, type, 7); }
