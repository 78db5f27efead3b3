/* Stand-in for the modem lines of a serial cable: a Linux pseudo-terminal has no DTR/RTS, so
 * ioctl(TIOCMGET/TIOCMSET) fails there with ENOTTY and SerialPort.Open throws for a driver that
 * enables them (BrDcModbusService). Preloaded into the test host, this keeps the line bits per
 * file descriptor where the terminal cannot; every other ioctl goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FD 4096
static int line_bits[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY && fd >= 0 && fd < MAX_FD)
    {
        if (request == TIOCMGET) { *(int *)arg = line_bits[fd]; return 0; }
        if (request == TIOCMSET) { line_bits[fd] = *(int *)arg; return 0; }
    }
    return result;
}
