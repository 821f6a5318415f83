/* Stand-in for a serial device's modem lines: preloaded (LD_PRELOAD), it answers the modem-line
 * ioctls TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC with success, which a pseudo-terminal refuses,
 * so that Mono's SerialPort opens the pty that serial-device.sh links as COM3. Every other ioctl
 * goes on to the C library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next_ioctl)(int, unsigned long, void *);
    va_list args;
    void *argument;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
    {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }

    if (!next_ioctl)
        next_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    return next_ioctl(fd, request, argument);
}
