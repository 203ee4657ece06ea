/* Stand-in for the smart attention plugin SEAttentionPlugin64.dll (module F4010), which dims the screen when the
 * user looks away, after a delay. No presence sensor here, so it never raises AttentionEvent; it keeps
 * "status delay available" (status "1" off, "2" on; delay 5-60 s) in the device-state file $SE_ATTENTION_STATE
 * (default <TMPDIR or /tmp>/Evritra/se-attention-state) and answers get_attention, set_attention_status
 * ({"Steps":{"Status":N}}) and set_attention_delay ({"Steps":{"Delay":N}}) with {"cmd","status","delay","available"}.
 * Built by standins.targets, mapped by SmartPanelAddin.dll.config. */
#define STATE_ENV "SE_ATTENTION_STATE"
#define STATE_NAME "se-attention-state"
#include "state_file.h"
#include "se_plugin.h"

static int status = 1, delay = 10, available = 1;

static void load(void)
{
    int v[3];
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%d %d %d", &v[0], &v[1], &v[2]) == 3)
            status = v[0], delay = v[1], available = v[2];
        fclose(f);
    }
}

static void save(void)
{
    FILE *f = state_create();
    if (f) {
        fprintf(f, "%d %d %d\n", status, delay, available);
        state_commit(f);
    }
}

/* The number after "name": in data, or -1. */
static int field(const char *data, const char *name)
{
    const char *at = data ? strstr(data, name) : NULL;
    const char *colon = at ? strchr(at, ':') : NULL;
    return colon ? atoi(colon + 1) : -1;
}

int se_plugin_action(const char *action, const char *data, char **response)
{
    char out[256];
    int result = 0, value;
    load();
    if (strcmp(action, "set_attention_status") == 0) {
        value = field(data, "\"Status\"");
        if (value == 1 || value == 2)
            status = value, save();
        else
            result = 1;
    } else if (strcmp(action, "set_attention_delay") == 0) {
        value = field(data, "\"Delay\"");
        if (value >= 5 && value <= 60)
            delay = value, save();
        else
            result = 1;
    }
    snprintf(out, sizeof out, "{\"cmd\":\"%s\",\"status\":\"%d\",\"delay\":\"%d\",\"available\":\"%d\"}", action, status, delay, available);
    *response = strcpy(malloc(strlen(out) + 1), out);
    return result;
}
