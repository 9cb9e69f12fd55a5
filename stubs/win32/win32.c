// Stand-in for Windows (kernel32, hid, setupapi, user32, winmm, XInput) with one emulated gamepad
// that plays a script of input reports and logs what the plug-in sends to it.
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <fcntl.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
#define NOT_CONNECTED 1167
#define MAXFD 4096

enum { K_NONE, K_DS, K_EDGE, K_DS4, K_XBOX };
enum { S_REPORT, S_GONE, S_STALL };
typedef struct { int type, ms, len; uint8_t b[128]; int x[7]; } Step;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER; // guards everything below
static pthread_cond_t cv;                              // broadcast on every change
static int kind, bt, gen, nsteps;
static Step *steps;
static long long t0 = -1;                              // monotonic ms of the pad's first open
static int fdgen[MAXFD];                               // plug generation an fd was opened in; 0 = not ours
static FILE *logfile;
static char path[64];
static int curX = 1060, curY = 590;
static struct { uint32_t packet; uint16_t buttons; uint8_t lt, rt; int16_t lx, ly, rx, ry; } xs;
static int xlast = -1;

__attribute__((constructor)) static void init(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&cv, &a);
}

static long long mono_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000000LL + ts.tv_nsec / 1000;
}

static long long clock_ms(void) { return t0 < 0 ? 0 : mono_us() / 1000 - t0; }

// Waits on cv until the monotonic time us (or a broadcast); caller holds mu.
static void wait_until(long long us)
{
    struct timespec ts = { us / 1000000, us % 1000000 * 1000 };
    pthread_cond_timedwait(&cv, &mu, &ts);
}

// One log line `MS what`; caller holds mu.
static void note(const char *fmt, ...)
{
    if (!logfile) return;
    va_list ap;
    fprintf(logfile, "%lld ", clock_ms());
    va_start(ap, fmt);
    vfprintf(logfile, fmt, ap);
    va_end(ap);
    fputc('\n', logfile);
    fflush(logfile);
}

// Index of the current step (nsteps once the script has ended); *end = script ms it ends at.
static int cur(long long *end)
{
    long long t = clock_ms(), e = 0;
    for (int i = 0; i < nsteps; i++)
    {
        e += steps[i].ms;
        if (t < e) { if (end) *end = e; return i; }
    }
    return nsteps;
}

static int present(void)
{
    int i = cur(NULL);
    return kind != K_NONE && i < nsteps && steps[i].type != S_GONE;
}

static int hid(void) { return kind >= K_DS && kind <= K_DS4; }
static int ours(intptr_t fd) { return fd >= 0 && fd < MAXFD && fdgen[fd] == gen; }
static void start(void) { if (t0 < 0) t0 = mono_us() / 1000; }

static void parse(const char *file)
{
    FILE *f = file ? fopen(file, "r") : NULL;
    char line[1024];
    while (f && fgets(line, sizeof line, f))
    {
        char *p = line + strspn(line, " \t\r\n");
        if (!*p || *p == '#') continue;
        Step s;
        memset(&s, 0, sizeof s);
        if (!strncmp(p, "gone", 4)) { s.type = S_GONE; s.ms = atoi(p + 4); }
        else if (!strncmp(p, "stall", 5)) { s.type = S_STALL; s.ms = atoi(p + 5); }
        else
        {
            s.ms = (int)strtol(p, &p, 10);
            if (kind == K_XBOX)
                sscanf(p, "%x %d %d %d %d %d %d", (unsigned *)&s.x[0], &s.x[1], &s.x[2],
                    &s.x[3], &s.x[4], &s.x[5], &s.x[6]);
            else
                for (int hi = -1; *p && s.len < (int)sizeof s.b; p++)
                {
                    int v = *p >= '0' && *p <= '9' ? *p - '0' : (*p | 32) >= 'a' && (*p | 32) <= 'f' ? (*p | 32) - 'a' + 10 : -1;
                    if (v < 0) continue;
                    if (hi < 0) hi = v;
                    else { s.b[s.len++] = (uint8_t)(hi << 4 | v); hi = -1; }
                }
        }
        steps = realloc(steps, (nsteps + 1) * sizeof(Step));
        steps[nsteps++] = s;
    }
    if (f) fclose(f);
}

API void PadStub_Configure(const char *k, int bluetooth, const char *script, const char *logPath)
{
    static const char *names[] = { "none", "dualsense", "dualsense-edge", "ds4", "xbox" };
    static const int pids[] = { 0, 0x0CE6, 0x0DF2, 0x09CC, 0 };
    pthread_mutex_lock(&mu);
    gen++;
    kind = K_NONE;
    for (int i = 0; i < 5; i++) if (k && !strcmp(k, names[i])) kind = i;
    bt = bluetooth;
    free(steps); steps = NULL; nsteps = 0;
    parse(script);
    t0 = -1; xlast = -1;
    memset(&xs, 0, sizeof xs);
    curX = 1060; curY = 590;
    snprintf(path, sizeof path, "\\\\?\\hid#vid_054c&pid_%04x#stub", pids[kind]);
    if (logfile) fclose(logfile);
    logfile = logPath ? fopen(logPath, "w") : NULL;
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
}

API void PadStub_Cursor(int *x, int *y)
{
    pthread_mutex_lock(&mu);
    *x = curX; *y = curY;
    pthread_mutex_unlock(&mu);
}

// ---- kernel32 ----

API intptr_t CreateFile(const uint16_t *f, uint32_t access, uint32_t share, void *sa, uint32_t disp,
    uint32_t flags, void *tmpl)
{
    intptr_t fd = -1;
    pthread_mutex_lock(&mu);
    int i = 0;
    while (f && path[i] && f[i] == (uint16_t)path[i]) i++;
    if (f && !path[i] && !f[i] && hid() && present() && (fd = open("/dev/null", O_RDWR)) >= 0)
    {
        if (fd >= MAXFD) { close(fd); fd = -1; }
        else { fdgen[fd] = gen; start(); }
    }
    pthread_mutex_unlock(&mu);
    return fd;
}

API int ReadFile(intptr_t fd, uint8_t *buf, int n, int *rd, void *ov)
{
    int ok = 0;
    pthread_mutex_lock(&mu);
    long long due = mono_us() + 4000, end;
    *rd = 0;
    while (ours(fd))
    {
        int i = cur(&end);
        if (i >= nsteps || steps[i].type == S_GONE) break;
        if (steps[i].type == S_STALL) { wait_until((t0 + end) * 1000); continue; }
        if (mono_us() < due) { wait_until(due); continue; }
        memset(buf, 0, n);
        memcpy(buf, steps[i].b, steps[i].len < n ? steps[i].len : n);
        *rd = n; ok = 1;
        break;
    }
    pthread_mutex_unlock(&mu);
    return ok;
}

API int WriteFile(intptr_t fd, const uint8_t *b, int n, int *w, void *ov)
{
    char hex[2 * 512 + 1] = "";
    int ok;
    pthread_mutex_lock(&mu);
    *w = 0;
    if ((ok = ours(fd) && present()))
    {
        for (int i = 0; i < n && i < 512; i++) sprintf(hex + 2 * i, "%02X", b[i]);
        note("out %s", hex);
        *w = n;
    }
    pthread_mutex_unlock(&mu);
    return ok;
}

API int CancelIoEx(intptr_t fd, void *ov)
{
    pthread_mutex_lock(&mu);
    if (ours(fd)) fdgen[fd] = 0;
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
    return 1;
}

// ---- hid ----

typedef struct { int size; uint16_t vid, pid, ver; } Attributes;
typedef struct { uint16_t usage, page, in, out, feat, reserved[17], rest[10]; } Caps;
static int preparsed;

API int HidD_GetHidGuid(uint8_t *g) { memcpy(g, "stub-hid-guid-01", 16); return 1; }

API int HidD_GetAttributes(intptr_t fd, Attributes *a)
{
    pthread_mutex_lock(&mu);
    int ok = ours(fd) && present();
    if (ok) { a->vid = 0x054C; a->pid = kind == K_DS ? 0x0CE6 : kind == K_EDGE ? 0x0DF2 : 0x09CC; a->ver = 0x100; }
    pthread_mutex_unlock(&mu);
    return ok;
}

API int HidD_GetPreparsedData(intptr_t fd, void **d)
{
    pthread_mutex_lock(&mu);
    int ok = ours(fd);
    *d = ok ? &preparsed : NULL;
    pthread_mutex_unlock(&mu);
    return ok;
}

API int HidD_FreePreparsedData(void *d) { return d == &preparsed; }

API int HidP_GetCaps(void *d, Caps *c)
{
    if (d != &preparsed) return 0;
    memset(c, 0, sizeof *c);
    pthread_mutex_lock(&mu);
    c->usage = 5; c->page = 1;
    c->in = bt ? 78 : 64;
    c->out = bt ? 78 : kind == K_DS4 ? 32 : 48;
    c->feat = 64;
    pthread_mutex_unlock(&mu);
    return 1;
}

API int HidD_GetFeature(intptr_t fd, uint8_t *b, int len)
{
    pthread_mutex_lock(&mu);
    int ok = ours(fd) && present() && len > 0;
    if (ok) note("feature %d", b[0]);
    pthread_mutex_unlock(&mu);
    return ok;
}

// Declared by Hid.cs though the plug-in doesn't call them: the same device, through the same paths.
static int wstr(intptr_t fd, uint16_t *s, int len, const char *text)
{
    pthread_mutex_lock(&mu);
    int ok = ours(fd) && present() && len >= 2 * (int)strlen(text) + 2;
    if (ok) { int i = 0; for (; text[i]; i++) s[i] = (uint8_t)text[i]; s[i] = 0; }
    pthread_mutex_unlock(&mu);
    return ok;
}

API int HidD_GetProductString(intptr_t fd, uint16_t *s, int len)
{
    return wstr(fd, s, len, kind == K_DS4 ? "Wireless Controller" : "DualSense Wireless Controller");
}

API int HidD_GetManufacturerString(intptr_t fd, uint16_t *s, int len) { return wstr(fd, s, len, "Sony Interactive Entertainment"); }
API int HidD_GetInputReport(intptr_t fd, uint8_t *b, int len) { int r; return ReadFile(fd, b, len, &r, NULL); }
API int HidD_SetOutputReport(intptr_t fd, const uint8_t *b, int len) { int w; return WriteFile(fd, b, len, &w, NULL); }

// ---- setupapi ----

typedef struct { int size; uint8_t guid[16]; int flags; uintptr_t reserved; } IfaceData;

API intptr_t SetupDiGetClassDevsW(const uint8_t *g, void *e, void *w, uint32_t f) { return 1; }

API int SetupDiDestroyDeviceInfoList(intptr_t l) { return 1; }

API int SetupDiEnumDeviceInterfaces(intptr_t l, void *e, const uint8_t *g, uint32_t i, IfaceData *d)
{
    pthread_mutex_lock(&mu);
    int ok = i == 0 && hid() && present();
    if (ok) { memcpy(d->guid, g, 16); d->flags = 1; }
    pthread_mutex_unlock(&mu);
    return ok;
}

API int SetupDiGetDeviceInterfaceDetailW(intptr_t l, IfaceData *d, uint8_t *buf, uint32_t bl,
    uint32_t *need, void *info)
{
    pthread_mutex_lock(&mu);
    uint32_t n = strlen(path), size = 4 + (n + 1) * 2;
    if (need) *need = size;
    int ok = buf && bl >= size;
    for (uint32_t i = 0; ok && i <= n; i++)
    {
        uint16_t c = (uint8_t)path[i];
        memcpy(buf + 4 + 2 * i, &c, 2);
    }
    pthread_mutex_unlock(&mu);
    return ok;
}

// ---- user32 ----

typedef struct { int x, y; } Point;
typedef struct { int l, t, r, b; } Rect;

API intptr_t GetActiveWindow(void) { return 0x1234; }

API int GetClientRect(intptr_t h, Rect *r)
{
    *r = (Rect){ 0, 0, 1920, 1080 };
    return h == 0x1234;
}

API int ClientToScreen(intptr_t h, Point *p)
{
    p->x += 100; p->y += 50;
    return h == 0x1234;
}

API int GetCursorPos(Point *p) { PadStub_Cursor(&p->x, &p->y); return 1; }

API int SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&mu);
    curX = x; curY = y;
    note("cursor %d %d", x, y);
    pthread_mutex_unlock(&mu);
    return 1;
}

API void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    pthread_mutex_lock(&mu);
    note("key %02X %s", vk, flags & 2 ? "up" : "down");
    pthread_mutex_unlock(&mu);
}

API void mouse_event(uint32_t flags, int dx, int dy, int data, uintptr_t extra)
{
    pthread_mutex_lock(&mu);
    note("mouse %X %d", flags, data);
    pthread_mutex_unlock(&mu);
}

// Set-1 scan codes for letters, digits, space, escape, enter, shift, ctrl and tab.
API uint32_t MapVirtualKey(uint32_t code, uint32_t type)
{
    static const char *rows[] = { "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" };
    static const int base[] = { 0x10, 0x1E, 0x2C };
    if (type != 0) return 0;
    for (int r = 0; r < 3; r++)
    {
        const char *p = code >= 'A' && code <= 'Z' ? strchr(rows[r], (int)code) : NULL;
        if (p) return base[r] + (p - rows[r]);
    }
    if (code >= '1' && code <= '9') return code - '1' + 2;
    switch (code)
    {
        case '0': return 0x0B;
        case 0x20: return 0x39;   // space
        case 0x1B: return 0x01;   // escape
        case 0x0D: return 0x1C;   // enter
        case 0x09: return 0x0F;   // tab
        case 0x10: case 0xA0: return 0x2A; // shift, left shift
        case 0xA1: return 0x36;   // right shift
        case 0x11: case 0xA2: case 0xA3: return 0x1D; // ctrl
    }
    return 0;
}

// ---- XInput (one pad, user index 0) ----

typedef struct { uint16_t left, right; } Vibration;

static int xconnected(int i) { return i == 0 && kind == K_XBOX && present(); }

API int XInputGetState(int i, void *out)
{
    pthread_mutex_lock(&mu);
    memset(out, 0, sizeof xs);
    if (i == 0 && kind == K_XBOX) start();
    int ok = xconnected(i), s = cur(NULL);
    if (ok && steps[s].type == S_REPORT && s != xlast)
    {
        int *x = steps[s].x;
        xlast = s; xs.packet++;
        xs.buttons = x[0]; xs.lt = x[1]; xs.rt = x[2];
        xs.lx = x[3]; xs.ly = x[4]; xs.rx = x[5]; xs.ry = x[6];
    }
    if (ok) memcpy(out, &xs, sizeof xs);
    pthread_mutex_unlock(&mu);
    return ok ? 0 : NOT_CONNECTED;
}

API int XInputSetState(int i, Vibration *v)
{
    pthread_mutex_lock(&mu);
    int ok = xconnected(i);
    if (ok) note("rumble %d %d", v->left, v->right);
    pthread_mutex_unlock(&mu);
    return ok ? 0 : NOT_CONNECTED;
}

// ---- winmm (one output device, played in real time) ----

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
typedef struct { int16_t *data; uint32_t len, rec; uintptr_t user; uint32_t flags, loops; void *next, *res; } WaveHdr;
typedef struct { uint16_t tag, ch; uint32_t rate, bytes; uint16_t align, bits, size; } WaveFmt;
typedef struct { uint16_t mid, pid; uint32_t ver; uint16_t name[32]; uint32_t formats; uint16_t ch, res; uint32_t support; } WaveCaps;
typedef struct { WaveHdr *q[64]; int head, count, stop; uint32_t bytes; long long due; pthread_t th; } WaveDev;

API int waveOutGetNumDevs(void) { return 1; }

API int waveOutGetDevCapsW(uintptr_t id, WaveCaps *c, int size)
{
    if (id != 0) return 2; // MMSYSERR_BADDEVICEID
    memset(c, 0, sizeof *c);
    pthread_mutex_lock(&mu);
    const char *n = kind == K_DS || kind == K_EDGE ? "DualSense Wireless Controller" : "Speakers";
    pthread_mutex_unlock(&mu);
    for (int i = 0; n[i]; i++) c->name[i] = (uint8_t)n[i];
    c->formats = 0xFFF; c->ch = 2;
    return 0;
}

static void *player(void *arg)
{
    WaveDev *d = arg;
    pthread_mutex_lock(&mu);
    while (!d->stop)
    {
        if (!d->count) { d->due = 0; pthread_cond_wait(&cv, &mu); continue; }
        WaveHdr *h = d->q[d->head];
        long long now = mono_us();
        if (!d->due) d->due = now + h->len * 1000000LL / d->bytes;
        if (now < d->due) { wait_until(d->due); continue; }
        int peak = 0;
        for (uint32_t i = 0; i < h->len / 2; i++) if (abs(h->data[i]) > peak) peak = abs(h->data[i]);
        if (peak > 32767) peak = 32767;
        if (peak) note("audio %d", peak);
        h->flags = (h->flags | WHDR_DONE) & ~WHDR_INQUEUE;
        d->head = (d->head + 1) % 64;
        if (--d->count) d->due += d->q[d->head]->len * 1000000LL / d->bytes;
    }
    pthread_mutex_unlock(&mu);
    return NULL;
}

API int waveOutOpen(WaveDev **h, uintptr_t id, const WaveFmt *f, void *cb, void *inst, uint32_t flags)
{
    WaveDev *d = calloc(1, sizeof *d);
    d->bytes = f && f->bytes ? f->bytes : 192000;
    pthread_create(&d->th, NULL, player, d);
    *h = d;
    return 0;
}

API int waveOutPrepareHeader(WaveDev *d, WaveHdr *h, int size)
{
    pthread_mutex_lock(&mu);
    h->flags |= WHDR_PREPARED;
    pthread_mutex_unlock(&mu);
    return 0;
}

API int waveOutUnprepareHeader(WaveDev *d, WaveHdr *h, int size)
{
    pthread_mutex_lock(&mu);
    h->flags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&mu);
    return 0;
}

API int waveOutWrite(WaveDev *d, WaveHdr *h, int size)
{
    pthread_mutex_lock(&mu);
    if (d->count < 64)
    {
        h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE;
        d->q[(d->head + d->count++) % 64] = h;
        pthread_cond_broadcast(&cv);
    }
    pthread_mutex_unlock(&mu);
    return 0;
}

API int waveOutReset(WaveDev *d)
{
    pthread_mutex_lock(&mu);
    for (; d->count; d->count--, d->head = (d->head + 1) % 64)
        d->q[d->head]->flags = (d->q[d->head]->flags | WHDR_DONE) & ~WHDR_INQUEUE;
    d->due = 0;
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
    return 0;
}

API int waveOutClose(WaveDev *d)
{
    pthread_mutex_lock(&mu);
    d->stop = 1;
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
    pthread_join(d->th, NULL);
    free(d);
    return 0;
}
