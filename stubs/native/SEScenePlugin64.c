/* Stand-in for the scene engine plugin SEScenePlugin64.dll (module F0900), which recognises what the user is doing and
 * hands each scene's feature settings to the scenario addin. No recogniser runs here: the scene is the one set
 * (set_mode_*), or, in smart mode, the one an automation_test payload {"stype":N} names. The state (chgtype 2 smart /
 * 1 manual, stype, recognition on/off, resetenable) is kept in the device-state file $SE_SCENE_STATE (default
 * <TMPDIR or /tmp>/Evritra/se-scene-state). Each scene change calls the addin back with F0006/scene_state and
 * EVENT/dispatcher, whose profile lists the scene's settings as plugins/SEScenePlugin/scenes.txt beside this library
 * names them (lines "<stype> <moduleid>=<value> ..."). As the engine, it records the mode under HKCU ...\F0900 at its start
 * and on each change (scene_mode 2 smart, else the scene set; scene_predict the scene recognised in smart mode).
 * Built by standins.targets, mapped by SmartScenarioAddin.dll.config. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#define STATE_ENV "SE_SCENE_STATE"
#define STATE_NAME "se-scene-state"
#include "state_file.h"
static void start(void);
#define SE_PLUGIN_START start()
#include "se_plugin.h"

static int chgtype = 2, stype = 3, recog = 1, resetenable = 0;

/* The addin calls the engine from more than one thread (a request's mode switch while the previous switch's dispatch
 * task reads the scene status): one action at a time, or the file a concurrent load reads overwrites the state an
 * action is changing. Recursive, since a callback may ask the engine again. */
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

static void load(void)
{
    int c, s, r, e;
    FILE *f = fopen(state_file(), "r");
    if (f) {
        if (fscanf(f, "%d %d %d %d", &c, &s, &r, &e) == 4)
            chgtype = c, stype = s, recog = r, resetenable = e;
        fclose(f);
    }
}

static void save(void)
{
    FILE *f = state_create();
    if (f) {
        fprintf(f, "%d %d %d %d\n", chgtype, stype, recog, resetenable);
        state_commit(f);
    }
}

/* {"reset":"R","profile":[{"moduleid":"M","value":"V"},...]} for the current scene, from scenes.txt. */
static void dispatch(int reset)
{
    char out[4096], line[1024], path[1024];
    Dl_info info;
    int n = snprintf(out, sizeof out, "{\"reset\":\"%d\",\"profile\":[", reset), first = 1;
    if (dladdr((void *)dispatch, &info) && info.dli_fname) {
        snprintf(path, sizeof path, "%s", info.dli_fname);
        char *slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "plugins/SEScenePlugin/scenes.txt");
        FILE *f = fopen(path, "r");
        while (f && fgets(line, sizeof line, f)) {
            char *tok = strtok(line, " \t\r\n");
            if (!tok || atoi(tok) != stype)
                continue;
            while ((tok = strtok(NULL, " \t\r\n")) != NULL) {
                char *eq = strchr(tok, '=');
                if (!eq)
                    continue;
                *eq = 0;
                n += snprintf(out + n, sizeof out - n, "%s{\"moduleid\":\"%s\",\"value\":\"%s\"}", first ? "" : ",", tok, eq + 1);
                first = 0;
            }
        }
        if (f)
            fclose(f);
    }
    snprintf(out + n, sizeof out - n, "]}");
    if (callback)
        callback("EVENT", "dispatcher", out, NULL, 0);
}

/* Under Mono the registry is files that each process reads once per key and keeps in memory, so a value is written
 * through the registry of the process that loaded this library (Microsoft.Win32.Registry.SetValue, in the application
 * domain of the calling thread); elsewhere nothing. */
typedef void *(*mono_fn)();

static mono_fn mono(const char *name)
{
    return (mono_fn)dlsym(RTLD_DEFAULT, name);
}

static void set_value(const char *name, int value)
{
    void *exc = NULL, *domain, *registry, *set;
    if (!mono("mono_domain_get") || !(domain = mono("mono_domain_get")()))
        return; /* not under Mono, or not on one of its threads */
    registry = mono("mono_class_from_name")(mono("mono_get_corlib")(), "Microsoft.Win32", "Registry");
    set = registry ? mono("mono_class_get_method_from_name")(registry, "SetValue", 3) : NULL;
    void *args[3] = { mono("mono_string_new")(domain, "HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\SmartEngine\\modules\\F0900"),
                      mono("mono_string_new")(domain, name), mono("mono_value_box")(domain, mono("mono_get_int32_class")(), &value) };
    if (set)
        mono("mono_runtime_invoke")(set, NULL, args, &exc);
}

static void record_mode(void)
{
    set_value("scene_mode", chgtype == 2 ? 2 : stype);
    if (chgtype == 2)
        set_value("scene_predict", stype);
}

static void scene_changed(void)
{
    char data[128];
    resetenable = 0;
    save();
    record_mode();
    snprintf(data, sizeof data, "{\"chgtype\":%d,\"stype\":%d}", chgtype, stype);
    if (callback)
        callback("F0006", "scene_state", data, NULL, 0);
    dispatch(0);
}

/* At the engine's start (se_plugin_init): the mode recorded. */
static void start(void)
{
    load();
    record_mode();
}

int se_plugin_action(const char *action, const char *data, char **response)
{
    static const char *modes[] = { "set_mode_work", "set_mode_study", "set_mode_game", "set_mode_video", NULL,
                                   "set_mode_meeting", "set_mode_dcc" };
    char out[256];
    pthread_mutex_lock(&lock);
    load();
    out[0] = 0;
    for (int i = 0; i < 7; i++) {
        if (modes[i] && strcmp(action, modes[i]) == 0) {
            chgtype = 1, stype = i + 3;
            scene_changed();
        }
    }
    if (strcmp(action, "set_mode_smart") == 0) {
        chgtype = 2;
        scene_changed();
    } else if (strcmp(action, "automation_test") == 0) {
        const char *s = data ? strstr(data, "\"stype\"") : NULL;
        if (s && chgtype == 2 && recog) {
            stype = atoi(strchr(s, ':') + 1);
            scene_changed();
        }
    } else if (strcmp(action, "recog_pause") == 0 || strcmp(action, "recog_restore") == 0) {
        recog = action[6] == 'r';
        save();
    } else if (strcmp(action, "manual_modify") == 0 || strcmp(action, "auto_modify") == 0) {
        resetenable = 1;
        save();
    } else if (strcmp(action, "manual_reset") == 0 || strcmp(action, "auto_reset") == 0) {
        resetenable = 0;
        save();
        dispatch(1);
    } else if (strcmp(action, "uninstall_resetsetting") == 0) {
        chgtype = 2, stype = 3, recog = 1, resetenable = 0;
        remove(state_file());
        record_mode();
    }
    if (strcmp(action, "ability") == 0)
        snprintf(out, sizeof out, "{\"items\":{\"chgtype\":%d,\"stype\":%d}}", chgtype, stype);
    else if (strcmp(action, "get_scene_status") == 0 || strncmp(action, "set_mode_", 9) == 0 || strcmp(action, "automation_test") == 0)
        snprintf(out, sizeof out, "{\"chgtype\":%d,\"stype\":%d,\"recog\":%d,\"resetenable\":\"%d\"}", chgtype, stype, recog, resetenable);
    pthread_mutex_unlock(&lock);
    *response = strcpy(malloc(strlen(out) + 1), out);
    return 0;
}
