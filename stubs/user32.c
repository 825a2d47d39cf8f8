/* Stand-in for Windows' user32.dll, of which the program calls GetSystemMenu and AppendMenu (in the
   TPMControlWindow constructor). Built by Stubs.csproj with gcc and mapped by the dllmap in
   src/App.config. This host has no system menu to extend: the calls answer as on success. */

int GetSystemMenu(int hwnd, int revert)
{
    (void)revert;
    return hwnd;
}

int AppendMenu(int menu, int flags, int id, const char *text)
{
    (void)flags;
    (void)id;
    (void)text;
    return menu != 0;
}
