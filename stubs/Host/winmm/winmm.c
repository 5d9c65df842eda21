// Plain stand-in for the operating system's wave-out audio calls the mod makes (waveOutOpen, waveOutPrepareHeader,
// waveOutUnprepareHeader, waveOutWrite, waveOutReset, waveOutClose), built for machines that lack them. An opened
// device plays the buffers written to it one after another, each for as long as its bytes last at the opened rate,
// then flags it done, as a sound card does; no sound leaves the machine.
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSec; uint16_t blockAlign, bits, cbSize; } WaveFormatEx;
typedef struct WaveHdr { char *data; uint32_t length, recorded; uintptr_t user; volatile uint32_t flags, loops; struct WaveHdr *next; uintptr_t reserved; } WaveHdr;

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16 };
enum { MMSYSERR_NOERROR = 0, MMSYSERR_INVALHANDLE = 5, MMSYSERR_INVALPARAM = 11, WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };

typedef struct
{
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WaveHdr *head, *tail;   // written, not yet played out
    uint32_t bytesPerSec;
    unsigned resets;
    int open;
    pthread_t player;
} Device;

static void add_ns(struct timespec *t, uint64_t ns)
{
    ns += (uint64_t)t->tv_nsec;
    t->tv_sec += (time_t)(ns / 1000000000u);
    t->tv_nsec = (long)(ns % 1000000000u);
}

static int before(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

// The device's clock: the head buffer ends its length after the previous one ended (or after now, when the device
// was idle); then it is taken off the queue and flagged done.
static void *play(void *arg)
{
    Device *d = arg;
    struct timespec playhead;
    clock_gettime(CLOCK_REALTIME, &playhead);
    pthread_mutex_lock(&d->lock);
    while (d->open)
    {
        if (!d->head) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        WaveHdr *h = d->head;
        unsigned resets = d->resets;
        struct timespec now;
        clock_gettime(CLOCK_REALTIME, &now);
        if (before(&playhead, &now)) playhead = now;
        add_ns(&playhead, (uint64_t)h->length * 1000000000u / d->bytesPerSec);
        int r = 0;
        while (d->open && d->resets == resets && r != ETIMEDOUT) r = pthread_cond_timedwait(&d->wake, &d->lock, &playhead);
        if (!d->open || d->resets != resets) { clock_gettime(CLOCK_REALTIME, &playhead); continue; }
        d->head = h->next;
        if (!d->head) d->tail = NULL;
        h->next = NULL;
        h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveOutOpen(Device **out, int device, const WaveFormatEx *format, void *callback, void *instance, int flags)
{
    if (!out || !format) return MMSYSERR_INVALPARAM;
    if (format->tag != 1 || format->bytesPerSec == 0) return WAVERR_BADFORMAT;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_INVALPARAM;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    d->bytesPerSec = format->bytesPerSec;
    d->open = 1;
    if (pthread_create(&d->player, NULL, play, d) != 0) { free(d); return MMSYSERR_INVALPARAM; }
    *out = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Device *d, WaveHdr *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof *h) return MMSYSERR_INVALPARAM;
    h->flags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(Device *d, WaveHdr *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof *h) return MMSYSERR_INVALPARAM;
    if (h->flags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->flags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(Device *d, WaveHdr *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof *h) return MMSYSERR_INVALPARAM;
    if (!(h->flags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->next = NULL;
    if (d->tail) d->tail->next = h; else d->head = h;
    d->tail = h;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

// Stops playing: every buffer still queued comes back flagged done.
int waveOutReset(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (WaveHdr *h = d->head, *next; h; h = next)
    {
        next = h->next;
        h->next = NULL;
        h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    d->head = d->tail = NULL;
    d->resets++;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutClose(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->open = 0;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->player, NULL);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}
