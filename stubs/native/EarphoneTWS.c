/* Stand-in for the TWS earphone plugin EarphoneTWS.dll (module F5001) of the noise cancelling addin. No earphone or
 * Bluetooth radio is driven here: the earphone (its classic Bluetooth address, model, battery, settings), the
 * tap-to-pair and Bluetooth adapter switches and the device paired through the tap-to-pair screens are kept in the
 * device-state file $EARPHONE_TWS_STATE (default <TMPDIR or /tmp>/Evritra/earphone-tws-state, lines "<key> <value>").
 * bt_status_change for the earphone's address connects or disconnects it and calls the addin back (F0006/
 * get_tws_connect); simulate_low_battery(_ex) calls back F0800/msg_popup with the battery toast; the tap-to-pair
 * screens' actions answer and call back F0006/SendTapToPairRequestToUI as pairing goes, in the screens' fields; a tap
 * (TapToPairEvent) calls back the earphone as the device found, to the OOBE screen while it is open, else to the
 * single-device one.
 * Built by standins.targets, mapped by SmartNoiseCancelledAddin.dll.config. */
#include <ctype.h>
#define STATE_ENV "EARPHONE_TWS_STATE"
#define STATE_NAME "earphone-tws-state"
#include "state_file.h"
#include "se_plugin.h"

enum { ABILITY, TTP_ABILITY, CONNECT, SWITCH, ANSWER_HANGUP, LOW_BATTERY_POPUP, LEFT, RIGHT, CASE, TTP_SWITCH, BT_ADAPTER,
       OOBE_SCREEN, NINT };
static const char *int_keys[NINT] = { "ability", "tap_to_pair_ability", "connect_status", "switch", "answer_hangup",
                                      "low_battery_popup", "battery_left", "battery_right", "battery_case",
                                      "taptopair_switch", "pcbtadapter_switch", "oobe_screen" };
static const int int_defaults[NINT] = { 1, 2, 0, 1, 1, 1, 80, 80, 60, 1, 1, 0 };
static int v[NINT];
enum { BT_ADDR, MODEL, FW, PAIRED, NSTR };
static const char *str_keys[NSTR] = { "bt_addr", "model", "fw_version", "paired_addr" };
static const char *str_defaults[NSTR] = { "a0b1c2d3e4f5", "Evritra TWS Earbuds (X9 Edition)", "1.0.3.12", "" };
static char s[NSTR][128];

static void load(void)
{
    char line[300];
    memcpy(v, int_defaults, sizeof v);
    for (int i = 0; i < NSTR; i++)
        snprintf(s[i], sizeof s[i], "%s", str_defaults[i]);
    FILE *f = fopen(state_file(), "r");
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *val = strchr(line, ' ');
        if (!val)
            continue;
        *val++ = 0;
        for (int i = 0; i < NINT; i++)
            if (strcmp(line, int_keys[i]) == 0)
                v[i] = atoi(val);
        for (int i = 0; i < NSTR; i++)
            if (strcmp(line, str_keys[i]) == 0)
                snprintf(s[i], sizeof s[i], "%s", val);
    }
    if (f)
        fclose(f);
}

static void save(void)
{
    FILE *f = state_create();
    if (!f)
        return;
    for (int i = 0; i < NINT; i++)
        fprintf(f, "%s %d\n", int_keys[i], v[i]);
    for (int i = 0; i < NSTR; i++)
        fprintf(f, "%s %s\n", str_keys[i], s[i]);
    state_commit(f);
}

/* The value of "key" in a JSON text, as text (quotes dropped): "" when absent. */
static void json_value(const char *json, const char *key, char *out, int len)
{
    char pat[64];
    const char *p;
    int n = 0;
    out[0] = 0;
    snprintf(pat, sizeof pat, "\"%s\"", key);
    if (!json || !(p = strstr(json, pat)) || !(p = strchr(p + strlen(pat), ':')))
        return;
    for (p++; *p == ' ' || *p == '"'; p++)
        ;
    while (*p && *p != '"' && *p != ',' && *p != '}' && n < len - 1)
        out[n++] = *p++;
    while (n > 0 && out[n - 1] == ' ')
        n--;
    out[n] = 0;
}

static void call_back(const char *module, const char *action, const char *data)
{
    char response[1024] = "";
    if (callback)
        callback(module, action, data, response, sizeof response);
}

static void connection(char *out, int len)
{
    snprintf(out, len, "{\"cmd\":\"get_tws_connect\",\"error_code\":0,\"bt_addr\":\"%s\",\"show_tws\":1,\"connect_status\":%d,"
             "\"connect_status_bt\":%d,\"connect_status_ble\":%d,\"model\":\"%s\"}",
             s[BT_ADDR], v[CONNECT], v[CONNECT] == 2, v[CONNECT] == 2, s[MODEL]);
}

static void low_battery_toast(void)
{
    char data[256];
    snprintf(data, sizeof data, "{\"cmd\":\"low_battery\",\"model\":\"%s\",\"battery_left\":\"%d\",\"battery_right\":\"%d\","
             "\"battery_case\":\"%d\"}", s[MODEL], v[LEFT], v[RIGHT], v[CASE]);
    if (v[LOW_BATTERY_POPUP])
        call_back("F0800", "msg_popup", data);
}

/* A tap-to-pair screen's action: its opening and closing, pairing the device it names, undoing it, the adapter
 * switched on. */
static void ui_action(const char *data, char *out, int len)
{
    char cmd[64], action[64], addr[64], event[512];
    const char *request = NULL, *result = "";
    json_value(data, "cmd", cmd, sizeof cmd);
    json_value(data, "action", action, sizeof action);
    json_value(data, "btAddr", addr, sizeof addr);
    event[0] = 0;
    if (strcmp(cmd, "oobe_multiDevice") == 0 && strcmp(action, "initFinished") == 0)
        v[OOBE_SCREEN] = 1;
    else if (strcmp(cmd, "oobe_multiDevice") == 0 && (!strcmp(action, "close") || !strcmp(action, "finish") || !strcmp(action, "done")))
        v[OOBE_SCREEN] = 0;
    if (strcmp(action, "pairDevice") == 0 || strcmp(action, "pairTryAgain") == 0) {
        request = "pairedSuccess";
        if (v[BT_ADAPTER] && *addr)
            snprintf(s[PAIRED], sizeof s[PAIRED], "%s", addr);
        else
            snprintf(out, len, "{\"result\":2}"), request = "pairFail";
    } else if (strcmp(action, "unpairDevice") == 0) {
        request = "unPairResult", result = "\"unPairResult\":\"success\",";
        if (*addr && strcmp(addr, s[PAIRED]) == 0)
            s[PAIRED][0] = 0;
        else
            snprintf(out, len, "{\"result\":2}"), result = "\"unPairResult\":\"fail\",";
    } else if (strcmp(action, "pairCancel") == 0) {
        request = "pairCanceled";
    } else if (strcmp(action, "tryBtAdapterOn") == 0) {
        v[BT_ADAPTER] = 1;
        snprintf(event, sizeof event, "{\"cmd\":\"%s\",\"request\":\"tryBtAdpaterOnResult\",\"tryBtAdpaterOnResult\":\"success\"}", cmd);
    } else if (strcmp(action, "enableBt") == 0 || strcmp(action, "EnableBtAdpter") == 0) {
        v[BT_ADAPTER] = 1;
        snprintf(event, sizeof event, "{\"cmd\":\"%s\",\"enableBtResult\":\"success\"}", cmd);
    }
    if (request)
        snprintf(event, sizeof event, "{\"cmd\":\"%s\",\"request\":\"%s\",%s\"pairedDeviceInfo\":{\"btAddr\":\"%s\"}}",
                 cmd, request, result, addr);
    save();
    if (*event)
        call_back("F0006", "SendTapToPairRequestToUI", event);
}

/* A tap: the earphone identified, or the adapter found off. */
static void tap(void)
{
    const char *cmd = v[OOBE_SCREEN] ? "oobe_multiDevice" : "adhoc_singleDevice";
    char event[512];
    snprintf(event, sizeof event, "{\"cmd\":\"%s\",\"request\":\"%s\"}", cmd, v[BT_ADAPTER] ? "identifying" : "btAdapterError");
    call_back("F0006", "SendTapToPairRequestToUI", event);
    if (!v[BT_ADAPTER])
        return;
    snprintf(event, sizeof event, "{\"cmd\":\"%s\",\"request\":\"identifyDevices\",\"numDevices\":1,\"foundDevices\":[{\"btName\":\"%s\","
             "\"btAddr\":\"%s\",\"btDeviceType\":\"1\",\"sortKey\":0}]}", cmd, s[MODEL], s[BT_ADDR]);
    call_back("F0006", "SendTapToPairRequestToUI", event);
}

int se_plugin_action(const char *action, const char *data, char **response)
{
    char out[1024], val[128], mac[64];
    load();
    snprintf(out, sizeof out, "{\"cmd\":\"%s\",\"error_code\":0}", action);
    if (strcmp(action, "ability") == 0) {
        snprintf(out, sizeof out, "{\"cmd\":\"ability\",\"error_code\":0,\"ability\":%d}", v[ABILITY]);
    } else if (strcmp(action, "abilityTapToPair") == 0) {
        snprintf(out, sizeof out, "{\"cmd\":\"abilityTapToPair\",\"error_code\":0,\"items\":{\"tap_to_pair\":%d}}", v[TTP_ABILITY]);
    } else if (strcmp(action, "get_tws_connect") == 0) {
        connection(out, sizeof out);
    } else if (strcmp(action, "get_tws_status") == 0) {
        snprintf(out, sizeof out, "{\"cmd\":\"get_tws_status\",\"error_code\":%d,\"switch\":%d,\"answer_hangup\":%d,"
                 "\"low_battery_popup\":%d}", v[CONNECT] == 2 ? 0 : 1, v[SWITCH], v[ANSWER_HANGUP], v[LOW_BATTERY_POPUP]);
    } else if (strcmp(action, "get_tws_battery") == 0) {
        if (v[CONNECT] == 2)
            snprintf(out, sizeof out, "{\"cmd\":\"get_tws_battery\",\"error_code\":0,\"battery\":{\"left\":%d,\"right\":%d,"
                     "\"case\":%d}}", v[LEFT], v[RIGHT], v[CASE]);
        else
            snprintf(out, sizeof out, "{\"cmd\":\"get_tws_battery\",\"error_code\":1,\"error_desc\":\"earphone not connected\"}");
    } else if (strcmp(action, "get_tws_fw") == 0) {
        snprintf(out, sizeof out, "{\"cmd\":\"get_tws_fw\",\"error_code\":0,\"fw_version\":\"%s\"}", v[CONNECT] == 2 ? s[FW] : "");
    } else if (strncmp(action, "set_tws_", 8) == 0) {
        int i = strcmp(action, "set_tws_switch") == 0 ? SWITCH : strcmp(action, "set_tws_answer_hangup") == 0 ? ANSWER_HANGUP
              : strcmp(action, "set_tws_low_battery_popup") == 0 ? LOW_BATTERY_POPUP : -1;
        if (i < 0 || v[CONNECT] != 2 || !data || !isdigit((unsigned char)data[0]))
            snprintf(out, sizeof out, "{\"cmd\":\"%s\",\"error_code\":1}", action);
        else
            v[i] = atoi(data), save();
    } else if (strcmp(action, "bt_status_change") == 0) {
        json_value(data, "btMac", mac, sizeof mac);
        json_value(data, "status", val, sizeof val);
        if (strcasecmp(mac, s[BT_ADDR]) == 0) {
            v[CONNECT] = atoi(val) == 3 ? 2 : atoi(val) == 2 ? 1 : 0; /* connected, paired (link lost), removed */
            save();
            connection(out, sizeof out);
            call_back("F0006", "get_tws_connect", out);
        }
    } else if (strcmp(action, "simulate_low_battery") == 0 || strcmp(action, "simulate_low_battery_ex") == 0) {
        json_value(data, "left", val, sizeof val);
        if (*val)
            v[LEFT] = atoi(val);
        json_value(data, "right", val, sizeof val);
        if (*val)
            v[RIGHT] = atoi(val);
        json_value(data, "case", val, sizeof val);
        if (*val)
            v[CASE] = atoi(val);
        save();
        low_battery_toast();
    } else if (strcmp(action, "set_taptopair_switch") == 0 || strcmp(action, "set_pcbtadapter_switch") == 0) {
        int i = action[4] == 't' ? TTP_SWITCH : BT_ADAPTER;
        json_value(data, "value", val, sizeof val);
        if (!*val && data && isdigit((unsigned char)data[0]))
            snprintf(val, sizeof val, "%s", data);
        if ((i == TTP_SWITCH && (atoi(val) == 1 || atoi(val) == 2)) || (i == BT_ADAPTER && (strcmp(val, "0") == 0 || strcmp(val, "1") == 0))) {
            v[i] = atoi(val);
            save();
            snprintf(out, sizeof out, "{\"result\":1}");
        } else {
            snprintf(out, sizeof out, "{\"result\":0}");
        }
    } else if (strcmp(action, "get_taptopair_switch") == 0 || strcmp(action, "get_pcbtadapter_switch") == 0) {
        snprintf(out, sizeof out, action[4] == 't' ? "{\"value\":%d}" : "{\"btadapter_status\":%d}", /* the adapter: 2 on, 1 off */
                 action[4] == 't' ? v[TTP_SWITCH] : v[BT_ADAPTER] ? 2 : 1);
    } else if (strcmp(action, "TapToPairUISendActionVantage") == 0) {
        snprintf(out, sizeof out, "{\"result\":1}");
        ui_action(data, out, sizeof out);
    } else if (strcmp(action, "TapToPairEvent") == 0) {
        tap();
    } else if (strcmp(action, "uninstall_resetsetting") == 0) {
        remove(state_file());
    }
    *response = strcpy(malloc(strlen(out) + 1), out);
    return 0;
}
