/* Stand-in for the AI noise cancelling plugin SENoiseCancellingPlugin64.dll (module F4006) of the noise cancelling
 * addin. No audio is processed: the microphone mode, speaker, meeting (enhance), headset, auto-record settings and the
 * vendor are kept in the device-state file $SE_NC_STATE (default <TMPDIR or /tmp>/Evritra/se-nc-state, lines
 * "<key> <value>"). Voice-print actions are handed on, as the engine does, through the addin's callback to the
 * recording plugin (module F4016); a registration's result is told back as F0006 {"cmd":"stop_record_voiceid",...},
 * and each change of the voice print as F0006 notify_ui_refresh.
 * Built by standins.targets, mapped by SmartNoiseCancelledAddin.dll.config. */
#define STATE_ENV "SE_NC_STATE"
#define STATE_NAME "se-nc-state"
#include "state_file.h"
#include "se_plugin.h"

enum { ABILITY, MIC, SPEAKER, ENHANCE, HEADSET, SHARED, SPACIAL, VOICEID_ENABLED, VENDOR, AUTO_RECORD, AUTO_STATUS, NINT };
static const char *keys[NINT] = { "ability", "microphone_mode", "speaker_mode", "mhraw_mode", "hearset_mode",
                                  "is_support_shared_mode", "issupport_spacial", "voiceid_enabled", "vendorid",
                                  "auto_record_switch", "auto_record_staus" };
static const int defaults[NINT] = { 1, 0, 0, 0, 0, 1, 1, 1, 4, 0, 0 };
/* The range each setting takes (microphone modes up to 10, the rest on/off). */
static const int maxima[NINT] = { 1, 10, 1, 1, 1, 1, 1, 1, 99, 1, 1 };
static int v[NINT];

static void load(void)
{
    char key[64];
    int value;
    memcpy(v, defaults, sizeof v);
    FILE *f = fopen(state_file(), "r");
    while (f && fscanf(f, "%63s %d", key, &value) == 2)
        for (int i = 0; i < NINT; i++)
            if (strcmp(key, keys[i]) == 0)
                v[i] = value;
    if (f)
        fclose(f);
}

static void save(void)
{
    FILE *f = state_create();
    if (!f)
        return;
    for (int i = 0; i < NINT; i++)
        fprintf(f, "%s %d\n", keys[i], v[i]);
    state_commit(f);
}

/* Sets setting i from the number after "key" in data (true/false as 1/0); 0 when done, 1 when absent or out of range. */
static int set_from(int i, const char *data, const char *key)
{
    char pat[64];
    const char *p;
    int value;
    snprintf(pat, sizeof pat, "\"%s\"", key);
    if (!data || !(p = strstr(data, pat)) || !(p = strchr(p + strlen(pat), ':')))
        return 1;
    while (*++p == ' ')
        ;
    value = strncmp(p, "true", 4) == 0 ? 1 : strncmp(p, "false", 5) == 0 ? 0 : atoi(p);
    if ((*p != 't' && *p != 'f' && (*p < '0' || *p > '9')) || value < 0 || value > maxima[i])
        return 1;
    v[i] = value;
    return 0;
}

static void call_back(const char *module, const char *action, const char *data, char *response, int len)
{
    response[0] = 0;
    if (callback)
        callback(module, action, data, response, len);
}

static int field(const char *json, const char *key)
{
    char pat[64];
    const char *p;
    snprintf(pat, sizeof pat, "\"%s\"", key);
    return json && (p = strstr(json, pat)) && (p = strchr(p + strlen(pat), ':')) ? atoi(p + 1) : -1;
}

int se_plugin_action(const char *action, const char *data, char **response)
{
    static const char *voiceprint[] = { "record_status_check", "begin_record_voiceid", "finish_record_voiceid",
                                        "stop_record_voiceid", "interrupt_record_voiceid", "remove_voiceid",
                                        "begin_play_voiceid", "set_play_voiceid_progress", NULL };
    char out[1024], reply[512], note[256];
    int error = 0;
    load();
    out[0] = 0;
    for (int i = 0; voiceprint[i]; i++) {
        if (strcmp(action, voiceprint[i]) != 0)
            continue;
        call_back("F4016", action, data, reply, sizeof reply);
        snprintf(out, sizeof out, "%s", *reply ? reply : "{\"error_code\":1}");
        if (strcmp(action, "stop_record_voiceid") == 0) {
            snprintf(note, sizeof note, "{\"cmd\":\"stop_record_voiceid\",\"error_code\":%d,\"seconds\":%d}",
                     field(out, "error_code"), field(out, "seconds"));
            call_back("F0006", "notify", note, reply, sizeof reply);
        }
        if (strcmp(action, "stop_record_voiceid") == 0 || strcmp(action, "remove_voiceid") == 0)
            call_back("F0006", "notify", "{\"cmd\":\"notify_ui_refresh\",\"error_code\":0}", reply, sizeof reply);
    }
    if (*out) {
    } else if (strcmp(action, "ability") == 0) {
        snprintf(out, sizeof out, "{\"cmd\":\"ability\",\"error_code\":0,\"ability\":%d}", v[ABILITY]);
    } else if (strcmp(action, "get_nc_status") == 0) {
        call_back("F4016", "record_status_check", "", reply, sizeof reply);
        int registered = field(reply, "voiceid") == 1;
        snprintf(out, sizeof out, "{\"cmd\":\"get_nc_status\",\"error_code\":0,\"microphone_mode\":%d,\"speaker_mode\":%d,"
                 "\"mhraw_mode\":%d,\"hearset_mode\":%d,\"is_support_shared_mode\":%d,\"issupport_spacial\":%d,"
                 "\"voiceid_mode\":%d,\"voiceid_enabled\":%d,\"vendorid\":%d,\"mic_page_enable\":true,"
                 "\"is_mic_mode_voiceID\":%s,\"is_mic_set_voiceID\":%s,\"tws_mic_voiceID_ui_status\":0,"
                 "\"issupport_autoregester\":1,\"auto_record_switch\":%d,\"issupport_farfiledmode\":true}",
                 v[MIC], v[SPEAKER], v[ENHANCE], v[HEADSET], v[SHARED], v[SPACIAL], registered, v[VOICEID_ENABLED],
                 v[VENDOR], v[MIC] == 3 ? "true" : "false", registered ? "true" : "false", v[AUTO_RECORD]);
    } else if (strcmp(action, "get_vendor_id") == 0) {
        snprintf(out, sizeof out, "{\"cmd\":\"get_vendor_id\",\"error_code\":0,\"vendor_id\":%d}", v[VENDOR]);
    } else if (strcmp(action, "get_mic_speaker_active_staus") == 0) {
        snprintf(out, sizeof out, "{\"cmd\":\"%s\",\"error_code\":0,\"active_status\":%s}", action, v[MIC] || v[SPEAKER] ? "true" : "false");
    } else if (strcmp(action, "set_autorecord_staus") == 0) {
        set_from(AUTO_STATUS, data, "status");
        snprintf(out, sizeof out, "{\"cmd\":\"%s\",\"error_code\":0,\"auto_record_staus\":%s}", action, v[AUTO_STATUS] ? "true" : "false");
    } else {
        if (strcmp(action, "set_microphone_mode") == 0)
            error = set_from(MIC, data, "microphone_mode");
        else if (strcmp(action, "set_speaker_status") == 0)
            error = set_from(SPEAKER, data, "speaker_status");
        else if (strcmp(action, "set_nc") == 0 || strcmp(action, "set_meeting_enhance_mode") == 0)
            error = set_from(ENHANCE, data, "enhance");
        else if (strcmp(action, "set_auto_record_switch") == 0)
            error = set_from(AUTO_RECORD, data, "switch");
        else if (strcmp(action, "scene_state") == 0) /* the scene's profile: only the settings it names */
            error = (set_from(MIC, data, "F40061") & set_from(SPEAKER, data, "F40062") & set_from(ENHANCE, data, "enhance"));
        else if (strcmp(action, "uninstall_resetsetting") == 0)
            memcpy(v, defaults, sizeof v);
        save();
        snprintf(out, sizeof out, "{\"cmd\":\"%s\",\"error_code\":%d}", action, error);
    }
    *response = strcpy(malloc(strlen(out) + 1), out);
    return 0;
}
