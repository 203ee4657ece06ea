/*
 * Stand-in for TPHKLOAD.dll, the keyboard utility driver's library, which is absent here. 010 finds it through
 * HKLM SYSTEM\CurrentControlSet\Services\TPHKLOAD\Settings (the default value: its path) and loads it with kernel32's
 * LoadLibrary (the kernel32 stand-in's dlopen) once it passes the signature check, which this unsigned file does not.
 * It answers the exports 010 asks GetProcAddress for, over one device-state file of "key=value" lines
 * ($TPHKLOAD_STATE, else <TMPDIR or /tmp>/Evritra/tphkload-state; made with the defaults below when missing;
 * state_keys.h): the keyboard's features (*_cap: 1 present), the Fn states (fn_lock, fn_sticky, primary_function:
 * F1-F12 first), the Fn/Ctrl swap, Fn as Ctrl, the keyboard version (0 CS16, 1 Retro, 2 other), the layout options,
 * F12, audio-cue and QuickClean support, the key-press shadow (level, password privacy), the VOIP hotkeys, and
 * restarts asked for. Sets change the file (a feature the keyboard lacks fails); changes need no restart.
 * The Fn-state word: bits 0, 4, 8 Fn lock on, sticky on, primary function; bits 16, 20, 24 their features. The
 * shadow configuration: bits 0-7 the level, bit 8 password privacy for Windows passwords, bit 9 for applications.
 */
#include <fcntl.h>
#include <unistd.h>

#define MAX_KEYS 32
#define STATE_ENV "TPHKLOAD_STATE"
#define STATE_NAME "tphkload-state"

static const char *defaults[] = {
    "fn_lock_cap=1", "fn_sticky_cap=1", "primary_function_cap=1", "fn_ctrl_swap_cap=1", "fn_as_ctrl_cap=1",
    "fn_lock=0", "fn_sticky=0", "primary_function=0", "fn_ctrl_swapped=0", "fn_as_ctrl=0",
    "keyboard_version=0", "layout_options=1", "f12_capability=1", "audio_cue_capability=1",
    "audio_cue_f5f6_capability=1", "quickclean=1", "shadow_level=0", "password_privacy_windows=0",
    "password_privacy_applications=0", "voip_version=1", "voip_selected_app=0", "restarts=0",
};

#include "state_keys.h"

static unsigned int value_of(const char *key)
{
    unsigned int value;
    read_value((void *)1, key, &value);
    return value;
}

static int answer(const char *key, unsigned int *out)
{
    *out = value_of(key);
    return 1;
}

/* Sets key when the keyboard has the feature cap (NULL: always). */
static int set_if(const char *cap, const char *key, unsigned int value)
{
    if (cap && !value_of(cap))
        return 0;
    return write_value((void *)1, key, value) == 0;
}

int GetFnState(unsigned int *state)
{
    *state = (value_of("fn_lock") ? 0x1u : 0) | (value_of("fn_sticky") ? 0x10u : 0) |
             (value_of("primary_function") ? 0x100u : 0) | (value_of("fn_lock_cap") ? 0x10000u : 0) |
             (value_of("fn_sticky_cap") ? 0x100000u : 0) | (value_of("primary_function_cap") ? 0x1000000u : 0);
    return 1;
}

int LockFnLock(int lock) { return set_if("fn_lock_cap", "fn_lock", lock != 0); }
int EnableFnSticky(int enable) { return set_if("fn_sticky_cap", "fn_sticky", enable != 0); }

int SelectPrimaryFunction(int enable, int *reboot)
{
    *reboot = 0;
    return set_if("primary_function_cap", "primary_function", enable != 0);
}

int GetFnKeyLocation(int *swapped)
{
    if (!value_of("fn_ctrl_swap_cap"))
        return 0;
    *swapped = value_of("fn_ctrl_swapped") != 0;
    return 1;
}

int SetFnKeyLocation(int swap, int *reboot)
{
    *reboot = 0;
    return set_if("fn_ctrl_swap_cap", "fn_ctrl_swapped", swap != 0);
}

int GetFnAsCtrlState(unsigned int *state) { return value_of("fn_as_ctrl_cap") && answer("fn_as_ctrl", state); }
int SetFnAsCtrl(unsigned int value) { return set_if("fn_as_ctrl_cap", "fn_as_ctrl", value); }

int GetKeyboardVersion(unsigned int *version) { return answer("keyboard_version", version); }
int GetKeyboardLayoutOptions(unsigned int *options) { return answer("layout_options", options); }
int GetF12Capability(unsigned int *capability) { return answer("f12_capability", capability); }
int GetHotkeyAudioCueCapability(unsigned int *capability) { return answer("audio_cue_capability", capability); }
int GetF5F6HotkeyAudioCueCapability(unsigned int *capability) { return answer("audio_cue_f5f6_capability", capability); }

int IsSupportQuickClean(int *supported)
{
    *supported = value_of("quickclean") != 0;
    return 1;
}

int GetShadowConfig(unsigned int *config)
{
    *config = (value_of("shadow_level") & 0xFFu) | (value_of("password_privacy_windows") ? 0x100u : 0) |
              (value_of("password_privacy_applications") ? 0x200u : 0);
    return 1;
}

int SetShadowLevel(unsigned int level) { return level <= 0xFF && set_if(NULL, "shadow_level", level); }

int EnablePasswordPrivacy(int windows, int applications)
{
    return set_if(NULL, "password_privacy_windows", windows != 0) &&
           set_if(NULL, "password_privacy_applications", applications != 0);
}

int RestartMachine(void) { return set_if(NULL, "restarts", value_of("restarts") + 1); }

/* The file (a UTF-16 Windows path) starts with the executable header "MZ". */
int IsWindowsExecutable(const unsigned short *name)
{
    char path[4096], header[2];
    size_t n = 0;
    for (; name[n] && n < sizeof path - 1; n++)
        path[n] = name[n] == '\\' ? '/' : name[n] < 128 ? (char)name[n] : '?';
    path[n] = 0;
    int fd = open(path, O_RDONLY), is = fd >= 0 && read(fd, header, 2) == 2 && header[0] == 'M' && header[1] == 'Z';
    if (fd >= 0)
        close(fd);
    return is;
}

int GetVOIPVersion(unsigned int *version) { return answer("voip_version", version); }
int GetVOIPSelectedApp(unsigned int *app) { return answer("voip_selected_app", app); }
