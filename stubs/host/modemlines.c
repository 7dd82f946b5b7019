/* Stand-in for a USB serial adapter's modem lines, for the emulated boards of stubs/board.
 * A pseudo-terminal refuses TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which Mono's SerialPort makes on
 * open and for DTR/RTS. Preloaded by stubs/env.sh, this lets exactly those four calls succeed on a
 * pseudo-terminal (lines read as DSR, CTS and CD up); every other ioctl goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int is_pty(int fd) {
    struct stat st;
    /* Unix98 pseudo-terminal slaves have majors 136-143; the master /dev/ptmx is 5:2. */
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode)) return 0;
    return (major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) || st.st_rdev == makedev(5, 2);
}

int ioctl(int fd, unsigned long request, ...) {
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real(fd, request, arg);
    if (r != 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pty(fd)) {
        if (request == TIOCMGET && arg) *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        errno = 0;
        return 0;
    }
    return r;
}
