/* Stand-in for Windows' user32.dll, which this machine lacks: just the three
   functions that src/Program.cs imports. Built by gcc into libuser32.so, which
   Mono loads for "user32.dll" from LD_LIBRARY_PATH. No global hotkey is
   registered here, so RegisterHotKey fails as it does on Windows when the key
   is taken; the tray menu and a left click on the star still open the lookup. */

int SetProcessDPIAware(void) { return 1; }

int RegisterHotKey(void *window, int id, unsigned int mods, unsigned int key) { return 0; }

int UnregisterHotKey(void *window, int id) { return 1; }
