/*
 * Stand-in for a serial device's modem lines, loaded with LD_PRELOAD: a pseudo-terminal has no
 * DTR, RTS or other modem lines, so the TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC requests that
 * Mono's SerialPort makes fail there with ENOTTY. This wraps ioctl so that on a terminal they
 * succeed instead, TIOCMGET reporting no lines set; every other call is passed on unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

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
	if (result == -1 && errno == ENOTTY && isatty(fd)
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}
