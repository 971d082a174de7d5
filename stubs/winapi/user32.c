/* Stand-in for Windows' user32.dll on Linux: Mono loads this libuser32.so for
   [DllImport("user32.dll")] when it lies beside KKMWatcher.exe. These machines have no
   remote desktop sessions, so every metric (SM_REMOTESESSION among them) reads 0. */

int GetSystemMetrics(int index)
{
    (void) index;
    return 0;
}
