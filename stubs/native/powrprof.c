/* Stand-in for the few powrprof.dll functions that read the active power scheme (no Windows power manager
 * here). The scheme's display-off timeouts, in seconds, come from the power-state file
 * $TMPDIR/Evritra/power-display-timeout ("<ac> <dc>", /tmp when TMPDIR is unset); without it a read fails
 * with ERROR_FILE_NOT_FOUND and leaves the value as it was. Built by native.targets, mapped by dllmap. */
#include <stdio.h>
#include <stdlib.h>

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
