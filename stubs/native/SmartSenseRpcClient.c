/*
 * Stand-in for SmartSenseRpcClient.dll, the client of the human-presence (HPD) sensor service, which is
 * absent here. It answers the exports 054's NativeWrap calls, over one device-state file of "key=value"
 * lines ($HPD_STATE_FILE, else <TMPDIR or /tmp>/Evritra/hpd-state; made with the defaults below when missing;
 * state_keys.h).
 * Setters change the file; a callback thread started by HPDRpcClientStartCallback calls back whenever the
 * file changes (from this process or another). HandleRpcRequest answers the service's JSON commands
 * {"Command","Payload"} with {"ErrorCode","ErrorDesc","Payload"}; maps live under key prefixes:
 * cap. (Get-ExtendCapabilities), status. (Get-/Set-HPDStatus), approach. / leave. (Get-HPDDistanceDefinition),
 * waittime. (Get-PresenceLeaveWaitTimeVal).
 */
#include <time.h>

#define MAX_KEYS 96
#define STATE_ENV "HPD_STATE_FILE"
#define STATE_NAME "hpd-state"
#define ERROR_INVALID_PARAMETER 87

typedef void (*update_callback)(void *setting);
typedef void (*result_callback)(const unsigned char *data, int length);

static const char *defaults[] = {
    "capacity=1", "sensor_type=4", "capability=15", "version=2",
    "approach_enabled=1", "approach_distance=2", "approach_distance_auto_adjust=0",
    "presence_leave_enabled=1", "presence_leave_wait_time=1", "presence_leave_camera_assist=0",
    "presence_leave_distance=2", "presence_leave_distance_auto_adjust=0", "video_auto_pause_resume=0",
    "face_id_registered=0", "yoga_mode=3",
    "cap.Leave_TurnOffDisplay_ExternalMonitor=1", "cap.Approach_WeakDevice_ExternalMonitor=1",
    "cap.Approach_WeakDevice_BatterySaver=1",
    "status.Leave_TurnOffDisplay_ExternalMonitor=0", "status.Approach_WeakDevice_ExternalMonitor=0",
    "status.Approach_WeakDevice_BatterySaver=0",
    "approach.1=40", "approach.2=80", "approach.3=120", "leave.1=60", "leave.2=100", "leave.3=150",
    "waittime.0=0", "waittime.1=10", "waittime.2=30", "waittime.3=120",
};

#include "state_keys.h"

static volatile int callback_running;

long HPDRpcClientInitialize(void **handle, void *callee)
{
    static int client;
    pthread_mutex_lock(&lock);
    load();
    pthread_mutex_unlock(&lock);
    *handle = &client;
    return 0;
}

static long modified(void)
{
    struct stat st;
    return stat(state_file(), &st) ? 0 : (long)st.st_mtim.tv_sec * 1000000000L + st.st_mtim.tv_nsec;
}

/* Runs on the caller's thread until HPDRpcClientStopCallback, calling back on each change of the state. */
long HPDRpcClientStartCallback(void *handle, update_callback callback)
{
    struct timespec pause = {0, 100 * 1000 * 1000};
    long last = modified();
    if (!handle)
        return ERROR_INVALID_HANDLE;
    callback_running = 1;
    while (callback_running) {
        nanosleep(&pause, NULL);
        long now = modified();
        if (now != last) {
            last = now;
            callback(NULL);
        }
    }
    return 0;
}

long HPDRpcClientStopCallback(void *handle) { callback_running = 0; return 0; }
long HPDRpcClientClose(void *handle) { callback_running = 0; return 0; }

long GetHPDVersion(void *h, unsigned int *v) { return read_value(h, "version", v); }

long GetHPDCapability(void *h, unsigned long long *capability)
{
    unsigned int value;
    long result = read_value(h, "capability", &value);
    *capability = value;
    return result;
}

long GetHPDAllSettingV2(void *h, unsigned int *capacity, unsigned int *sensor, unsigned int *approach,
                        unsigned int *approach_distance, unsigned int *approach_auto, unsigned int *leave,
                        unsigned int *wait_time, unsigned int *camera_assist, unsigned int *leave_distance,
                        unsigned int *leave_auto, unsigned int *video, unsigned int *face_id, unsigned int *yoga)
{
    const char *names[] = {"capacity", "sensor_type", "approach_enabled", "approach_distance",
                           "approach_distance_auto_adjust", "presence_leave_enabled", "presence_leave_wait_time",
                           "presence_leave_camera_assist", "presence_leave_distance",
                           "presence_leave_distance_auto_adjust", "video_auto_pause_resume", "face_id_registered",
                           "yoga_mode"};
    unsigned int *outs[] = {capacity, sensor, approach, approach_distance, approach_auto, leave, wait_time,
                            camera_assist, leave_distance, leave_auto, video, face_id, yoga};
    for (int i = 0; i < 13; i++)
        if (read_value(h, names[i], outs[i]))
            return ERROR_INVALID_HANDLE;
    return 0;
}

/* Distances are 1 (near) to 3 (far); other values are refused as the service refuses them. */
static long write_distance(void *h, const char *key, unsigned int value)
{
    return value < 1 || value > 3 ? ERROR_INVALID_PARAMETER : write_value(h, key, value);
}

long SetHPDApproachEnabled(void *h, unsigned int v) { return write_value(h, "approach_enabled", v); }
long SetHPDApproachDistance(void *h, unsigned int v) { return write_distance(h, "approach_distance", v); }
long SetHPDApproachDistanceAutoAdjust(void *h, unsigned int v) { return write_value(h, "approach_distance_auto_adjust", v); }
long SetHPDPresenceLeaveEnabled(void *h, unsigned int v) { return write_value(h, "presence_leave_enabled", v); }
long SetHPDPresenceLeaveWaitTime(void *h, unsigned int v) { return write_value(h, "presence_leave_wait_time", v); }
long SetHPDPresenceLeaveCameraAssist(void *h, unsigned int v) { return write_value(h, "presence_leave_camera_assist", v); }
long SetHPDPresenceLeaveDistance(void *h, unsigned int v) { return write_distance(h, "presence_leave_distance", v); }
long SetHPDPresenceLeaveDistanceAutoAdjust(void *h, unsigned int v) { return write_value(h, "presence_leave_distance_auto_adjust", v); }
long SetHPDVideoAutoPauseResume(void *h, unsigned int v) { return write_value(h, "video_auto_pause_resume", v); }
long SetHPDEnabledYogaModeV2(void *h, unsigned int v) { return write_value(h, "yoga_mode", v); }

long ResetHPDAllSetting(void *h)
{
    if (!h)
        return ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    load();
    for (size_t i = 0; i < sizeof defaults / sizeof *defaults; i++)
        if (strncmp(defaults[i], "capa", 4) && strncmp(defaults[i], "sensor", 6) && strncmp(defaults[i], "cap.", 4))
            parse_line(defaults[i]);
    save();
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Reads the JSON string value of "name" in text into out (unescaped); 0 if absent. */
static int json_string(const char *text, const char *name, char *out, size_t size)
{
    char pattern[80];
    size_t n = 0;
    snprintf(pattern, sizeof pattern, "\"%s\"", name);
    const char *p = strstr(text, pattern);
    if (!p)
        return 0;
    p = strchr(p + strlen(pattern), ':');
    while (p && (*++p == ' '))
        ;
    if (!p || *p != '"')
        return 0;
    for (p++; *p && *p != '"' && n + 1 < size; p++)
        out[n++] = (*p == '\\' && p[1]) ? *++p : *p;
    out[n] = 0;
    return 1;
}

/* Appends text to out as the body of a JSON string (quotes escaped). */
static void append_escaped(char *out, size_t size, const char *text)
{
    size_t n = strlen(out);
    for (; *text && n + 2 < size; text++) {
        if (*text == '"' || *text == '\\')
            out[n++] = '\\';
        out[n++] = *text;
    }
    out[n] = 0;
}

/* The keys under prefix as a flat JSON object of strings. */
static void map_json(const char *prefix, char *out, size_t size)
{
    size_t len = strlen(prefix);
    snprintf(out, size, "{");
    for (int i = 0; i < count; i++)
        if (!strncmp(keys[i], prefix, len))
            snprintf(out + strlen(out), size - strlen(out), "%s\"%s\":\"%s\"", out[1] ? "," : "", keys[i] + len,
                     values[i]);
    strncat(out, "}", size - strlen(out) - 1);
}

/* Set-HPDStatus: each "key":"value" of the payload object must be a known status key. */
static int set_status(const char *payload)
{
    char key[64], value[64], full[80];
    const char *p = payload;
    int n;
    while ((p = strchr(p, '"')) && sscanf(p, "\"%63[^\"]\" : \"%63[^\"]\"%n", key, value, &n) == 2) {
        snprintf(full, sizeof full, "status.%s", key);
        if (!get(full))
            return 0;
        put(full, value);
        p += n;
    }
    save();
    return 1;
}

int HandleRpcRequest(void *h, const unsigned char *request, int length, result_callback result)
{
    char text[4096], command[64], payload[2048], map[2048], reply[4096];
    int code = 0;
    if (!h)
        return ERROR_INVALID_HANDLE;
    snprintf(text, sizeof text, "%.*s", length, (const char *)request);
    if (!json_string(text, "Command", command, sizeof command))
        return ERROR_INVALID_PARAMETER;
    if (!json_string(text, "Payload", payload, sizeof payload))
        payload[0] = 0;
    pthread_mutex_lock(&lock);
    load();
    if (!strcmp(command, "Get-ExtendCapabilities"))
        map_json("cap.", map, sizeof map);
    else if (!strcmp(command, "Get-HPDStatus"))
        map_json("status.", map, sizeof map);
    else if (!strcmp(command, "Get-PresenceLeaveWaitTimeVal"))
        map_json("waittime.", map, sizeof map);
    else if (!strcmp(command, "Get-HPDDistanceDefinition") && !strcmp(payload, "Approach"))
        map_json("approach.", map, sizeof map);
    else if (!strcmp(command, "Get-HPDDistanceDefinition") && !strcmp(payload, "Leave"))
        map_json("leave.", map, sizeof map);
    else if (!strcmp(command, "Set-HPDStatus"))
        code = set_status(payload) ? 0 : ERROR_INVALID_PARAMETER, snprintf(map, sizeof map, "%s", code ? "false" : "true");
    else
        code = 404, map[0] = 0;
    pthread_mutex_unlock(&lock);
    snprintf(reply, sizeof reply, "{\"ErrorCode\":%d,\"ErrorDesc\":\"%s\",\"Payload\":\"", code,
             code == 0 ? "Succeed" : code == 404 ? "CommandNotSupported" : "InvalidParameter");
    append_escaped(reply, sizeof reply, map);
    strncat(reply, "\"}", sizeof reply - strlen(reply) - 1);
    result((const unsigned char *)reply, (int)strlen(reply));
    return 0;
}

/* The Net6 and Arm64 bindings name the same export HandleRequest. */
int HandleRequest(void *h, const unsigned char *request, int length, result_callback result)
{
    return HandleRpcRequest(h, request, length, result);
}
