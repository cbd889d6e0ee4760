/*
 * Stand-in for a serial port's modem-control lines (DTR, RTS, ...), preloaded with LD_PRELOAD.
 * A pty (socat's pty pair) has no such lines, so the kernel answers TIOCMGET/TIOCMSET/TIOCMBIS/
 * TIOCMBIC with ENOTTY and a SerialPort that sets DtrEnable never opens. Here those four calls
 * succeed on a pty: the lines are kept in one word per process, as a real port's driver would
 * keep them. Every other ioctl goes to libc unchanged.
 *
 * Build: gcc -shared -fPIC -o stubs/ttyshim/libttyshim.so stubs/ttyshim/ttyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && arg)
    {
        switch (request)
        {
        case TIOCMGET: *(int *)arg = lines; return 0;
        case TIOCMSET: lines = *(int *)arg; return 0;
        case TIOCMBIS: lines |= *(int *)arg; return 0;
        case TIOCMBIC: lines &= ~*(int *)arg; return 0;
        }
    }
    return rc;
}
