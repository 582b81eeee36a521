/* Stand-in for the serial push-button device, for machines without one: an LD_PRELOAD
 * library that lets a pseudo-terminal accept the modem-line ioctls (TIOCMGET, TIOCMSET,
 * TIOCMBIS, TIOCMBIC) that Mono's SerialPort issues for DtrEnable/RtsEnable. When the real
 * call fails with ENOTTY or EINVAL it answers as a serial adapter would: the lines set by the
 * process are kept per process and TIOCMGET reports them plus CTS, DSR and CD. Every other
 * call passes through unchanged. Built by pushbutton.sh: gcc -shared -fPIC -o modemlines.so
 * modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines; /* DTR/RTS as last set by this process */

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc, saved;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real(fd, request, arg);
    if (rc != -1 || (errno != ENOTTY && errno != EINVAL))
        return rc;
    saved = errno;
    switch (request) {
    case TIOCMGET:
        *(int *)arg = __atomic_load_n(&lines, __ATOMIC_SEQ_CST) | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET:
        __atomic_store_n(&lines, *(const int *)arg & (TIOCM_DTR | TIOCM_RTS), __ATOMIC_SEQ_CST);
        return 0;
    case TIOCMBIS:
        __atomic_or_fetch(&lines, *(const int *)arg & (TIOCM_DTR | TIOCM_RTS), __ATOMIC_SEQ_CST);
        return 0;
    case TIOCMBIC:
        __atomic_and_fetch(&lines, ~*(const int *)arg, __ATOMIC_SEQ_CST);
        return 0;
    }
    errno = saved;
    return rc;
}
