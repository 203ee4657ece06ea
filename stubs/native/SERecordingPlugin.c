/* Stand-in for the voice-print recording plugin SERecordingPlugin.dll (module F4016) of the noise cancelling addin.
 * No microphone is captured: a registration goes begin_record_voiceid (recording), finish_record_voiceid (the voice
 * captured), stop_record_voiceid (the voice print registered); interrupt_record_voiceid drops a recording in progress,
 * remove_voiceid the voice print. The state (recording step, voice print kept, playback position) is kept in the
 * device-state file $SE_RECORDING_STATE (default <TMPDIR or /tmp>/Evritra/se-recording-state). The noise cancelling
 * plugin's stand-in hands these actions on here through the addin (module F4016).
 * Built by standins.targets, mapped by SmartNoiseCancelledAddin.dll.config. */
#define STATE_ENV "SE_RECORDING_STATE"
#define STATE_NAME "se-recording-state"
#include "state_file.h"
#include "se_plugin.h"

static int step, voiceprint, seconds, progress; /* step: 0 idle, 1 recording, 2 captured */

static void load(void)
{
    FILE *f = fopen(state_file(), "r");
    step = voiceprint = seconds = progress = 0;
    if (f) {
        if (fscanf(f, "%d %d %d %d", &step, &voiceprint, &seconds, &progress) != 4)
            step = voiceprint = seconds = progress = 0;
        fclose(f);
    }
}

static void save(void)
{
    FILE *f = state_create();
    if (f) {
        fprintf(f, "%d %d %d %d\n", step, voiceprint, seconds, progress);
        state_commit(f);
    }
}

int se_plugin_action(const char *action, const char *data, char **response)
{
    char out[256];
    int error = 0;
    const char *t;
    load();
    if (strcmp(action, "record_status_check") == 0) {
        error = step != 0;
    } else if (strcmp(action, "begin_record_voiceid") == 0) {
        if (!(error = step != 0))
            step = 1;
    } else if (strcmp(action, "finish_record_voiceid") == 0) {
        if (!(error = step != 1))
            step = 2, seconds = 10;
    } else if (strcmp(action, "stop_record_voiceid") == 0) {
        if (!(error = step != 2))
            step = 0, voiceprint = 1;
    } else if (strcmp(action, "interrupt_record_voiceid") == 0) {
        step = 0;
    } else if (strcmp(action, "remove_voiceid") == 0) {
        error = !voiceprint;
        voiceprint = 0;
    } else if (strcmp(action, "begin_play_voiceid") == 0) {
        error = !voiceprint;
        progress = 0;
    } else if (strcmp(action, "set_play_voiceid_progress") == 0) {
        t = data ? strstr(data, "\"settime\"") : NULL;
        error = !voiceprint || !t || atoi(strchr(t, ':') + 1) < 0 || atoi(strchr(t, ':') + 1) > seconds;
        if (!error)
            progress = atoi(strchr(t, ':') + 1);
    }
    save();
    snprintf(out, sizeof out, "{\"cmd\":\"%s\",\"error_code\":%d,\"voiceid\":%d,\"seconds\":%d}", action, error, voiceprint, seconds);
    *response = strcpy(malloc(strlen(out) + 1), out);
    return 0;
}
