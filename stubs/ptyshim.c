/* Stand-in for a serial port's modem lines, an LD_PRELOAD library for tries and tests here.
 * Mono's SerialPort sets DTR while opening a port, and a pseudo-terminal refuses that ioctl
 * with ENOTTY, so Open fails. This makes TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed
 * when the real call fails with ENOTTY, and changes nothing else.
 * Build: gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl */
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
	int res;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	res = real_ioctl(fd, request, arg);
	if (res == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
			*(int *)arg = 0;
		res = 0;
	}
	return res;
}
