/* Stand-in for the camera hardware and its vendor SDKs, which can't be had here. One build is copied
 * to every driver name the library loads (YvBasler.dll, YvAvt.dll, YvDahua.dll, YvHik.dll,
 * YvPointGrey.dll, YvSony.dll, VirtualCamera.dll), to the vendor runtimes loaded before them
 * (avtapi.dll, PGRFLYCAPTURE.DLL, PylonBase_MD_VC100.DLL) and to Kernel32.dll for LoadLibrary.
 * Each copy is a simulated camera bus: the attached serials come from SIM_CAMERAS (VirtualCamera
 * makes its own), and a software trigger sends an event and a frame computed from the settings. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MAX_CAMERAS 32
#define WIDTH 320
#define HEIGHT 240

typedef struct { uint32_t flow; int64_t trigger_time, start_time, stop_time; uint8_t *data; } GrabInfo;
typedef struct { int flow; int64_t trigger_time; } EventInfo;
typedef void (*on_image_t)(GrabInfo);
typedef void (*on_event_t)(EventInfo);

typedef struct {
    uint32_t serial; /* 0: free slot */
    int armed, exposure, gain, delay;
    uint32_t flow;
    on_image_t on_image;
    on_event_t on_event;
    volatile int running;
    pthread_t thread;
    uint8_t pixels[WIDTH * HEIGHT];
} Cam;

static uint32_t attached[MAX_CAMERAS];
static int attached_count;
static Cam cams[MAX_CAMERAS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int64_t now_us(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000000 + t.tv_nsec / 1000;
}

static Cam *cam(uint32_t handle)
{
    return handle >= 1 && handle <= MAX_CAMERAS && cams[handle - 1].serial ? &cams[handle - 1] : NULL;
}

/* One software trigger: the event, then the frame. The callbacks run outside the lock. */
static int shot(Cam *c)
{
    pthread_mutex_lock(&lock);
    if (!c->armed) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    int level = c->exposure * c->gain / 1000;
    memset(c->pixels, level > 255 ? 255 : level, sizeof c->pixels);
    EventInfo e = { (int)++c->flow, now_us() };
    GrabInfo g = { c->flow, e.trigger_time, e.trigger_time + c->delay, e.trigger_time + c->delay + c->exposure, c->pixels };
    on_event_t on_event = c->on_event;
    on_image_t on_image = c->on_image;
    pthread_mutex_unlock(&lock);
    if (on_event)
        on_event(e);
    if (on_image)
        on_image(g);
    return 1;
}

static void *grab_loop(void *arg)
{
    Cam *c = arg;
    while (c->running) {
        shot(c);
        usleep(3000);
    }
    return NULL;
}

static void stop(Cam *c)
{
    pthread_mutex_lock(&lock);
    c->armed = 0;
    pthread_mutex_unlock(&lock);
    if (c->running) {
        c->running = 0;
        pthread_join(c->thread, NULL);
    }
}

/* Driver API of YvBasler, YvAvt, YvDahua, YvHik, YvPointGrey and YvSony. */
int InitPylon(void (*detected)(void))
{
    const char *s = getenv("SIM_CAMERAS");
    char *end;
    attached_count = 0;
    while (s && *s && attached_count < MAX_CAMERAS) {
        unsigned long serial = strtoul(s, &end, 10);
        if (end == s)
            end++;
        else
            attached[attached_count++] = (uint32_t)serial;
        s = end;
    }
    return attached_count;
}

uint32_t GetSerial(int idx_cam) { return idx_cam >= 0 && idx_cam < attached_count ? attached[idx_cam] : 0; }

/* Reopening an open serial keeps its handle and takes the new settings and callbacks. */
uint32_t InitCamera(uint32_t serial, int view, int exposure, int gain, int delay, on_image_t on_image, on_event_t on_event)
{
    int i, slot = -1;
    for (i = 0; i < attached_count && attached[i] != serial; i++)
        ;
    if (i == attached_count)
        return 0;
    for (i = 0; i < MAX_CAMERAS; i++)
        if (cams[i].serial == serial || (slot < 0 && !cams[i].serial))
            slot = i;
    if (slot < 0)
        return 0;
    pthread_mutex_lock(&lock);
    Cam *c = &cams[slot];
    c->serial = serial;
    c->flow = 0;
    c->exposure = exposure;
    c->gain = gain;
    c->delay = delay;
    c->on_image = on_image;
    c->on_event = on_event;
    pthread_mutex_unlock(&lock);
    return slot + 1;
}

void FreeCamera(uint32_t handle)
{
    Cam *c = cam(handle);
    if (c) {
        stop(c);
        c->serial = 0;
    }
}

void FreePylon(void)
{
    for (uint32_t handle = 1; handle <= MAX_CAMERAS; handle++)
        FreeCamera(handle);
}

int GetCameraWidth(uint32_t handle) { return cam(handle) ? WIDTH : 0; }

int GetCameraHeight(uint32_t handle) { return cam(handle) ? HEIGHT : 0; }

int CameraStart(uint32_t handle)
{
    Cam *c = cam(handle);
    if (c)
        c->armed = 1;
    return c != NULL;
}

void CameraStop(uint32_t handle)
{
    Cam *c = cam(handle);
    if (c)
        stop(c);
}

int ContinuousShot(uint32_t handle)
{
    Cam *c = cam(handle);
    if (!c || !c->armed)
        return 0;
    if (!c->running) {
        c->running = 1;
        pthread_create(&c->thread, NULL, grab_loop, c);
    }
    return 1;
}

int OneShot(uint32_t handle)
{
    Cam *c = cam(handle);
    return c && shot(c);
}

#define SETTER(name, field)                      \
    int name(uint32_t handle, int value)         \
    {                                            \
        Cam *c = cam(handle);                    \
        if (c) {                                 \
            pthread_mutex_lock(&lock);           \
            c->field = value;                    \
            pthread_mutex_unlock(&lock);         \
        }                                        \
        return c != NULL;                        \
    }
SETTER(SetExposure, exposure)
SETTER(SetGain, gain)
SETTER(SetDelay, delay)

void SetCallback(uint32_t handle, on_image_t on_image)
{
    Cam *c = cam(handle);
    if (c) {
        pthread_mutex_lock(&lock);
        c->on_image = on_image;
        pthread_mutex_unlock(&lock);
    }
}

/* VirtualCamera.dll's API: Init makes count cameras with serials 1 to count. */
int Init(int count, void (*detected)(void))
{
    for (attached_count = 0; attached_count < count && attached_count < MAX_CAMERAS; attached_count++)
        attached[attached_count] = attached_count + 1;
    return attached_count;
}

void Free(int exit) { FreePylon(); }

uint32_t CameraInit(uint32_t serial, int view, int exposure, int gain, int delay, on_image_t on_image, on_event_t on_event)
{
    return InitCamera(serial, view, exposure, gain, delay, on_image, on_event);
}

void CameraFree(uint32_t handle) { FreeCamera(handle); }
int GetWidth(uint32_t handle) { return GetCameraWidth(handle); }
int GetHeight(uint32_t handle) { return GetCameraHeight(handle); }
int Start(uint32_t handle) { return CameraStart(handle); }
void Stop(uint32_t handle) { CameraStop(handle); }

/* Kernel32's LoadLibrary: a name without a folder is looked up in the application folder, which
 * is where this copy sits. */
void *LoadLibrary(const char *name)
{
    char path[4096];
    Dl_info self;
    int folder = 0;
    if (!strchr(name, '/') && dladdr((void *)LoadLibrary, &self) && strrchr(self.dli_fname, '/'))
        folder = (int)(strrchr(self.dli_fname, '/') - self.dli_fname + 1);
    snprintf(path, sizeof path, "%.*s%s", folder, folder ? self.dli_fname : "", name);
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}
