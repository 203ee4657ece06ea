/*
 * The device-state file of a native stand-in (shared by those that keep one): the file the environment variable STATE_ENV
 * names, else <TMPDIR or /tmp>/Evritra/STATE_NAME, its folder made; define both before including this. A new state is
 * written whole: state_create opens "<file>.new", state_commit moves it over the file (1 when done).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static const char *state_file(void)
{
    static char path[1024];
    const char *env = getenv(STATE_ENV), *tmp = getenv("TMPDIR");
    if (env && *env)
        return env;
    snprintf(path, sizeof path, "%s/Evritra", tmp && *tmp ? tmp : "/tmp");
    mkdir(path, 0777);
    strcat(path, "/" STATE_NAME);
    return path;
}

static char state_new[1100];

static FILE *state_create(void)
{
    snprintf(state_new, sizeof state_new, "%s.new", state_file());
    return fopen(state_new, "w");
}

static int state_commit(FILE *f)
{
    fclose(f);
    return rename(state_new, state_file()) == 0;
}
