/*
 * Stand-in for GestureInner.dll, the gesture and privacy (fusion) device interface, which is absent here.
 * It answers the GI_* and PP_* exports 015's SmartGestureWrapper binds, over one device-state file of
 * "key=value" lines ($GESTURE_STATE_FILE, else /tmp/GestureInner.state; made with the defaults below when
 * missing): abilities (pad_cap, panel_cap, tof_cap, pp_ability), each gesture setting (setting.<type>),
 * the privacy states (fusion_active, privacy_alert, snooze, private_login) and the camera shutter (cv_shutter).
 * A watcher thread calls the registered callbacks when the file changes: the shutter callback with the new
 * cv_shutter, the privacy-alert callback when alert_count grows, the metrics callback with a new gesture.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MAX_KEYS 64
#define ERROR_INVALID_HANDLE 6

static const char *defaults[] = {
    "pad_cap=1", "panel_cap=1", "tof_cap=0", "setting.0=1", "setting.1=1", "setting.2=0", "listening=0",
    "pp_ability=1", "fusion_active=0", "privacy_alert=1", "snooze=0", "private_login=0", "cv_shutter=0",
    "alert_count=0", "gesture=0",
};

static char keys[MAX_KEYS][64], values[MAX_KEYS][128];
static int count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *state_path(void)
{
    const char *path = getenv("GESTURE_STATE_FILE");
    return path && *path ? path : "/tmp/GestureInner.state";
}

static void put(const char *key, const char *value)
{
    int i;
    for (i = 0; i < count && strcmp(keys[i], key); i++)
        ;
    if (i == MAX_KEYS)
        return;
    if (i == count)
        snprintf(keys[count++], sizeof keys[0], "%s", key);
    snprintf(values[i], sizeof values[0], "%s", value);
}

static const char *get(const char *key)
{
    for (int i = 0; i < count; i++)
        if (!strcmp(keys[i], key))
            return values[i];
    return NULL;
}

static void save(void)
{
    FILE *f = fopen(state_path(), "w");
    if (!f)
        return;
    for (int i = 0; i < count; i++)
        fprintf(f, "%s=%s\n", keys[i], values[i]);
    fclose(f);
}

static void parse_line(const char *line)
{
    char key[64], value[128];
    if (sscanf(line, "%63[^=]=%127[^\n]", key, value) == 2)
        put(key, value);
}

static void load(void)
{
    char line[256];
    FILE *f = fopen(state_path(), "r");
    count = 0;
    if (!f) {
        for (size_t i = 0; i < sizeof defaults / sizeof *defaults; i++)
            parse_line(defaults[i]);
        save();
        return;
    }
    while (fgets(line, sizeof line, f))
        parse_line(line);
    fclose(f);
}

static long read_value(void *handle, const char *key, unsigned int *out)
{
    if (!handle)
        return ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    load();
    const char *value = get(key);
    *out = value ? (unsigned int)strtoul(value, NULL, 10) : 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

static long write_value(void *handle, const char *key, unsigned int value)
{
    char text[16];
    if (!handle)
        return ERROR_INVALID_HANDLE;
    snprintf(text, sizeof text, "%u", value);
    pthread_mutex_lock(&lock);
    load();
    put(key, text);
    save();
    pthread_mutex_unlock(&lock);
    return 0;
}


static unsigned int value_of(const char *key)
{
    unsigned int value;
    read_value((void *)1, key, &value);
    return value;
}

static int set(const char *key, int value)
{
    return (int)write_value((void *)1, key, (unsigned int)value);
}

typedef void (*metrics_callback)(int type);
typedef void (*alert_callback)(void);
typedef void (*shutter_callback)(int status);
static metrics_callback on_metrics;
static alert_callback on_alert;
static shutter_callback on_shutter;
static volatile int shutter_active;
static pthread_t watcher;
static int watching;

static void *watch(void *unused)
{
    struct timespec pause = {0, 100 * 1000 * 1000};
    unsigned int shutter = value_of("cv_shutter"), alerts = value_of("alert_count"), gesture = value_of("gesture");
    for (;;) {
        nanosleep(&pause, NULL);
        unsigned int s = value_of("cv_shutter"), a = value_of("alert_count"), g = value_of("gesture");
        if (s != shutter && shutter_active && on_shutter)
            on_shutter((int)s);
        if (a != alerts && on_alert)
            on_alert();
        if (g != gesture && on_metrics && value_of("listening"))
            on_metrics((int)g);
        shutter = s, alerts = a, gesture = g;
    }
    return NULL;
}

static void start_watch(void)
{
    if (!watching && pthread_create(&watcher, NULL, watch, NULL) == 0) {
        pthread_detach(watcher);
        watching = 1;
    }
}

int GI_RegistCallBack(metrics_callback cb) { on_metrics = cb; start_watch(); return 0; }
int GI_StartListen(void) { return set("listening", 1); }
int GI_CloseListen(void) { return set("listening", 0); }

int GI_SettingControl(int type, int val)
{
    char key[32];
    snprintf(key, sizeof key, "setting.%d", type);
    return set(key, val);
}

int GI_GetTouchAbility(int *pad, int *panel)
{
    *pad = (int)value_of("pad_cap");
    *panel = (int)value_of("panel_cap");
    return 0;
}

int GI_GetTofAbility(int *tof) { *tof = (int)value_of("tof_cap"); return 0; }
void GI_UninitTof(void) {}

int PP_RegistPrivacyAlertCallBack(alert_callback cb) { on_alert = cb; start_watch(); return 0; }
int PP_RegistCVShutterCallBack(shutter_callback cb) { on_shutter = cb; start_watch(); return 0; }
int PP_ActivateCVShutterCallback(void) { shutter_active = 1; return 0; }
int PP_DeactivateCVShutterCallback(void) { shutter_active = 0; return 0; }
int PP_InitializeAndGetPrivacyProtectionAbility(int *ability) { *ability = (int)value_of("pp_ability"); return 0; }
int PP_GetPrivacyProtectionAbility(int *ability) { *ability = (int)value_of("pp_ability"); return 0; }

int PP_GetAntiPeepingStatus(int *privacy_alert, int *snooze, int *screen_blur)
{
    /* The alert acts as a pop-up window (1) or a screen blur (2); see PRIVACY_ALERT_LABEL. */
    unsigned int alert = value_of("privacy_alert");
    *privacy_alert = (alert & 1) ? 1 : 0;
    *screen_blur = (alert & 2) ? 1 : 0;
    *snooze = (int)value_of("snooze");
    return 0;
}

int PP_SetAntiPeepingFusionActive(int value) { return set("fusion_active", value); }
int PP_SetPrivacyAlertStatus(int status) { return set("privacy_alert", status); }
int PP_SetPrivacyAlertSnooze(int value) { return set("snooze", value); }
int PP_SetPrivateLoginStatus(int value) { return set("private_login", value); }
int PP_GetCVShutterStatus(void) { return (int)value_of("cv_shutter"); }
int PP_UninitPrivacyProtectionFusion(void) { shutter_active = 0; return 0; }
