/* Stand-in for shell32.dll's SHGetLocalizedName: no file here carries a localized name (no desktop.ini resources), so
 * it fails as Windows does for such a file, and callers use the file name.
 * And for ShellExecute: this machine has no desktop shell, so opening an item writes the operation and the item (a
 * meeting link, say) to $SHELL32_OPENED, else ~/.config/shell32/opened, where a try can read it. Answers as the shell
 * does on success (a value above 32). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int32_t SHGetLocalizedName(const uint16_t *path, uint16_t *resModule, int32_t cch, int32_t *resId)
{
    (void)path;
    if (resModule && cch > 0)
        resModule[0] = 0;
    if (resId)
        *resId = 0;
    return (int32_t)0x80004005; /* E_FAIL */
}

intptr_t ShellExecute(void *window, const char *operation, const char *file, const char *parameters, const char *directory, int show)
{
    char path[1024], dir[1100];
    const char *opened = getenv("SHELL32_OPENED");
    if (!opened) {
        snprintf(path, sizeof path, "%s/.config/shell32/opened", getenv("HOME") ? getenv("HOME") : ".");
        opened = path;
    }
    snprintf(dir, sizeof dir, "mkdir -p \"$(dirname '%s')\"", opened);
    if (system(dir) != 0) return 3; /* ERROR_PATH_NOT_FOUND */
    FILE *f = fopen(opened, "a");
    if (!f) return 5; /* ERROR_ACCESS_DENIED */
    fprintf(f, "%s %s %s\n", operation ? operation : "open", file ? file : "", parameters ? parameters : "");
    fclose(f);
    return 42;
}
