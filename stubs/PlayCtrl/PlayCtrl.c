/*
 * Stand-in for PlayCtrl.dll, the native player library (decoder and renderer) that exists only
 * for Windows. Built as libPlayCtrl.so, which Mono loads for DllImport("PlayCtrl.dll"). It
 * exports only the calls that PlayerSDKHC makes, with the types that PlayCtrl.cs declares.
 *
 * It plays its own record format, not the real one: a 40-byte head (the ASCII tag "PCTL", then
 * little-endian int32 width, height and frame rate at offsets 4, 8 and 12, the rest zero), then
 * frames of width*height*3/2 bytes each (YV12).
 *
 * Showing a frame clears the window (an X11 window id, as a WinForms control's Handle is under
 * Mono) to a grey taken from the frame's first Y byte, then calls the draw function with a
 * libgdiplus Graphics on that window as hDc. PlayM4_SetFileEndMsg only keeps the window and the
 * message: under Mono there is no message queue that native code can post to.
 */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_PORT 500
#define HEAD_LEN 40
#define T_YV12 12 /* the stand-in's own type code for YV12 frames */

typedef struct { int nWidth, nHeight, nStamp, nType, nFrameRate; } FRAME_INFO;
typedef void (*DecCBFun)(int nPort, void *pBuf, int nSize, FRAME_INFO *pFrameInfo, int nReserved1, int nReserved2);
typedef void (*DrawFun)(int nPort, void *hDc, int nUser);

extern int GdipCreateFromXDrawable_linux(Drawable d, Display *dpy, void **graphics);
extern int GdipDeleteGraphics(void *graphics);

typedef struct {
    int used, file, stream, playing;
    int width, height, rate;
    long frames, cur;           /* frames of the file; the current frame */
    unsigned char *grey;        /* each frame's first Y byte */
    int speed, paused, redraw, quit, running, started;
    pthread_t thread;
    pthread_cond_t cond;
    unsigned long window;
    void *endWnd;
    unsigned int endMsg;
    DrawFun draw;
    int drawUser;
    unsigned short openMode, decCBStream;
    DecCBFun dec;
    unsigned char *pending;     /* stream bytes not yet a whole frame */
    long pendingLen, decoded;
    unsigned char *picture;     /* the decoded frame, valid only during the decode callback */
} Port;

static Port ports[MAX_PORT];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;        /* one connection for the whole process */
static pthread_once_t displayOnce = PTHREAD_ONCE_INIT;

static void open_display(void) { display = XOpenDisplay(NULL); }

static Port *taken(int nPort)
{
    return nPort >= 0 && nPort < MAX_PORT && ports[nPort].used ? &ports[nPort] : NULL;
}

static long frame_size(const Port *p) { return (long)p->width * p->height * 3 / 2; }

static int read_head(Port *p, const unsigned char *head)
{
    int v[3];
    if (memcmp(head, "PCTL", 4) != 0)
        return 0;
    for (int i = 0; i < 3; i++)
        v[i] = head[4 + 4 * i] | head[5 + 4 * i] << 8 | head[6 + 4 * i] << 16 | head[7 + 4 * i] << 24;
    if (v[0] <= 0 || v[1] <= 0 || v[2] <= 0)
        return 0;
    p->width = v[0];
    p->height = v[1];
    p->rate = v[2];
    return 1;
}

/* Shows one frame; called without the lock, as it calls into managed code. */
static void show(int nPort, unsigned long window, DrawFun draw, int user, unsigned char grey)
{
    XWindowAttributes attr;
    XColor color;
    void *graphics = NULL;
    if (!window)
        return;
    pthread_once(&displayOnce, open_display);
    if (!display || !XGetWindowAttributes(display, window, &attr))
        return;
    color.red = color.green = color.blue = grey * 257;
    if (XAllocColor(display, attr.colormap, &color)) {
        GC gc = XCreateGC(display, window, 0, NULL);
        XSetForeground(display, gc, color.pixel);
        XFillRectangle(display, window, gc, 0, 0, attr.width, attr.height);
        XFreeGC(display, gc);
    }
    if (draw && GdipCreateFromXDrawable_linux(window, display, &graphics) == 0) {
        draw(nPort, graphics, user);
        GdipDeleteGraphics(graphics);
    }
    XFlush(display);
}

/* The clock of a port: shows frame after frame at the frame rate times 2^speed. */
static void *run_clock(void *arg)
{
    Port *p = arg;
    int nPort = (int)(p - ports);
    pthread_mutex_lock(&lock);
    while (!p->quit && p->cur < p->frames) {
        if (p->paused && !p->redraw) {
            pthread_cond_wait(&p->cond, &lock);
            continue;
        }
        p->redraw = 0;
        long shown = p->cur;
        unsigned long window = p->window;
        DrawFun draw = p->draw;
        int user = p->drawUser;
        unsigned char grey = p->grey[shown];
        pthread_mutex_unlock(&lock);
        show(nPort, window, draw, user, grey);
        pthread_mutex_lock(&lock);

        long us = 1000000L / p->rate;
        us = p->speed >= 0 ? us >> p->speed : us << -p->speed;
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += (until.tv_nsec + us * 1000) / 1000000000L;
        until.tv_nsec = (until.tv_nsec + us * 1000) % 1000000000L;
        while (!p->quit && !p->paused && !p->redraw
               && pthread_cond_timedwait(&p->cond, &lock, &until) == 0)
            ;
        if (!p->quit && !p->paused && !p->redraw && p->cur == shown)
            p->cur++;
    }
    p->running = 0;
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Starts the clock if it isn't running; called with the lock held. */
static void start_clock(Port *p)
{
    if (p->running)
        return;
    if (p->started) {
        pthread_mutex_unlock(&lock);
        pthread_join(p->thread, NULL);
        pthread_mutex_lock(&lock);
    }
    p->quit = 0;
    p->running = p->started = 1;
    pthread_create(&p->thread, NULL, run_clock, p);
}

/* Ends the clock and waits for it; called with the lock held, which it lets go meanwhile. */
static void stop_clock(Port *p)
{
    if (!p->started)
        return;
    p->quit = 1;
    p->started = 0;
    pthread_cond_broadcast(&p->cond);
    pthread_mutex_unlock(&lock);
    pthread_join(p->thread, NULL);
    pthread_mutex_lock(&lock);
}

static void close_file(Port *p)
{
    stop_clock(p);
    free(p->grey);
    p->grey = NULL;
    p->file = 0;
    p->frames = p->cur = 0;
}

static void close_stream(Port *p)
{
    free(p->picture);
    free(p->pending);
    p->picture = NULL;
    p->pending = NULL;
    p->pendingLen = p->decoded = 0;
    p->stream = p->playing = 0;
}

int PlayM4_GetPort(int *port)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_PORT && !found; i++) {
        if (!ports[i].used) {
            memset(&ports[i], 0, sizeof ports[i]);
            pthread_cond_init(&ports[i].cond, NULL);
            ports[i].used = 1;
            *port = i;
            found = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

int PlayM4_FreePort(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    if (p) {
        close_file(p);
        close_stream(p);
        pthread_cond_destroy(&p->cond);
        p->used = 0;
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int PlayM4_OpenFile(int nPort, const char *sFileName)
{
    unsigned char head[HEAD_LEN];
    int ok = 0;
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    FILE *f = p && !p->file && !p->stream ? fopen(sFileName, "rb") : NULL;
    if (f && fread(head, 1, HEAD_LEN, f) == HEAD_LEN && read_head(p, head)) {
        fseek(f, 0, SEEK_END);
        long frames = (ftell(f) - HEAD_LEN) / frame_size(p);
        p->grey = malloc(frames > 0 ? frames : 1);
        for (long i = 0; i < frames; i++) {
            fseek(f, HEAD_LEN + i * frame_size(p), SEEK_SET);
            p->grey[i] = (unsigned char)fgetc(f);
        }
        p->frames = frames;
        p->cur = 0;
        p->speed = p->paused = 0;
        p->file = ok = 1;
    }
    if (f)
        fclose(f);
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_CloseFile(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->file;
    if (ok)
        close_file(p);
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_GetPictureSize(int nPort, int *pWidth, int *pHeight)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && (p->file || p->stream);
    *pWidth = ok ? p->width : 0;
    *pHeight = ok ? p->height : 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_GetFileTotalFrames(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int frames = p && p->file ? (int)p->frames : 0;
    pthread_mutex_unlock(&lock);
    return frames;
}

int PlayM4_GetFileTime(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ms = p && p->file ? (int)(p->frames * 1000 / p->rate) : 0;
    pthread_mutex_unlock(&lock);
    return ms;
}

int PlayM4_SetFileEndMsg(int nPort, void *hWnd, unsigned int nMsg)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    if (p) {
        p->endWnd = hWnd;
        p->endMsg = nMsg;
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int PlayM4_RigisterDrawFun(int nPort, DrawFun df, int nUser)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    if (p) {
        p->draw = df;
        p->drawUser = nUser;
    }
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int PlayM4_Play(int nPort, void *hWnd)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && (p->file || p->stream);
    if (ok && p->file) {
        p->window = (unsigned long)hWnd;
        p->speed = p->paused = 0;
        start_clock(p);
        pthread_cond_broadcast(&p->cond);
    } else if (ok) {
        p->playing = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_Stop(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && (p->file || p->stream);
    if (ok && p->file) {
        stop_clock(p);
        p->cur = 0;
        p->paused = 0;
    } else if (ok) {
        p->playing = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_Pause(int nPort, int nPause)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->file;
    if (ok) {
        p->paused = nPause != 0;
        pthread_cond_broadcast(&p->cond);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Moves the speed one step within -4..4 and goes on playing. */
static int step_speed(int nPort, int step)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->file && p->speed + step >= -4 && p->speed + step <= 4;
    if (ok) {
        p->speed += step;
        p->paused = 0;
        start_clock(p);
        pthread_cond_broadcast(&p->cond);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_Fast(int nPort) { return step_speed(nPort, 1); }

int PlayM4_Slow(int nPort) { return step_speed(nPort, -1); }

/* Moves the current frame and shows it; frame is checked by the caller, under the lock. */
static void seek(Port *p, long frame)
{
    p->cur = frame;
    p->redraw = 1;
    if (p->started)
        pthread_cond_broadcast(&p->cond);
}

int PlayM4_OneByOne(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->file && p->cur + 1 < p->frames;
    if (ok) {
        p->paused = 1;
        seek(p, p->cur + 1);
        start_clock(p);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

unsigned int PlayM4_GetCurrentFrameRate(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    unsigned int rate = 0;
    if (p && p->file)
        rate = p->speed >= 0 ? (unsigned int)p->rate << p->speed : (unsigned int)p->rate >> -p->speed;
    pthread_mutex_unlock(&lock);
    return rate;
}

unsigned int PlayM4_GetCurrentFrameNum(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    unsigned int frame = p && p->file ? (unsigned int)p->cur : 0;
    pthread_mutex_unlock(&lock);
    return frame;
}

float PlayM4_GetPlayPos(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    float pos = p && p->file && p->frames > 0 ? (float)p->cur / p->frames : 0;
    pthread_mutex_unlock(&lock);
    return pos;
}

unsigned int PlayM4_GetPlayedTimeEx(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    unsigned int ms = p && p->file ? (unsigned int)(p->cur * 1000 / p->rate) : 0;
    pthread_mutex_unlock(&lock);
    return ms;
}

int PlayM4_SetPlayPos(int nPort, float fRelativePos)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->file && fRelativePos >= 0 && fRelativePos <= 1;
    if (ok)
        seek(p, (long)(fRelativePos * p->frames));
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_SetPlayedTimeEx(int nPort, int nTime)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->file && nTime >= 0 && (long)nTime * p->rate / 1000 < p->frames;
    if (ok)
        seek(p, (long)nTime * p->rate / 1000);
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_SetCurrentFrameNum(int nPort, int nFrameNum)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->file && nFrameNum >= 0 && nFrameNum < p->frames;
    if (ok)
        seek(p, nFrameNum);
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_SetStreamOpenMode(int nPort, unsigned short nMode)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && !p->stream && nMode <= 1;
    if (ok)
        p->openMode = nMode;
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_OpenStream(int nPort, const unsigned char *pFileHeadBuf, unsigned int nSize, unsigned int nBufPoolSize)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && !p->file && !p->stream && nSize >= HEAD_LEN && read_head(p, pFileHeadBuf);
    if (ok)
        p->stream = 1;
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_SetDecCBStream(int nPort, unsigned short nStream)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    if (p)
        p->decCBStream = nStream;
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

int PlayM4_SetDecCallBack(int nPort, DecCBFun dcbf)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    if (p)
        p->dec = dcbf;
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

/* Adds stream data and hands each whole frame to the decode function. */
int PlayM4_InputData(int nPort, const unsigned char *pBuf, unsigned int nSize)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->stream;
    if (ok && p->playing) {
        p->pending = realloc(p->pending, p->pendingLen + nSize);
        memcpy(p->pending + p->pendingLen, pBuf, nSize);
        p->pendingLen += nSize;
        while (p->stream && p->pendingLen >= frame_size(p)) {
            long size = frame_size(p);
            unsigned char *frame = p->picture ? p->picture : (p->picture = malloc(size));
            memcpy(frame, p->pending, size);
            memmove(p->pending, p->pending + size, p->pendingLen - size);
            p->pendingLen -= size;
            FRAME_INFO info = { p->width, p->height, (int)(p->decoded * 1000 / p->rate), T_YV12, p->rate };
            p->decoded++;
            DecCBFun dec = p->decCBStream ? p->dec : NULL;
            pthread_mutex_unlock(&lock);
            if (dec)
                dec(nPort, frame, (int)size, &info, 0, 0);
            pthread_mutex_lock(&lock);
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int PlayM4_CloseStream(int nPort)
{
    pthread_mutex_lock(&lock);
    Port *p = taken(nPort);
    int ok = p && p->stream;
    if (ok)
        close_stream(p);
    pthread_mutex_unlock(&lock);
    return ok;
}
