/* Stand-in for the smart engine's super resolution plugin SESuperResolutionPlugin64.dll. No display is upscaled here:
 * the mode set (1 off, 2 on, 100 kept by the addin for "restore") is kept in the device-state file $SE_SR_STATE (default
 * <TMPDIR or /tmp>/Evritra/se-sr-state) and read back; the plugin reports the ability (1) and calls the addin back with
 * each change (the mode as text). Built by standins.targets, mapped by SmartDisplayAddin.dll.config. */
#define STATE_ENV "SE_SR_STATE"
#define STATE_NAME "se-sr-state"
#include "state_file.h"

typedef void (*sr_callback)(const char *data, int len);
typedef void (*sr_log_callback)(const char *log);

static sr_callback changed;
static sr_log_callback logger;

void InitPlugin(void) {}

void RegisterCallback(sr_callback cb) { changed = cb; }

int SWRegisterLogCallback(sr_log_callback cb) { logger = cb; return 0; }

int GetAbility(void) { return 1; }

int GetSRState(void)
{
    int mode = 1;
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%d", &mode) != 1)
            mode = 1;
        fclose(f);
    }
    return mode;
}

void SetSRState(int mode)
{
    char text[16];
    FILE *f = fopen(state_file(), "w");
    if (f) {
        fprintf(f, "%d\n", mode);
        fclose(f);
    }
    if (changed) {
        snprintf(text, sizeof text, "%d", mode);
        changed(text, (int)strlen(text));
    }
}
