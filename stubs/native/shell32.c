/* Stand-in for the shell's ShellExecute: this machine has no desktop shell, so opening an item writes the operation
 * and the item (a meeting link, say) to $SHELL32_OPENED, else ~/.config/shell32/opened, where a try can read it.
 * Answers as the shell does on success (a value above 32). */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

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
