/*
 * A device state of "key=value" lines (shared by GestureInner and SmartSenseRpcClient) in the file of state_file.h:
 * define STATE_ENV, STATE_NAME, MAX_KEYS and the array `defaults` (the lines written when the file is missing) before
 * including this. load reads the file into keys/values, save writes them whole; read_value and write_value read or
 * change one number under the lock.
 */
#include <pthread.h>
#include "state_file.h"

#define ERROR_INVALID_HANDLE 6

static char keys[MAX_KEYS][64], values[MAX_KEYS][128];
static int count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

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
    FILE *f = state_create();
    if (!f)
        return;
    for (int i = 0; i < count; i++)
        fprintf(f, "%s=%s\n", keys[i], values[i]);
    state_commit(f);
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
    FILE *f = fopen(state_file(), "r");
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
