/* Stand-in for the modem lines (DTR, RTS, CTS...) and the parity of a serial line.
 * A pty has neither: TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail with ENOTTY, so .NET's
 * SerialPort cannot open it with DtrEnable/RtsEnable, and glibc's tcsetattr fails with EINVAL
 * when the pty drops a requested PARENB (even parity). Preloaded (LD_PRELOAD=libmodemlines.so),
 * ioctl passes every call on and turns those ENOTTY failures into success (TIOCMGET reads 0),
 * and tcsetattr turns EINVAL into success. The bytes on the line do not change.
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*next)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int rc;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!next)
		next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	rc = next(fd, request, arg);
	if (rc == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
			*(int *)arg = 0;
		rc = 0;
	}
	return rc;
}

int tcsetattr(int fd, int actions, const struct termios *termios)
{
	static int (*next)(int, int, const struct termios *);
	int rc;

	if (!next)
		next = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
	rc = next(fd, actions, termios);
	if (rc == -1 && errno == EINVAL)
		rc = 0;
	return rc;
}
