/* Stand-in for the smart engine's adaptive refresh rate plugin SEAdaptiveRefreshRatePlugin.dll (module F2004), which
 * switches the panel's refresh rate policy. No panel is driven here: the policy value set (set_arr {"F2004":{"F2004":N}})
 * is kept in the device-state file $SE_ARR_STATE (default <TMPDIR or /tmp>/Evritra/se-arr-state) and read back by get_arr;
 * uninstall_resetsetting puts back 0. Built by standins.targets, mapped by SmartDisplayAddin.dll.config. */
#define STATE_ENV "SE_ARR_STATE"
#define STATE_NAME "se-arr-state"
#include "state_file.h"
#include "se_plugin.h"

static int load(void)
{
    int value = 0;
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%d", &value) != 1)
            value = 0;
        fclose(f);
    }
    return value;
}

static void save(int value)
{
    FILE *f = fopen(state_file(), "w");
    if (f) {
        fprintf(f, "%d\n", value);
        fclose(f);
    }
}

static char *reply(const char *format, int value)
{
    char *r = malloc(256);
    snprintf(r, 256, format, value);
    return r;
}

/* Replies are allocated here and released by se_plugin_delete. */
int se_plugin_action(const char *action, const char *data, char **response)
{
    *response = NULL;
    if (strcmp(action, "ability") == 0) {
        *response = reply("{\"ability\":%d,\"id\":\"F2004\",\"items\":{\"F2004\":1},\"plugin\":\"adaptiverereshrate\"}", 1);
    } else if (strcmp(action, "get_arr") == 0) {
        *response = reply("{\"error_code\":0,\"F2004\":{\"F2004\":%d}}", load());
    } else if (strcmp(action, "set_arr") == 0) {
        /* The value is the number after the inner "F2004": key. */
        const char *key = data ? strstr(data, "\"F2004\"") : NULL;
        key = key ? strstr(key + 7, "\"F2004\"") : NULL;
        const char *colon = key ? strchr(key + 7, ':') : NULL;
        if (!colon) {
            *response = reply("{\"error_code\":%d}", 1);
            return 1;
        }
        save(atoi(colon + 1));
        *response = reply("{\"error_code\":%d}", 0);
    } else if (strncmp(action, "uninstall_reset", 15) == 0) {
        save(0);
        *response = reply("{\"error_code\":%d}", 0);
    } else {
        *response = reply("{\"error_code\":%d}", 2);
        return 2;
    }
    return 0;
}
