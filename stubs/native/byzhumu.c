/* Stand-in for the meeting SDK byzhumu.dll (a meeting client, not rebuilt): initialising keeps the app key, joining
 * writes the meeting joined (number, nickname, video and audio flags) to $BYZHUMU_STATE, else
 * ~/.config/byzhumu/meeting, where a try can read it. ValdeRel.dll.config maps the SDK's C++ entry names here. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char app_key[256];

static const char *state_file(char *path, size_t size)
{
    const char *file = getenv("BYZHUMU_STATE");
    if (file) return file;
    snprintf(path, size, "%s/.config/byzhumu/meeting", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

int zhumuInit(const char *key, const char *secret, const char *jwt)
{
    snprintf(app_key, sizeof app_key, "%s", key ? key : "");
    return 0;
}

int zhumuJoinNologin(const char *no, const char *pass, const char *nick, int video, int audio)
{
    char path[1024], dir[1024];
    const char *file = state_file(path, sizeof path);
    snprintf(dir, sizeof dir, "mkdir -p \"$(dirname '%s')\"", file);
    if (system(dir) != 0) return 1;
    FILE *f = fopen(file, "w");
    if (!f) return 1;
    fprintf(f, "meeting=%s\nnick=%s\nvideo=%d\naudio=%d\nappkey=%s\n", no ? no : "", nick ? nick : "", video, audio, app_key);
    fclose(f);
    return 0;
}
