/* Part of the stand-in for the board's USB serial link, not of the program. A pseudo-terminal has
   no modem lines, so Mono's SerialPort.Open fails setting DTR and RTS (TIOCMGET and TIOCMSET give
   ENOTTY). Loaded with LD_PRELOAD, this answers those two requests with success (TIOCMGET: no lines
   set) when the real ioctl fails with ENOTTY, and passes every other call through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
