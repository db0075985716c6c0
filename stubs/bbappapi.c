/*
 * Stand-in for the handheld's card reader API (bbappapi.dll), which only the device has.
 * It is no driver: a swipe is a file. While a read runs, every 50 ms it looks for swipe.txt in
 * the working directory; a non-empty one is one swipe, line N holding track N's characters (an
 * empty or missing line: that track was not read). It reads the file, deletes it, keeps the
 * tracks as the last swipe and calls the read's callback once, on its own reader thread.
 * Error codes are Win32's: 6 wrong handle, 87 bad track, 122 too little room, 170 busy,
 * 232 no data, 1062 no such read running.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

enum { ERR_HANDLE = 6, ERR_TRACK = 87, ERR_ROOM = 122, ERR_BUSY = 170, ERR_NO_DATA = 232, ERR_NOT_RUNNING = 1062 };
enum { IDLE, PLAIN, RAW };
enum { TRACK_CHARS = 1024, RAW_BYTES = 3 * 2048 + 12 };

typedef void (*plain_callback)(uint32_t arg, const char *data);
typedef void (*raw_callback)(uint32_t arg, const char *data, unsigned char *raw);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t open_handle, last_handle;
static int sound[3];
static char tracks[3][TRACK_CHARS];	/* the last swipe; "" is a track not read */
static int mode;
static plain_callback plain_f;
static raw_callback raw_f;
static uint32_t callback_arg;
static pthread_t reader;
static unsigned generation;	/* bumped by each stop: a reader thread of an older one ends */

static int is_open(uint32_t h) { return open_handle != 0 && h == open_handle; }

static void join_tracks(char *out)
{
	out[0] = 0;
	for (int n = 0; n < 3; n++)
		strcat(out, tracks[n]);
}

/* Takes swipe.txt as the last swipe; 1 when there was one. Called with the lock held. */
static int take_swipe(void)
{
	FILE *f = fopen("swipe.txt", "r");
	if (!f)
		return 0;
	char line[3][TRACK_CHARS];
	int any = 0;
	for (int n = 0; n < 3; n++) {
		line[n][0] = 0;
		if (fgets(line[n], TRACK_CHARS, f))
			any = 1;
		line[n][strcspn(line[n], "\r\n")] = 0;
	}
	fclose(f);
	if (!any)
		return 0;
	unlink("swipe.txt");
	memcpy(tracks, line, sizeof tracks);
	for (int n = 0; n < 3; n++)
		if (tracks[n][0] && sound[n])
			fprintf(stderr, "beep: track %d\n", n + 1);
	return 1;
}

/* ISO 7811: each character's bits, least significant first, then an odd parity bit. */
static void encode_track(const char *text, int width, unsigned char *bits, unsigned char *count)
{
	int base = width == 6 ? 0x20 : 0x30, k = 0;
	for (; *text && k + width + 1 <= 1024; text++) {
		int value = (*text - base) & ((1 << width) - 1), ones = 0;
		for (int b = 0; b < width; b++) {
			bits[k] = (value >> b) & 1;
			ones += bits[k++];
		}
		bits[k++] = !(ones & 1);
	}
	for (int b = 0; b < 4; b++)
		count[b] = (unsigned char)(k >> (8 * b));
}

static void *reader_main(void *arg)
{
	unsigned mine = (unsigned)(uintptr_t)arg;
	char data[3 * TRACK_CHARS];
	unsigned char raw[RAW_BYTES];
	for (;;) {
		usleep(50000);
		pthread_mutex_lock(&lock);
		if (mine != generation) {
			pthread_mutex_unlock(&lock);
			return NULL;
		}
		int swiped = take_swipe(), m = mode;
		plain_callback pf = plain_f;
		raw_callback rf = raw_f;
		uint32_t a = callback_arg;
		if (swiped) {
			join_tracks(data);
			if (m == RAW) {
				memset(raw, 0, sizeof raw);
				for (int n = 0; n < 3; n++)
					encode_track(tracks[n], n == 0 ? 6 : 4, raw + 2048 * n, raw + 6144 + 4 * n);
			}
		}
		pthread_mutex_unlock(&lock);
		if (swiped && m == PLAIN)
			pf(a, data);
		else if (swiped)
			rf(a, data, raw);
	}
}

static uint32_t start(uint32_t h, int m, plain_callback pf, raw_callback rf, uint32_t arg)
{
	uint32_t rc = 0;
	pthread_mutex_lock(&lock);
	if (!is_open(h))
		rc = ERR_HANDLE;
	else if (mode != IDLE)
		rc = ERR_BUSY;
	else {
		mode = m;
		plain_f = pf;
		raw_f = rf;
		callback_arg = arg;
		pthread_create(&reader, NULL, reader_main, (void *)(uintptr_t)generation);
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

/* Ends the running read; called with the lock held, which it releases. It waits for the reader
 * thread to end, but not when called from that thread's callback. */
static void end_read(void)
{
	mode = IDLE;
	generation++;
	pthread_t t = reader;
	pthread_mutex_unlock(&lock);
	if (pthread_equal(t, pthread_self()))
		pthread_detach(t);
	else
		pthread_join(t, NULL);
}

static uint32_t stop(uint32_t h, int m)
{
	pthread_mutex_lock(&lock);
	uint32_t rc = !is_open(h) ? ERR_HANDLE : mode != m ? ERR_NOT_RUNNING : 0;
	if (rc == 0)
		end_read();
	else
		pthread_mutex_unlock(&lock);
	return rc;
}

uint32_t BBCardReaderOpen(uint32_t reserved)
{
	(void)reserved;
	pthread_mutex_lock(&lock);
	uint32_t h = 0;
	if (!open_handle) {
		h = open_handle = ++last_handle;
		sound[0] = sound[1] = sound[2] = 1;
		memset(tracks, 0, sizeof tracks);
	}
	pthread_mutex_unlock(&lock);
	return h;
}

uint32_t BBCardReaderClose(uint32_t h)
{
	pthread_mutex_lock(&lock);
	if (!is_open(h)) {
		pthread_mutex_unlock(&lock);
		return ERR_HANDLE;
	}
	open_handle = 0;
	if (mode != IDLE)
		end_read();
	else
		pthread_mutex_unlock(&lock);
	return 0;
}

uint32_t BBCardReaderStartAsyncReadData(uint32_t h, plain_callback f, uint32_t arg)
{
	return start(h, PLAIN, f, NULL, arg);
}

uint32_t BBCardReaderStopAsyncReadData(uint32_t h)
{
	return stop(h, PLAIN);
}

uint32_t BBCardReaderStartAsyncReadRawData(uint32_t h, raw_callback f, uint32_t arg)
{
	return start(h, RAW, NULL, f, arg);
}

uint32_t BBCardReaderStopAsyncReadRawData(uint32_t h)
{
	return stop(h, RAW);
}

uint32_t BBCardReaderGetReadTrack(uint32_t h, uint32_t *mask)
{
	pthread_mutex_lock(&lock);
	uint32_t rc = is_open(h) ? 0 : ERR_HANDLE;
	if (rc == 0) {
		*mask = 0;
		for (int n = 0; n < 3; n++)
			if (tracks[n][0])
				*mask |= 1u << n;
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

/* size in: the room in buf, in chars; out: the text's length, or on too little room the room needed. */
uint32_t BBCardReaderReadCardData(uint32_t h, uint32_t track, char *buf, int32_t *size)
{
	char text[3 * TRACK_CHARS];
	uint32_t rc = 0;
	pthread_mutex_lock(&lock);
	if (!is_open(h))
		rc = ERR_HANDLE;
	else if (track > 3)
		rc = ERR_TRACK;
	else {
		if (track == 0)
			join_tracks(text);
		else
			strcpy(text, tracks[track - 1]);
		int32_t length = (int32_t)strlen(text);
		if (length == 0)
			rc = ERR_NO_DATA;
		else if (*size < length + 1) {
			rc = ERR_ROOM;
			*size = length + 1;
		} else {
			memcpy(buf, text, length + 1);
			*size = length;
		}
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

uint32_t BBCardReaderEnableTrackSound(uint32_t h, int32_t track, int32_t enable)
{
	uint32_t rc = 0;
	pthread_mutex_lock(&lock);
	if (!is_open(h))
		rc = ERR_HANDLE;
	else if (track < 1 || track > 3)
		rc = ERR_TRACK;
	else
		sound[track - 1] = enable != 0;
	pthread_mutex_unlock(&lock);
	return rc;
}
