/*
 * Stand-in for machine fix's native detection modules (AudioModule.dll, CameraModule.dll, TouchPadModule.dll): no
 * camera, audio or touchpad drivers here. Each module reports the issues of its device listed in the device-state
 * file ($MACHINEFIX_DEVICE_STATE, else /tmp/machinefix-devices.txt), one a line: "<device> <issue id> <issue data>"
 * (device camera, audio or touchpad; the issue data is JSON, to the end of the line). Fixing an issue removes its
 * lines from the file. Strings cross as UTF-16 (LPWStr) in and BSTR out, as the addin marshals them.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned short wchar16;
typedef int (*issue_callback)(const wchar16 *issue);

static const char *state_path(void)
{
    const char *path = getenv("MACHINEFIX_DEVICE_STATE");
    return path && *path ? path : "/tmp/machinefix-devices.txt";
}

/* A BSTR as Mono frees it: the byte length before the text. */
static wchar16 *bstr(const char *text)
{
    size_t n = strlen(text);
    unsigned int *block = malloc(sizeof(unsigned int) + (n + 1) * sizeof(wchar16));
    wchar16 *w = (wchar16 *)(block + 1);
    *block = (unsigned int)(n * sizeof(wchar16));
    for (size_t i = 0; i <= n; i++)
        w[i] = (unsigned char)text[i];
    return w;
}

static char *narrow(const wchar16 *w)
{
    size_t n = 0;
    while (w && w[n])
        n++;
    char *s = malloc(n + 1);
    for (size_t i = 0; i < n; i++)
        s[i] = w[i] < 256 ? (char)w[i] : '?';
    s[n] = 0;
    return s;
}

/* The text of "key":"value" in a JSON object, or an empty string. */
static void json_string(const char *json, const char *key, char *out, size_t size)
{
    char pattern[64];
    snprintf(pattern, sizeof pattern, "\"%s\"", key);
    const char *p = strstr(json, pattern);
    *out = 0;
    if (!p || !(p = strchr(p + strlen(pattern), '"')))
        return;
    size_t i = 0;
    for (p++; *p && *p != '"' && i + 1 < size; p++)
        out[i++] = *p;
    out[i] = 0;
}

/* Reads the next line of this device: its issue id and data. */
static int next_issue(FILE *f, char *id, char *data, size_t size)
{
    char line[4096], device[64];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        int at = 0;
        if (sscanf(line, "%63s %255s %n", device, id, &at) >= 2 && strcmp(device, MODULE_DEVICE) == 0) {
            snprintf(data, size, "%s", at ? line + at : "");
            return 1;
        }
    }
    return 0;
}

void Initialize(void)
{
}

wchar16 *Handle_Detect_Issues(const wchar16 *event_info, issue_callback callback, void *cancel_event)
{
    char id[256], data[4096], report[9000];
    int found = 0;
    FILE *f = fopen(state_path(), "r");
    while (f && next_issue(f, id, data, sizeof data)) {
        /* The issue data goes as a JSON string: its quotes and backslashes escaped. */
        char escaped[8200];
        size_t j = 0;
        for (const char *c = data; *c && j + 2 < sizeof escaped; c++) {
            if (*c == '"' || *c == '\\')
                escaped[j++] = '\\';
            escaped[j++] = *c;
        }
        escaped[j] = 0;
        snprintf(report, sizeof report,
                 "{\"DetectStatus\":\"IssueDetected\",\"DetectedIssueInfo\":{\"IssueId\":\"%s\",\"IssueData\":\"%s\"}}", id, escaped);
        wchar16 *w = bstr(report);
        callback(w);
        free((unsigned int *)w - 1);
        found++;
    }
    if (f)
        fclose(f);
    return bstr(found ? "{\"DetectStatus\":\"IssueDetected\"}" : "{\"DetectStatus\":\"NoIssueDetected\"}");
}

wchar16 *Handle_Fix_Issues(const wchar16 *issue_json)
{
    char *json = narrow(issue_json), issue[256], id[256], data[4096], result[512];
    json_string(json, "IssueId", issue, sizeof issue);
    free(json);
    const char *path = state_path();
    char temp[4096];
    snprintf(temp, sizeof temp, "%s.fix", path);
    FILE *in = fopen(path, "r"), *out = in ? fopen(temp, "w") : NULL;
    int fixed = 0;
    char line[4096];
    while (out && fgets(line, sizeof line, in)) {
        char device[64];
        if (sscanf(line, "%63s %255s", device, id) == 2 && strcmp(device, MODULE_DEVICE) == 0 && strcmp(id, issue) == 0)
            fixed = 1;
        else
            fputs(line, out);
    }
    if (in)
        fclose(in);
    if (out) {
        fclose(out);
        rename(temp, path);
    }
    (void)data;
    snprintf(result, sizeof result, "{\"IssueId\":\"%s\",\"Result\":%d,\"ErrorMessage\":\"%s\"}", issue, fixed ? 1 : -1,
             fixed ? "" : "The device does not have this issue");
    return bstr(result);
}
