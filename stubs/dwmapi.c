/* Stand-in for Windows' dwmapi.dll (Desktop Window Manager), which Mono lacks: the launcher
   only asks it for a dark title bar, so every call answers success (S_OK) and changes nothing. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) { return 0; }
