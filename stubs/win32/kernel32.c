/* Stand-in for the debugger checks of Windows' kernel32.dll: a tracer attached to this process
   (TracerPid in /proc/self/status) counts as a debugger. Loaded with LD_PRELOAD, since Mono
   looks kernel32 up in its own process. */
#include <stdio.h>
#include <string.h>

static int traced(void)
{
    char line[256];
    int pid = 0;
    FILE *f = fopen("/proc/self/status", "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "TracerPid: %d", &pid) == 1)
            break;
    fclose(f);
    return pid != 0;
}

int IsDebuggerPresent(void)
{
    return traced();
}

int CheckRemoteDebuggerPresent(void *process, int *present)
{
    (void)process;
    *present = traced();
    return 1;
}
