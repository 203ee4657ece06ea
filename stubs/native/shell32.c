/* Stand-in for shell32.dll's SHGetLocalizedName: no file here carries a localized name (no desktop.ini resources), so
 * it fails as Windows does for such a file, and callers use the file name. */
#include <stdint.h>

int32_t SHGetLocalizedName(const uint16_t *path, uint16_t *resModule, int32_t cch, int32_t *resId)
{
    (void)path;
    if (resModule && cch > 0)
        resModule[0] = 0;
    if (resId)
        *resId = 0;
    return (int32_t)0x80004005; /* E_FAIL */
}
