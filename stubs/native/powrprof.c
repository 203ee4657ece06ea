/* Stand-in for powrprof's power mode overlay: the overlay in force is the GUID written in $POWRPROF_OVERLAY, else
 * ~/.config/powrprof/overlay; with none, the empty GUID (the balanced mode, no overlay). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid;

unsigned int PowerGetEffectiveOverlayScheme(guid *overlay)
{
    char path[1024];
    const char *file = getenv("POWRPROF_OVERLAY");
    if (!file) {
        snprintf(path, sizeof path, "%s/.config/powrprof/overlay", getenv("HOME") ? getenv("HOME") : ".");
        file = path;
    }
    memset(overlay, 0, sizeof *overlay);
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    unsigned int d1, d2, d3, b[8];
    int read = fscanf(f, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3, &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]);
    fclose(f);
    if (read != 11) return 87; /* ERROR_INVALID_PARAMETER */
    overlay->data1 = d1;
    overlay->data2 = (uint16_t)d2;
    overlay->data3 = (uint16_t)d3;
    for (int i = 0; i < 8; i++) overlay->data4[i] = (uint8_t)b[i];
    return 0;
}
