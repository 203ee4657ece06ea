/* Stand-in for BiosOD.dll, the firmware switch of the panel's overdrive (no such BIOS here). It answers as a panel
 * with overdrive and keeps its state (1 on, 0 off) in the device-state file $BIOS_OD_STATE (default
 * <TMPDIR or /tmp>/Evritra/bios-od-state). Calls before Init fail, as the SDK's do. bool is the 4-byte BOOL. Used by 008. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static int initialised;

static const char *state_file(void)
{
    static char path[1024];
    const char *env = getenv("BIOS_OD_STATE"), *tmp = getenv("TMPDIR");
    if (env && *env)
        return env;
    snprintf(path, sizeof path, "%s/Evritra", tmp && *tmp ? tmp : "/tmp");
    mkdir(path, 0777);
    strcat(path, "/bios-od-state");
    return path;
}

int Init(void) { initialised = 1; return 1; }
int Uninit(void) { int was = initialised; initialised = 0; return was; }

int GetODStatus(int *isOpen)
{
    int open = 0;
    if (!initialised)
        return 0;
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%d", &open) != 1)
            open = 0;
        fclose(f);
    }
    *isOpen = open != 0;
    return 1;
}

int SetODStatus(int isOpen)
{
    char tmp[1100];
    if (!initialised)
        return 0;
    snprintf(tmp, sizeof tmp, "%s.new", state_file());
    FILE *f = fopen(tmp, "w");
    if (!f)
        return 0;
    fprintf(f, "%d\n", isOpen != 0);
    fclose(f);
    return rename(tmp, state_file()) == 0;
}
