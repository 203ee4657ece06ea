/* Stand-in for the few powrprof.dll functions that read the active power scheme (no Windows power manager
 * here). The scheme's display-off timeouts, in seconds, come from the power-state file
 * $TMPDIR/Evritra/power-display-timeout ("<ac> <dc>", /tmp when TMPDIR is unset); without it a read fails
 * with ERROR_FILE_NOT_FOUND and leaves the value as it was. The power mode overlay in force is the GUID in
 * $TMPDIR/Evritra/power-overlay; without it, the empty GUID (balanced, no overlay). Built by native.targets,
 * mapped by dllmap. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static unsigned char active_scheme[16] = { 0xe8, 0x1e, 0x1a, 0x38, 0x4d, 0x3f, 0x4e, 0x4e,
                                           0x80, 0x5f, 0xc7, 0x95, 0x2e, 0xfa, 0xcd, 0x1a };

unsigned int PowerGetActiveScheme(void *root, void **scheme)
{
    *scheme = active_scheme;
    return 0;
}

static unsigned int read_timeout(int dc, unsigned int *value)
{
    const char *tmp = getenv("TMPDIR");
    char path[512];
    unsigned int ac_seconds, dc_seconds;
    snprintf(path, sizeof path, "%s/Evritra/power-display-timeout", tmp && *tmp ? tmp : "/tmp");
    FILE *f = fopen(path, "r");
    if (!f)
        return 2;
    int fields = fscanf(f, "%u %u", &ac_seconds, &dc_seconds);
    fclose(f);
    if (fields != 2)
        return 13; /* ERROR_INVALID_DATA */
    *value = dc ? dc_seconds : ac_seconds;
    return 0;
}

/* The subgroup and setting asked for are always the display-off timeout (the only one read here). */
unsigned int PowerReadACValueIndex(void *root, void *scheme, void *subgroup, void *setting, unsigned int *value)
{
    return read_timeout(0, value);
}

unsigned int PowerReadDCValueIndex(void *root, void *scheme, void *subgroup, void *setting, unsigned int *value)
{
    return read_timeout(1, value);
}

unsigned int PowerGetEffectiveOverlayScheme(unsigned char *overlay)
{
    const char *tmp = getenv("TMPDIR");
    char path[512];
    unsigned int d1, d2, d3, b[8];
    snprintf(path, sizeof path, "%s/Evritra/power-overlay", tmp && *tmp ? tmp : "/tmp");
    memset(overlay, 0, 16);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    int fields = fscanf(f, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3,
                        &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]);
    fclose(f);
    if (fields != 11)
        return 13; /* ERROR_INVALID_DATA */
    memcpy(overlay, &d1, 4); /* the GUID's first three fields are little-endian */
    overlay[4] = d2 & 0xff; overlay[5] = d2 >> 8;
    overlay[6] = d3 & 0xff; overlay[7] = d3 >> 8;
    for (int i = 0; i < 8; i++)
        overlay[8 + i] = (unsigned char)b[i];
    return 0;
}
