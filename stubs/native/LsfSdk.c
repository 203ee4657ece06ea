/* Stand-in for the sign-in SDK LsfSdk.dll (a sign-in service, not rebuilt). Its one account comes from its own
 * settings file: $LSFSDK_ACCOUNT, else ~/.config/LsfSdk/account, lines of key=value (st, id, user, nick, portrait).
 * With no file, nobody is signed in: a login ends with error code 0 and the last error says why. Log out signs the
 * account out for this process. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*login_callback)(const char *st, int error_code);
typedef void (*logout_callback)(int error_code);

static char st[512], id[128], user[256], nick[256], portrait[512], last_error[256], login_url[2048];
static int signed_out;
static login_callback on_login;
static logout_callback on_logout;

/* Reads the account; 1 when there is one (with a token) and it was not signed out here. */
static int load_account(void)
{
    char path[1024], line[1024];
    const char *file = getenv("LSFSDK_ACCOUNT");
    if (!file) {
        snprintf(path, sizeof path, "%s/.config/LsfSdk/account", getenv("HOME") ? getenv("HOME") : ".");
        file = path;
    }
    st[0] = id[0] = user[0] = nick[0] = portrait[0] = 0;
    FILE *f = fopen(file, "r");
    if (!f) {
        snprintf(last_error, sizeof last_error, "no account: %s", file);
        return 0;
    }
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        if (!strcmp(line, "st")) snprintf(st, sizeof st, "%s", value);
        else if (!strcmp(line, "id")) snprintf(id, sizeof id, "%s", value);
        else if (!strcmp(line, "user")) snprintf(user, sizeof user, "%s", value);
        else if (!strcmp(line, "nick")) snprintf(nick, sizeof nick, "%s", value);
        else if (!strcmp(line, "portrait")) snprintf(portrait, sizeof portrait, "%s", value);
    }
    fclose(f);
    if (!st[0]) {
        snprintf(last_error, sizeof last_error, "the account has no token");
        return 0;
    }
    if (signed_out) {
        snprintf(last_error, sizeof last_error, "signed out");
        return 0;
    }
    return 1;
}

int Init(const char *realm, login_callback login, logout_callback logout)
{
    on_login = login;
    on_logout = logout;
    return 0;
}

int Close(const char *realm) { return 0; }

const char *GetLsfLastError(void) { return last_error; }

int GetLoginStatusByGroup(const char *realm) { return load_account(); }

/* 013 passes (realm, window, callback, options), 046 (realm, window, group, callback): the callback is the one that
 * Init was given when both are there. */
int LoginByGroup(const char *realm, void *parent_window, void *arg3, void *arg4)
{
    login_callback callback = on_login ? on_login : (login_callback)arg3;
    signed_out = 0;
    int ok = load_account();
    if (callback) callback(ok ? st : "", ok ? 1 : 0);
    return ok ? 0 : 1;
}

int LogoutByGroup(const char *realm, logout_callback listener)
{
    signed_out = 1;
    logout_callback callback = listener ? listener : on_logout;
    if (callback) callback(0);
    return 0;
}

/* The caller frees the returned text. */
char *GetSTByGroup(const char *realm, int use_cache, const char *group)
{
    return load_account() ? strdup(st) : NULL;
}

const char *GetLsfUserNameByGroup(const char *realm) { return load_account() ? user : NULL; }

const char *GetLsfUserIdByGroup(const char *realm) { return load_account() ? id : NULL; }

const char *GetNickName(const char *realm, const char *token)
{
    return load_account() && token && !strcmp(token, st) ? nick : NULL;
}

const char *GetHeadPortrait(const char *realm, const char *token)
{
    return load_account() && token && !strcmp(token, st) ? portrait : NULL;
}

const char *ReplaceLoginUrl(const char *url)
{
    snprintf(login_url, sizeof login_url, "%s", url ? url : "");
    return login_url;
}
