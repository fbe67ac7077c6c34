/* Stand-in for the Windows system libraries that Лист calls by P/Invoke (dwmapi.dll,
   uxtheme.dll, user32.dll, shell32.dll), which don't exist under Mono. Each entry point
   does nothing but report success; build.sh makes one lib<dll name>.so of each. */
#include <stdint.h>
int DwmSetWindowAttribute(void *window, int attribute, void *value, int size) { return 0; }
int SetWindowTheme(void *window, const void *appName, const void *subIdList) { return 0; }
intptr_t SendMessageW(void *window, int message, intptr_t wParam, intptr_t lParam) { return 0; }
void SHChangeNotify(unsigned id, unsigned flags, void *item1, void *item2) { }
