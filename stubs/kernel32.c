/*
 * Stand-in, not the real thing: kernel32's serial-port functions, as SerialNET's Win32 class
 * imports them, and a loopback plug on the port, for machines without Windows or a serial device.
 * Built into libkernel32.so; SerialNET.dll.config maps kernel32.dll to it under Mono.
 *
 * Port COMn ("COMn:" or "\\.\COMn") is present while a file named COMn exists in the folder
 * that SERIAL_STUB_DIR names (the current folder when unset); deleting it unplugs the device.
 * The plug sends written bytes back to be read, RTS to CTS and RI, and DTR to DSR and DCD.
 * A failing call sets errno to the Windows error code, which Marshal.GetLastWin32Error reads.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_BAD_COMMAND 22
#define MAX_PORTS 256
#define BUFFER_SIZE 65536

typedef struct {
	uint32_t DCBlength, BaudRate, Flags;
	uint16_t wReserved, XonLim, XoffLim;
	uint8_t ByteSize, Parity, StopBits;
	char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	uint16_t wReserved1;
} DCB;

typedef struct {
	uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
	uint32_t WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

static struct {
	int open, dtr, rts;
	char path[4096];
	size_t len;
	unsigned char data[BUFFER_SIZE];
} ports[MAX_PORTS];

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int fail (int code) {
	pthread_mutex_unlock (&lock);
	errno = code;
	return 0;
}

/* Unlocks and returns INVALID_HANDLE_VALUE with errno set. */
static void *no_handle (int code) {
	fail (code);
	return (void *) -1;
}

/* Locks and returns the port number of an open handle, or 0 (unlocked, errno set). */
static int port_of (void *handle) {
	intptr_t n = (intptr_t) handle;
	pthread_mutex_lock (&lock);
	if (n <= 0 || n >= MAX_PORTS || !ports[n].open)
		return fail (ERROR_INVALID_HANDLE);
	return (int) n;
}

static int plugged (int n) {
	return access (ports[n].path, F_OK) == 0;
}

void *CreateFile (const char *name, uint32_t access_mode, int share_mode, void *security,
		int creation, int flags, void *template_file) {
	const char *dir = getenv ("SERIAL_STUB_DIR");
	char *end;
	const char *suffix = ":";
	long n;

	/* "COMn:" or "\\.\COMn"; as on Windows, COM10 and up only in the second form */
	if (strncmp (name, "\\\\.\\", 4) == 0) {
		name += 4;
		suffix = "";
	}
	n = strncmp (name, "COM", 3) == 0 ? strtol (name + 3, &end, 10) : 0;
	pthread_mutex_lock (&lock);
	if (n <= 0 || n >= MAX_PORTS || strcmp (end, suffix) != 0 || (n >= 10 && *suffix))
		return no_handle (ERROR_FILE_NOT_FOUND);
	snprintf (ports[n].path, sizeof ports[n].path, "%s/COM%ld", dir ? dir : ".", n);
	if (!plugged (n))
		return no_handle (ERROR_FILE_NOT_FOUND);
	if (ports[n].open)
		return no_handle (ERROR_ACCESS_DENIED);
	ports[n].open = 1;
	ports[n].len = 0;
	pthread_mutex_unlock (&lock);
	return (void *) (intptr_t) n;
}

int CloseHandle (void *handle) {
	int n = port_of (handle);
	if (!n)
		return 0;
	ports[n].open = 0;
	pthread_mutex_unlock (&lock);
	return 1;
}

int ReadFile (void *handle, unsigned char *buffer, int size, int *read, int overlapped) {
	int n = port_of (handle);
	if (!n)
		return 0;
	if (!plugged (n))
		return fail (ERROR_BAD_COMMAND);
	*read = ports[n].len < (size_t) size ? (int) ports[n].len : size;
	memcpy (buffer, ports[n].data, *read);
	memmove (ports[n].data, ports[n].data + *read, ports[n].len - *read);
	ports[n].len -= *read;
	pthread_mutex_unlock (&lock);
	return 1;
}

int WriteFile (void *handle, const unsigned char *buffer, int size, int *written, int overlapped) {
	int n = port_of (handle);
	if (!n)
		return 0;
	if (!plugged (n))
		return fail (ERROR_BAD_COMMAND);
	*written = BUFFER_SIZE - ports[n].len < (size_t) size ? (int) (BUFFER_SIZE - ports[n].len) : size;
	memcpy (ports[n].data + ports[n].len, buffer, *written);
	ports[n].len += *written;
	pthread_mutex_unlock (&lock);
	return 1;
}

int GetCommModemStatus (void *handle, int *status) {
	int n = port_of (handle);
	if (!n)
		return 0;
	/* MS_CTS_ON and MS_RING_ON from RTS, MS_DSR_ON and MS_RLSD_ON from DTR */
	*status = (ports[n].rts ? 0x10 | 0x40 : 0) | (ports[n].dtr ? 0x20 | 0x80 : 0);
	pthread_mutex_unlock (&lock);
	return 1;
}

int EscapeCommFunction (void *handle, int function) {
	int n = port_of (handle);
	if (!n)
		return 0;
	if (function == 3 || function == 4)		/* SETRTS, CLRRTS */
		ports[n].rts = function == 3;
	if (function == 5 || function == 6)		/* SETDTR, CLRDTR */
		ports[n].dtr = function == 5;
	pthread_mutex_unlock (&lock);
	return 1;
}

int PurgeComm (void *handle, int flags) {
	int n = port_of (handle);
	if (!n)
		return 0;
	if (flags & 0x8)				/* PURGE_RXCLEAR */
		ports[n].len = 0;
	pthread_mutex_unlock (&lock);
	return 1;
}

int SetCommState (void *handle, DCB *dcb) {
	int n = port_of (handle);
	int dtr_control = (dcb->Flags >> 4) & 3, rts_control = (dcb->Flags >> 12) & 3;
	if (!n)
		return 0;
	/* DTR_CONTROL and RTS_CONTROL: ENABLE (1) and HANDSHAKE (2) raise the line */
	ports[n].dtr = dtr_control == 1 || dtr_control == 2;
	ports[n].rts = rts_control == 1 || rts_control == 2;
	pthread_mutex_unlock (&lock);
	return 1;
}

int SetCommTimeouts (void *handle, COMMTIMEOUTS *timeouts) {
	int n = port_of (handle);
	if (!n)
		return 0;
	/* ReadFile always returns at once, as the timeouts Port sets ask */
	pthread_mutex_unlock (&lock);
	return 1;
}
