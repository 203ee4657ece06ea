/*
 * Stand-in for GestureInner.dll, the gesture and privacy (fusion) device interface, which is absent here.
 * It answers the GI_* and PP_* exports 015's SmartGestureWrapper calls, over one device-state file of
 * "key=value" lines ($GESTURE_STATE_FILE, else <TMPDIR or /tmp>/Evritra/gesture-state; made with the defaults
 * below when missing; state_keys.h): abilities (pad_cap, panel_cap, tof_cap, pp_ability), each gesture setting
 * (setting.<type>), the privacy states (fusion_active, privacy_alert, snooze, private_login) and the camera shutter
 * (cv_shutter).
 * A watcher thread calls the registered callbacks when the file changes: the shutter callback with the new
 * cv_shutter, the privacy-alert callback when alert_count grows, the metrics callback with a new gesture.
 */
#include <time.h>

#define MAX_KEYS 64
#define STATE_ENV "GESTURE_STATE_FILE"
#define STATE_NAME "gesture-state"

static const char *defaults[] = {
    "pad_cap=1", "panel_cap=1", "tof_cap=0", "setting.0=1", "setting.1=1", "setting.2=0", "listening=0",
    "pp_ability=1", "fusion_active=0", "privacy_alert=1", "snooze=0", "private_login=0", "cv_shutter=0",
    "alert_count=0", "gesture=0",
};

#include "state_keys.h"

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

int PP_SetAntiPeepingFusionActive(int value) { return set("fusion_active", value); }
int PP_SetPrivacyAlertStatus(int status) { return set("privacy_alert", status); }
int PP_SetPrivacyAlertSnooze(int value) { return set("snooze", value); }
int PP_SetPrivateLoginStatus(int value) { return set("private_login", value); }
int PP_GetCVShutterStatus(void) { return (int)value_of("cv_shutter"); }
int PP_UninitPrivacyProtectionFusion(void) { shutter_active = 0; return 0; }
