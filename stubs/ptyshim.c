/* Stand-in for a serial port's modem lines, preloaded with LD_PRELOAD.
 * Mono's SerialPort sets DTR/RTS when it opens a port. A pseudo-terminal (the device stand-in,
 * bridge.py) has no modem lines and answers ENOTTY, which Mono turns into an IOException.
 * Here TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC on such a terminal answer as a port with its lines low. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) && isatty(fd)) {
        switch (request) {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            return 0;
        }
    }
    return result;
}
