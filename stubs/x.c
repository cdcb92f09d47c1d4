/* Stand-in for the native library "x.x" (the Windows C runtime, the C++ file stream and the
 * wave-out device), with only the functions that the library calls. The build compiles it
 * to libx.x.so beside vstidrv.dll. The wave-out device plays each buffer at once: it appends the
 * bytes to the raw PCM file named by the environment variable VSTIDRV_WAVE_OUT, when set. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

/* C runtime */

static uintptr_t cookie;

__attribute__((constructor)) static void init_cookie(void)
{
	cookie = ((uintptr_t)getpid() << 16 ^ (uintptr_t)time(NULL) ^ (uintptr_t)&cookie) | 1;
}

void *_encode_pointer(void *p) { return (void *)((uintptr_t)p ^ cookie); }

void *_decode_pointer(void *p) { return (void *)((uintptr_t)p ^ cookie); }

void _cexit(void) { fflush(NULL); }

void *new(unsigned size) { return malloc(size); }

void gh(void *p) { free(p); }

void Sleep(unsigned milliseconds) { usleep(milliseconds * 1000u); }

/* C++ file stream: closes the file that the stream holds, if any. */

struct __attribute__((packed)) ifstream { FILE *file; };

void gp(struct ifstream *s)
{
	if (s->file) {
		fclose(s->file);
		s->file = NULL;
	}
}

/* Wave-out device */

#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define MMSYSERR_ERROR 1u
#define WAVERR_UNPREPARED 34u

typedef struct { FILE *file; } HWAVEOUT;

typedef struct {
	uint16_t wFormatTag, nChannels;
	uint32_t nSamplesPerSec, nAvgBytesPerSec;
	uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct wavehdr {
	char *lpData;
	uint32_t dwBufferLength, dwBytesRecorded;
	uintptr_t dwUser;
	uint32_t dwFlags, dwLoops;
	struct wavehdr *lpNext;
	uintptr_t reserved;
} WAVEHDR;

unsigned waveOutOpen(HWAVEOUT **out, unsigned device, const WAVEFORMATEX *format,
                     unsigned callback, unsigned instance, unsigned flags)
{
	const char *path = getenv("VSTIDRV_WAVE_OUT");
	HWAVEOUT *h = calloc(1, sizeof *h);
	if (path && *path && !(h->file = fopen(path, "ab"))) {
		free(h);
		return MMSYSERR_ERROR;
	}
	*out = h;
	return 0;
}

unsigned waveOutPrepareHeader(HWAVEOUT *h, WAVEHDR *header, unsigned size)
{
	header->dwFlags = (header->dwFlags | WHDR_PREPARED) & ~WHDR_DONE;
	return 0;
}

unsigned waveOutWrite(HWAVEOUT *h, WAVEHDR *header, unsigned size)
{
	if (!(header->dwFlags & WHDR_PREPARED))
		return WAVERR_UNPREPARED;
	if (h->file)
		fwrite(header->lpData, 1, header->dwBufferLength, h->file);
	header->dwFlags |= WHDR_DONE;
	return 0;
}

unsigned waveOutUnprepareHeader(HWAVEOUT *h, WAVEHDR *header, unsigned size)
{
	header->dwFlags &= ~WHDR_PREPARED;
	return 0;
}

unsigned waveOutClose(HWAVEOUT *h)
{
	if (h->file)
		fclose(h->file);
	free(h);
	return 0;
}
