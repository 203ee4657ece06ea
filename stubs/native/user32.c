/* Stand-in for the user32 window calls: this machine has no desktop windows, so FindWindow finds none (0), and
 * IsWindowEnabled/EnableWindow, given no window, answer false as user32 does for an invalid handle. */
#include <stdint.h>

intptr_t FindWindow(const void *class_name, const void *window_name) { return 0; }

int IsWindowEnabled(intptr_t window) { return 0; }

int EnableWindow(intptr_t window, int enable) { return 0; }
