/* Stand-in for the display colour library ACMSDK.dll (Windows' auto colour management and HDR state of the built-in
 * panel; no such panel here). It answers as a white-listed panel that supports auto colour management and has HDR
 * off, and keeps "whitelist ability acm hdr" in the device-state file $ACM_STATE (default
 * <TMPDIR or /tmp>/Evritra/acm-state), where a try may change them. bool is the 4-byte BOOL. Used by 008. */
#define STATE_ENV "ACM_STATE"
#define STATE_NAME "acm-state"
#include "state_file.h"

static int whitelist = 1, ability = 1, acm, hdr;

static void load(void)
{
    int v[4];
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%d %d %d %d", &v[0], &v[1], &v[2], &v[3]) == 4)
            whitelist = v[0], ability = v[1], acm = v[2], hdr = v[3];
        fclose(f);
    }
}

int GetWhiteListStatus(void) { load(); return whitelist; }
int GetAbility(void) { load(); return ability; }
int GetACMStatus(void) { load(); return acm; }
int GetHDRStatus(void) { load(); return hdr; }

int SetACMStatus(int enable)
{
    load();
    if (enable && !ability)
        return 0;
    acm = enable != 0;
    FILE *f = state_create();
    if (!f)
        return 0;
    fprintf(f, "%d %d %d %d\n", whitelist, ability, acm, hdr);
    return state_commit(f);
}
