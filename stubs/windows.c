/* Stand-in for the Windows calls of src/Program.cs (Kernel32.dll and msvcrt.dll), for Linux:
   auto-reset events, and the console's _kbhit and _getch. */
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef struct { pthread_mutex_t lock; pthread_cond_t cond; int set; } Event;

void *CreateEvent(const char *lpEventAttributes, int bManualReset, int bInitialState, const char *lpName)
{
    Event *e = calloc(1, sizeof *e);
    pthread_mutex_init(&e->lock, NULL);
    pthread_cond_init(&e->cond, NULL);
    e->set = bInitialState;
    return e;
}

void SetEvent(Event *e)
{
    pthread_mutex_lock(&e->lock);
    e->set = 1;
    pthread_cond_signal(&e->cond);
    pthread_mutex_unlock(&e->lock);
}

int CloseHandle(Event *e)
{
    pthread_cond_destroy(&e->cond);
    pthread_mutex_destroy(&e->lock);
    free(e);
    return 1;
}

/* 0 (WAIT_OBJECT_0) when the event is set within the time given, resetting it; else WAIT_TIMEOUT. */
int WaitForSingleObject(Event *e, int dwMilliseconds)
{
    struct timespec t;
    int rc = 0;
    clock_gettime(CLOCK_REALTIME, &t);
    t.tv_sec += dwMilliseconds / 1000;
    t.tv_nsec += dwMilliseconds % 1000 * 1000000L;
    if (t.tv_nsec >= 1000000000L) { t.tv_sec++; t.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&e->lock);
    while (!e->set && rc != ETIMEDOUT)
        rc = pthread_cond_timedwait(&e->cond, &e->lock, &t);
    rc = e->set ? 0 : 0x102;
    e->set = 0;
    pthread_mutex_unlock(&e->lock);
    return rc;
}

/* On a terminal, a key counts without Enter and is not echoed; the terminal is restored at exit. */
static struct termios saved;
static int keyMode;

static void RestoreTerminal(void) { tcsetattr(0, TCSANOW, &saved); }

static void KeyMode(void)
{
    struct termios t;
    if (keyMode || tcgetattr(0, &saved)) return;
    keyMode = 1;
    t = saved;
    t.c_lflag &= ~(ICANON | ECHO);
    tcsetattr(0, TCSANOW, &t);
    atexit(RestoreTerminal);
}

int _kbhit(void)
{
    struct pollfd p = { 0, POLLIN, 0 };
    KeyMode();
    return poll(&p, 1, 0) > 0;
}

int _getch(void)
{
    unsigned char c;
    KeyMode();
    return read(0, &c, 1) == 1 ? c : -1;
}
