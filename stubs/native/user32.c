/* Stand-in for the few user32.dll calls Stencil makes (Mono on Linux has no user32).
   There is no Windows taskbar here: no taskbar window is found, the DPI is the standard 96,
   and no native icon is made, so the program uses its own application icon. */
#include <stdint.h>

int IsIconic(intptr_t window) { return 0; }
int ShowWindow(intptr_t window, int command) { return 1; }
int SetForegroundWindow(intptr_t window) { return 1; }
intptr_t FindWindow(const uint16_t *class_name, const uint16_t *window_name) { return 0; }
intptr_t FindWindowW(const uint16_t *class_name, const uint16_t *window_name) { return 0; }
unsigned GetDpiForWindow(intptr_t window) { return 96; }
/* SM_CXSMICON (49): the small icon is 16 px at 96 dpi, scaled with the dpi. */
int GetSystemMetricsForDpi(int index, unsigned dpi) { return index == 49 ? 16 * (int)dpi / 96 : 0; }
intptr_t CreateIconFromResourceEx(const uint8_t *bits, unsigned length, int icon, unsigned version,
                                  int width, int height, unsigned flags) { return 0; }
int DestroyIcon(intptr_t icon) { return 1; }
