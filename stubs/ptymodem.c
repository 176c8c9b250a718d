/*
 * Stand-in for the modem lines of a serial device, used with a pseudo-terminal pair (socat) that
 * stands in for the serial port. A pseudo-terminal has no modem lines, so the DTR/RTS ioctls that
 * Mono's SerialPort issues when it opens a port fail there with ENOTTY. Loaded with LD_PRELOAD, this
 * answers those calls as a line with no signals set; every other call goes on to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}
