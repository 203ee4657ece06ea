/* Stand-in for BiosOD.dll, the firmware switch of the panel's overdrive (no such BIOS here). It answers as a panel
 * with overdrive and keeps its state (1 on, 0 off) in the device-state file $BIOS_OD_STATE (default
 * <TMPDIR or /tmp>/Evritra/bios-od-state). Calls before Init fail, as the SDK's do. bool is the 4-byte BOOL. Used by 008. */
#define STATE_ENV "BIOS_OD_STATE"
#define STATE_NAME "bios-od-state"
#include "state_file.h"

static int initialised;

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
    if (!initialised)
        return 0;
    FILE *f = state_create();
    if (!f)
        return 0;
    fprintf(f, "%d\n", isOpen != 0);
    return state_commit(f);
}
