/* Stand-in for Windows' DWM (dwmapi.dll) under Mono: DwmSetWindowAttribute only, which accepts
   every attribute and answers S_OK. Built as libdwmapi.so; not used on Windows. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return 0;
}
