/*
 * Stand-in for a serial port's modem-control lines (DTR, RTS, CTS...) on a pty pair. The serial
 * tests and simulators use pty pairs in place of serial hardware; a pty has no modem lines, so the
 * ioctls that read or set them fail with ENOTTY, and Mono's SerialPort.Open fails with it. Loaded
 * with LD_PRELOAD, this library lets those ioctls succeed on such a device (lines read as off).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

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
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
