/* Stand-in for Windows' psapi.dll on Linux: Mono loads this libpsapi.so for
   [DllImport("psapi.dll")] when it lies beside KKMWatcher.exe. */
#include <malloc.h>

int EmptyWorkingSet(void *process)
{
    (void) process;
    malloc_trim(0);
    return 1;
}
