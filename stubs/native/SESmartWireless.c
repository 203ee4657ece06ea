/* Stand-in for the smart engine's wireless plugin SESmartWireless.dll (module F3001: Wi-Fi auto recovery, 5G AP switch,
 * Wi-Fi boost, per-app boost). No Wi-Fi card is driven here. The switches (auto recovery F3001, AP switch F30014, boost
 * F30015, auto boost F30016; 1 off, 2 on) and the recovery state are kept in the device-state file $SE_WIRELESS_STATE
 * (default <TMPDIR or /tmp>/Evritra/se-wireless-state); the boosted apps (set_boostapp objects, one a line) in that path
 * plus ".apps", the auto-boost list in ".wab", and the Windows apps and Wi-Fi networks it reports are read from ".winapps"
 * and ".wifilist" (JSON arrays; [] when absent); the game tool started is named in ".started". se_plugin_action
 * strings are UTF-16 (the addin's CharSet.Unicode); getters return 0 on success, setters 1, as the addin reads them.
 * Built by standins.targets, mapped by SmartDisplayAddin.dll.config. */
#include <stdint.h>
#define STATE_ENV "SE_WIRELESS_STATE"
#define STATE_NAME "se-wireless-state"
#include "state_file.h"

typedef void (*sw_callback)(int type, int value);
typedef void (*sw_log_callback)(const char *log);
typedef int (*se_callback)(const uint16_t *module, const uint16_t *action, const uint16_t *data, uint16_t **response, int len);

static sw_callback changed;
static sw_log_callback logger;
static se_callback plugin_callback;
/* auto recovery, recovery status, repair count, AP switch, boost, auto boost */
static int state[6] = { 1, 0, 0, 1, 1, 1 };

/* The state file's path with the suffix given. */
static const char *state_path(const char *suffix)
{
    static char path[1100];
    snprintf(path, sizeof path, "%s%s", state_file(), suffix);
    return path;
}

static void load(void)
{
    FILE *f = fopen(state_file(), "r");
    if (f) {
        int s[6];
        if (fscanf(f, "%d %d %d %d %d %d", &s[0], &s[1], &s[2], &s[3], &s[4], &s[5]) == 6)
            memcpy(state, s, sizeof s);
        fclose(f);
    }
}

static void save(void)
{
    FILE *f = fopen(state_file(), "w");
    if (f) {
        fprintf(f, "%d %d %d %d %d %d\n", state[0], state[1], state[2], state[3], state[4], state[5]);
        fclose(f);
    }
}

static char *read_all(const char *suffix)
{
    FILE *f = fopen(state_path(suffix), "r");
    char *text = calloc(1, 1);
    size_t n = 0;
    if (f) {
        char buf[4096];
        size_t r;
        while ((r = fread(buf, 1, sizeof buf, f)) > 0) {
            text = realloc(text, n + r + 1);
            memcpy(text + n, buf, r);
            n += r;
            text[n] = 0;
        }
        fclose(f);
    }
    return text;
}

static void write_all(const char *suffix, const char *text)
{
    FILE *f = fopen(state_path(suffix), "w");
    if (f) {
        fputs(text, f);
        fclose(f);
    }
}

/* The lines of a file (one JSON object each) as a JSON array. */
static char *lines_as_array(const char *suffix)
{
    char *text = read_all(suffix), *out = malloc(strlen(text) * 1 + 3), *o = out;
    *o++ = '[';
    for (char *line = strtok(text, "\n"); line; line = strtok(NULL, "\n")) {
        if (o > out + 1)
            *o++ = ',';
        o += sprintf(o, "%s", line);
    }
    strcpy(o, "]");
    free(text);
    return out;
}

static char *array_file(const char *suffix)
{
    char *text = read_all(suffix);
    if (!*text) {
        free(text);
        return strdup("[]");
    }
    return text;
}

static char *narrow(const uint16_t *w)
{
    size_t n = 0;
    while (w && w[n])
        n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = w[i];
        if (c < 0x80)
            *o++ = (char)c;
        else if (c < 0x800)
            *o++ = (char)(0xC0 | c >> 6), *o++ = (char)(0x80 | (c & 0x3F));
        else
            *o++ = (char)(0xE0 | c >> 12), *o++ = (char)(0x80 | (c >> 6 & 0x3F)), *o++ = (char)(0x80 | (c & 0x3F));
    }
    *o = 0;
    return s;
}

static uint16_t *widen(const char *s)
{
    const unsigned char *b = (const unsigned char *)s;
    uint16_t *w = malloc((strlen(s) + 1) * sizeof *w), *o = w;
    while (*b) {
        if (*b < 0x80)
            *o++ = *b++;
        else if ((*b & 0xE0) == 0xC0 && b[1])
            *o++ = (uint16_t)((b[0] & 0x1F) << 6 | (b[1] & 0x3F)), b += 2;
        else if (b[1] && b[2])
            *o++ = (uint16_t)((b[0] & 0x0F) << 12 | (b[1] & 0x3F) << 6 | (b[2] & 0x3F)), b += 3;
        else
            b++;
    }
    *o = 0;
    return w;
}

/* The number set for key in a {"F3001":{"<key>":N}} parameter; -1 when it is not there. */
static int value_of(const char *param, const char *key)
{
    char quoted[32];
    snprintf(quoted, sizeof quoted, "\"%s\"", key);
    const char *p = strstr(param, "{");
    p = p ? strstr(p + 1, quoted) : NULL;
    p = p ? strchr(p + strlen(quoted), ':') : NULL;
    return p ? atoi(p + 1) : -1;
}

/* The "name" of a boost app object, written into name. */
static void name_of(const char *object, char *name, size_t size)
{
    const char *p = strstr(object, "\"name\"");
    p = p ? strchr(p + 6, '"') : NULL;
    const char *end = p ? strchr(p + 1, '"') : NULL;
    snprintf(name, size, "%.*s", end ? (int)(end - p - 1) : 0, end ? p + 1 : "");
}

/* Adds the app object (or replaces the one of the same name); an object with "isAdded":false removes it. */
static void set_boost_app(const char *param)
{
    char name[512], other[512], *compact = malloc(strlen(param) + 1), *c = compact;
    for (const char *p = param; *p; p++)
        if (*p != '\n' && *p != '\r')
            *c++ = *p;
    *c = 0;
    name_of(compact, name, sizeof name);
    char *text = read_all(".apps"), *out = calloc(1, strlen(text) + strlen(compact) + 2);
    for (char *line = strtok(text, "\n"); line; line = strtok(NULL, "\n")) {
        name_of(line, other, sizeof other);
        if (strcmp(name, other) != 0)
            strcat(strcat(out, line), "\n");
    }
    char *added = strstr(compact, "\"isAdded\"");
    const char *v = added ? strchr(added, ':') : NULL;
    while (v && (*v == ':' || *v == ' '))
        v++;
    if (!(v && strncmp(v, "false", 5) == 0))
        strcat(strcat(out, compact), "\n");
    write_all(".apps", out);
    free(text), free(out), free(compact);
}

int SWRegisterCallback(sw_callback cb) { changed = cb; return 0; }
int SWRegisterLogCallback(sw_log_callback cb) { logger = cb; return 0; }

int SWGetRepairStatus(int *status, int *count)
{
    load();
    *status = state[1];
    *count = state[2];
    return 0;
}

int SWSetAutoRepair(int status)
{
    load();
    state[0] = status ? 2 : 1;
    save();
    return 0;
}

/* Ends a recovery that was left running. */
int SWUnlock(void)
{
    load();
    state[1] = 0;
    save();
    return 0;
}

/* A diagnose-and-fix run: counted. */
int SWStartManualRepair(void)
{
    load();
    state[2]++;
    state[1] = 0;
    save();
    return 0;
}

int SWUnDoRepair(int step, int value)
{
    load();
    if (state[2] > 0)
        state[2]--;
    save();
    return 0;
}

/* No game tool runs here: the path asked is written to the state file's path plus ".started". */
int StartExe(const char *path)
{
    write_all(".started", path);
    return 0;
}

int se_plugin_init(const char *module, se_callback cb)
{
    plugin_callback = cb;
    return 0;
}

int se_plugin_action(const uint16_t *waction, const uint16_t *wparam, uint16_t **wresponse)
{
    char *action = narrow(waction), *param = narrow(wparam), *reply = NULL;
    int ret = 0, v;
    load();
    if (strcmp(action, "get_wl") == 0 || strcmp(action, "get_wab") == 0) {
        reply = malloc(128);
        snprintf(reply, 128, "{\"F3001\":%d,\"F30014\":%d,\"F30015\":%d,\"F30016\":%d}", state[0], state[3], state[4], state[5]);
    } else if (strcmp(action, "set_wl") == 0 && (v = value_of(param, "F3001")) >= 0) {
        state[0] = v ? 2 : 1, ret = 1;
    } else if (strcmp(action, "set_ap") == 0 && (v = value_of(param, "F30014")) >= 0) {
        state[3] = v, ret = 1;
    } else if (strcmp(action, "set_wb") == 0 && (v = value_of(param, "F30015")) >= 0) {
        state[4] = v, ret = 1;
    } else if (strcmp(action, "set_wab") == 0 && (v = value_of(param, "F30016")) >= 0) {
        state[5] = v, ret = 1;
    } else if (strcmp(action, "get_boostability") == 0) {
        reply = strdup("{\"F30015\":1,\"F30016\":1}");
    } else if (strcmp(action, "get_boostapplist") == 0) {
        reply = lines_as_array(".apps");
    } else if (strcmp(action, "set_boostapp") == 0 && strchr(param, '{')) {
        set_boost_app(param), ret = 1;
    } else if (strcmp(action, "get_winapplist") == 0) {
        reply = array_file(".winapps");
    } else if (strcmp(action, "get_wifilist") == 0) {
        reply = array_file(".wifilist");
    } else if (strcmp(action, "get_wab_applist") == 0) {
        reply = array_file(".wab");
    } else if (strcmp(action, "set_wab_applist") == 0) {
        write_all(".wab", param), ret = 1;
    } else if (strcmp(action, "clear_wab_applist") == 0) {
        write_all(".wab", "[]"), ret = 1;
    } else if (strcmp(action, "connect_best_ap") == 0) {
        ret = 0;
    } else {
        ret = 2; /* not an action of this plugin, or a parameter it can't read */
    }
    save();
    /* Always a new reply (empty when there is none): the caller's marshaller releases the one it gets back. */
    *wresponse = widen(reply ? reply : "");
    free(reply);
    if (logger) {
        char line[256];
        snprintf(line, sizeof line, "se_plugin_action %s -> %d", action, ret);
        logger(line);
    }
    free(action), free(param);
    return ret;
}
