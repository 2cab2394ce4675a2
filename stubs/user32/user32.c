/* Stand-in for Windows' user32.dll, which has no keyboard or mouse to watch here: GetLastInputInfo
   takes the modification time of the file last_input in the working folder as the time of the last
   input, so touching that file is an input. */
#include <stdint.h>
#include <sys/stat.h>
#include <time.h>

typedef struct
{
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

static int64_t Milliseconds(struct timespec time)
{
    return (int64_t)time.tv_sec * 1000 + time.tv_nsec / 1000000;
}

/* dwTime is a tick count as Environment.TickCount reads it on Linux: CLOCK_MONOTONIC_COARSE in
   milliseconds, cut to 32 bits. */
int GetLastInputInfo(LASTINPUTINFO *info)
{
    struct stat input;
    struct timespec now;
    struct timespec ticks;

    if (info->cbSize != sizeof(LASTINPUTINFO) || stat("last_input", &input) != 0)
    {
        return 0;
    }

    clock_gettime(CLOCK_REALTIME, &now);
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ticks);
    info->dwTime = (uint32_t)(Milliseconds(ticks) - (Milliseconds(now) - Milliseconds(input.st_mtim)));
    return 1;
}
