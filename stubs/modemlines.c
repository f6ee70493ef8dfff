/* Stand-in for a serial line's modem lines, for LD_PRELOAD: Mono sets DTR and RTS with TIOCMGET and
 * TIOCMSET, which a pseudo-terminal does not have. Where the device refuses them, these calls keep
 * the lines' bits per descriptor, as a serial line would; every other call goes to the C library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == 0 || errno != ENOTTY || fd < 0 || fd >= 1024)
        return result;
    switch (request) {
    case TIOCMGET: *(int *)arg = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *(int *)arg; return 0;
    case TIOCMBIS: lines[fd] |= *(int *)arg; return 0;
    case TIOCMBIC: lines[fd] &= ~*(int *)arg; return 0;
    }
    return result;
}
