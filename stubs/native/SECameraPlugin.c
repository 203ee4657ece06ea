/* Stand-in for the smart engine's camera plugin SECameraPlugin.dll (module F2006: glare reduction F20061, avatar F20062).
 * No camera is driven here: the two states set (set_glare_state / set_avatar_state {"F2006":{"F2006x":N}}) are kept in the
 * device-state file $SE_CAMERA_STATE (default <TMPDIR or /tmp>/Evritra/se-camera-state) and read back by get_camera_state;
 * uninstall_resetsetting puts both back to 0. Built by standins.targets, mapped by SmartDisplayAddin.dll.config. */
#define STATE_ENV "SE_CAMERA_STATE"
#define STATE_NAME "se-camera-state"
#include "state_file.h"
#include "se_plugin.h"

static void load(int state[2])
{
    state[0] = state[1] = 0;
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%d %d", &state[0], &state[1]) != 2)
            state[0] = state[1] = 0;
        fclose(f);
    }
}

static void save(const int state[2])
{
    FILE *f = fopen(state_file(), "w");
    if (f) {
        fprintf(f, "%d %d\n", state[0], state[1]);
        fclose(f);
    }
}

/* The number after "<key>": in the parameter; -1 when it is not there. */
static int value_of(const char *data, const char *key)
{
    const char *p = data ? strstr(data, key) : NULL;
    p = p ? strchr(p + strlen(key), ':') : NULL;
    return p ? atoi(p + 1) : -1;
}

/* Replies are allocated here and released by se_plugin_delete. */
int se_plugin_action(const char *action, const char *data, char **response)
{
    int state[2], v, ret = 0;
    char *r = malloc(256);
    load(state);
    if (strcmp(action, "ability") == 0) {
        snprintf(r, 256, "{\"ability\":1,\"grey\":0,\"id\":\"F2006\",\"item\":{\"F20061\":1,\"F20062\":1},\"plugin\":\"SECameraPlugin\"}");
    } else if (strcmp(action, "set_glare_state") == 0 && (v = value_of(data, "\"F20061\"")) >= 0) {
        state[0] = v;
    } else if (strcmp(action, "set_avatar_state") == 0 && (v = value_of(data, "\"F20062\"")) >= 0) {
        state[1] = v;
    } else if (strncmp(action, "uninstall_reset", 15) == 0) {
        state[0] = state[1] = 0;
    } else if (strcmp(action, "get_camera_state") != 0) {
        ret = 2; /* not an action of this plugin, or a parameter it can't read */
    }
    save(state);
    if (ret == 0 && strcmp(action, "ability") != 0)
        snprintf(r, 256, "{\"error_code\":0,\"F2006\":{\"F20061\":%d,\"F20062\":%d}}", state[0], state[1]);
    else if (ret != 0)
        snprintf(r, 256, "{\"error_code\":%d}", ret);
    *response = r;
    return ret;
}
