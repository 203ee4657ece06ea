/* Stand-in for the smart engine's adaptive display plugin SEAdaptiveDisplay.dll (036's SmartAutoBrightnessAgent). No
 * panel or light sensor is here: what the panel offers, "adaptive-display auto-brightness colour-temperature" (1 each
 * feature it has, 0 not), is read from the device-state file $SE_AD_STATE (default <TMPDIR or /tmp>/Evritra/
 * se-adaptivedisplay-state); without the file the panel has all three. No ambient light changes, so the registered
 * callback is never called. Built by standins.targets, mapped by SmartDisplayAddin.dll.config. */
#define STATE_ENV "SE_AD_STATE"
#define STATE_NAME "se-adaptivedisplay-state"
#include "state_file.h"

typedef void (*ad_callback)(const char *data, int len);

static int ability(int which)
{
    int v[3] = { 1, 1, 1 };
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%d %d %d", &v[0], &v[1], &v[2]) != 3)
            v[0] = v[1] = v[2] = 1;
        fclose(f);
    }
    return v[which];
}

void InitPlugin(void) {}
void RegisterCallback(ad_callback cb) {}
int GetAbility(void) { return ability(0); }
int GetAutoBrightnessAbility(void) { return ability(1); }
int GetColorTempAbility(void) { return ability(2); }
