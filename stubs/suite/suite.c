/* Stand-in for KKMGMSuite.exe, the suite program that KKMWatcher keeps running.
   It runs until it is killed or, when SUITE_SECONDS is set, for that many seconds and
   then exits with SUITE_EXIT_CODE (default 0). It is native on purpose: the watcher
   knows the suite by Process.Modules[0], which for a managed program under Mono is mono. */
#include <stdlib.h>
#include <unistd.h>

int main(void)
{
    const char *seconds = getenv("SUITE_SECONDS");
    const char *code = getenv("SUITE_EXIT_CODE");

    if (seconds == NULL)
    {
        for (;;)
            pause();
    }
    sleep((unsigned) atoi(seconds));
    return code != NULL ? atoi(code) : 0;
}
