/*
 * The entry points the smart engine plugin stand-ins share: se_plugin_init keeps the addin's callback (module, action,
 * data, the reply buffer and its size) and then runs SE_PLUGIN_START if the plugin defines it, and se_plugin_delete
 * releases a reply the plugin allocated.
 */
#include <stdlib.h>

typedef int (*se_callback)(const char *module, const char *action, const char *data, void *response, int len);

static se_callback callback;

int se_plugin_init(const char *module, se_callback cb)
{
    callback = cb;
#ifdef SE_PLUGIN_START
    SE_PLUGIN_START;
#endif
    return 0;
}

int se_plugin_delete(void *buffer)
{
    free(buffer);
    return 0;
}
