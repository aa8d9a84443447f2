/*
 * Stand-in for a serial port's modem lines, for the tests only (see ../../README.md).
 * The tests open a pseudo-terminal as the COM port; a pseudo-terminal has no modem lines and refuses
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY, which SerialPort.DtrEnable turns into an IOException.
 * Preloaded (LD_PRELOAD) into the test process, this lets those four requests succeed where the real call
 * fails with ENOTTY (TIOCMGET reports DTR, RTS, CTS, DSR and CD set) and changes nothing else.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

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
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        errno = 0;
        return 0;
    }
    return result;
}
