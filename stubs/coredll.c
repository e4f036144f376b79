/*
 * Stand-in for coredll, Windows CE's system library, as Rs232c calls it through
 * [DllImport("coredll")]. Built with gcc into libcoredll.so beside SimpleLogger.exe, it does the
 * real work with POSIX calls: "COM1:" opens the device path named by the environment variable COM1,
 * SetCommState sets up the tty with termios, and ReadFile waits up to the SetCommTimeouts budget.
 * A handle is the file descriptor.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

/* Field for field as the C# DCB and COMMTIMEOUTS in Rs232c.cs. */
typedef struct {
	int32_t DCBLength;
	int32_t BaudRate;
	int32_t fBitFields;
	int16_t wReserved;
	int16_t XonLim;
	int16_t XoffLim;
	uint8_t ByteSize;
	uint8_t Parity;
	uint8_t StopBits;
	uint8_t XonChar;
	uint8_t XoffChar;
	uint8_t ErrorChar;
	uint8_t EofChar;
	uint8_t EvtChar;
} DCB;

typedef struct {
	int32_t ReadIntervalTimeout;
	int32_t ReadTotalTimeoutMultiplier;
	int32_t ReadTotalTimeoutConstant;
	int32_t WriteTotalTimeoutMultiplier;
	int32_t WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

#define fOutxCtsFlow 0x00000004
#define fOutX 0x00000100
#define fInX 0x00000200

/* The read budget of the last SetCommTimeouts; SimpleLogger opens one port at a time. */
static COMMTIMEOUTS timeouts;

/* "COM1:" names the device path in the environment variable COM1; -1 when there is none. */
int CreateFile(const char *name, uint32_t access, uint32_t share, uint32_t security,
		uint32_t disposition, uint32_t flags, uint32_t templateFile) {
	char var[32];
	size_t length = strcspn(name, ":");
	if (length >= sizeof(var)) return -1;
	memcpy(var, name, length);
	var[length] = '\0';
	const char *path = getenv(var);
	if (path == NULL || *path == '\0') return -1;
	return open(path, O_RDWR | O_NOCTTY);
}

static speed_t ToSpeed(int baudRate) {
	switch (baudRate) {
	case 110: return B110;
	case 300: return B300;
	case 600: return B600;
	case 1200: return B1200;
	case 2400: return B2400;
	case 4800: return B4800;
	case 9600: return B9600;
	case 19200: return B19200;
	case 38400: return B38400;
	case 57600: return B57600;
	case 115200: return B115200;
	default: return B0;	/* termios has no other rates, 14400 among them */
	}
}

int SetCommState(int handle, DCB *dcb) {
	struct termios tio;
	speed_t speed = ToSpeed(dcb->BaudRate);
	if (speed == B0 || tcgetattr(handle, &tio) != 0) return 0;
	cfmakeraw(&tio);
	cfsetispeed(&tio, speed);
	cfsetospeed(&tio, speed);
	tio.c_cflag |= CLOCAL | CREAD;
	tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB | CRTSCTS);
	tio.c_cflag |= dcb->ByteSize == 7 ? CS7 : CS8;
	if (dcb->Parity == 1) tio.c_cflag |= PARENB | PARODD;
	else if (dcb->Parity == 2) tio.c_cflag |= PARENB;
	if (dcb->StopBits != 0) tio.c_cflag |= CSTOPB;	/* 1.5 and 2 stop bits */
	if (dcb->fBitFields & fOutxCtsFlow) tio.c_cflag |= CRTSCTS;
	tio.c_iflag &= ~(IXON | IXOFF);
	if (dcb->fBitFields & fOutX) tio.c_iflag |= IXON;
	if (dcb->fBitFields & fInX) tio.c_iflag |= IXOFF;
	tio.c_cc[VSTART] = dcb->XonChar;
	tio.c_cc[VSTOP] = dcb->XoffChar;
	return tcsetattr(handle, TCSANOW, &tio) == 0;
}

int SetCommTimeouts(int handle, COMMTIMEOUTS *commTimeouts) {
	timeouts = *commTimeouts;
	return 1;
}

static long NowMs(void) {
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return now.tv_sec * 1000L + now.tv_nsec / 1000000L;
}

/* Waits for up to the total budget, or the interval after the first byte; 0 bytes on time-out. */
int ReadFile(int handle, void *buffer, int toRead, int *bytesRead, int overlapped) {
	long deadline = NowMs() + timeouts.ReadTotalTimeoutConstant
		+ (long)timeouts.ReadTotalTimeoutMultiplier * toRead;
	int count = 0;
	*bytesRead = 0;
	while (count < toRead) {
		long wait = deadline - NowMs();
		if (count > 0 && timeouts.ReadIntervalTimeout > 0 && timeouts.ReadIntervalTimeout < wait)
			wait = timeouts.ReadIntervalTimeout;
		if (wait <= 0) break;
		struct pollfd pfd = { handle, POLLIN, 0 };
		int ready = poll(&pfd, 1, (int)wait);
		if (ready < 0 && errno == EINTR) continue;	/* Mono's own signals */
		if (ready < 0) return 0;
		if (ready == 0) break;
		ssize_t n = read(handle, (char *)buffer + count, toRead - count);
		if (n < 0 && errno == EINTR) continue;
		if (n <= 0) return 0;
		count += n;
		*bytesRead = count;
	}
	return 1;
}

int WriteFile(int handle, const void *buffer, int toWrite, int *written, int overlapped) {
	ssize_t n = write(handle, buffer, toWrite);
	*written = n < 0 ? 0 : (int)n;
	return n == toWrite;
}

int CloseHandle(int handle) {
	return close(handle) == 0;
}
