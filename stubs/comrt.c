/*
 * Stand-in for the Windows COM runtime, so that the server runs under Mono on Linux. The README's
 * build command compiles this one file into libole32.so, liboleaut32.so, libuser32.so and
 * libkernel32.so. It holds a per-thread message queue (PostThreadMessage, GetMessage), a table
 * of class objects (CoRegisterClassObject, CoResumeClassObjects, CoRevokeClassObject and
 * CoCreateInstance for a client in the same process) and a table of active objects
 * (RegisterActiveObject, GetActiveObject, RevokeActiveObject). A kept interface pointer is
 * AddRef'ed and released when it is dropped.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct IUnknown IUnknown;
typedef struct {
    int32_t (*QueryInterface)(IUnknown *, const GUID *, void **);
    uint32_t (*AddRef)(IUnknown *);
    uint32_t (*Release)(IUnknown *);
    int32_t (*CreateInstance)(IUnknown *, IUnknown *, const GUID *, void **);
} Vtbl;
struct IUnknown { Vtbl *lpVtbl; };
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; } MSG;

#define E_NOINTERFACE ((int32_t)0x80004002)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)
#define MK_E_UNAVAILABLE ((int32_t)0x800401E3)
#define WM_QUIT 0x0012
#define SLOTS 64

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;

/* Messages of every thread, in the order they were posted. */
static struct { uint32_t thread; MSG msg; } queue[SLOTS];
static int queued;

/* Class objects and active objects; a cookie is the slot index plus one. */
typedef struct { GUID clsid; IUnknown *obj; int suspended; } Entry;
static Entry classes[SLOTS], actives[SLOTS];

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

int PostThreadMessage(uint32_t thread, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    pthread_mutex_lock(&lock);
    int ok = queued < SLOTS;
    if (ok) {
        MSG m = { 0, message, wParam, lParam, 0, 0, 0 };
        queue[queued].thread = thread;
        queue[queued++].msg = m;
        pthread_cond_broadcast(&posted);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Blocks until a message for the calling thread arrives; returns 0 for WM_QUIT. */
int GetMessage(MSG *msg, void *hwnd, uint32_t min, uint32_t max)
{
    uint32_t self = GetCurrentThreadId();
    pthread_mutex_lock(&lock);
    for (;;) {
        for (int i = 0; i < queued; i++) {
            if (queue[i].thread != self)
                continue;
            *msg = queue[i].msg;
            memmove(&queue[i], &queue[i + 1], (queued - i - 1) * sizeof queue[0]);
            queued--;
            pthread_mutex_unlock(&lock);
            return msg->message != WM_QUIT;
        }
        pthread_cond_wait(&posted, &lock);
    }
}

int TranslateMessage(const MSG *msg) { return 0; }
intptr_t DispatchMessage(const MSG *msg) { return 0; }

static int32_t add(Entry *table, const GUID *clsid, IUnknown *obj, int suspended, uint32_t *cookie)
{
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < SLOTS && table[i].obj)
        i++;
    if (i < SLOTS) {
        obj->lpVtbl->AddRef(obj);
        table[i].clsid = *clsid;
        table[i].obj = obj;
        table[i].suspended = suspended;
    }
    pthread_mutex_unlock(&lock);
    *cookie = i < SLOTS ? i + 1 : 0;
    return i < SLOTS ? 0 : (int32_t)0x8007000E;
}

static int32_t drop(Entry *table, uint32_t cookie)
{
    IUnknown *obj = NULL;
    pthread_mutex_lock(&lock);
    if (cookie >= 1 && cookie <= SLOTS) {
        obj = table[cookie - 1].obj;
        table[cookie - 1].obj = NULL;
    }
    pthread_mutex_unlock(&lock);
    if (!obj)
        return (int32_t)0x80070057;
    obj->lpVtbl->Release(obj);
    return 0;
}

/* The object registered for the class ID and not suspended, AddRef'ed, or NULL. */
static IUnknown *find(Entry *table, const GUID *clsid)
{
    IUnknown *obj = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < SLOTS && !obj; i++)
        if (table[i].obj && !table[i].suspended && !memcmp(&table[i].clsid, clsid, sizeof(GUID)))
            obj = table[i].obj;
    if (obj)
        obj->lpVtbl->AddRef(obj);
    pthread_mutex_unlock(&lock);
    return obj;
}

int32_t CoRegisterClassObject(const GUID *clsid, IUnknown *factory, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    return add(classes, clsid, factory, (flags & 4) != 0, cookie);
}

int32_t CoResumeClassObjects(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < SLOTS; i++)
        classes[i].suspended = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int32_t CoRevokeClassObject(uint32_t cookie) { return drop(classes, cookie); }

/* Asks the class factory registered for the class ID; no lock is held while it runs. */
int32_t CoCreateInstance(const GUID *clsid, IUnknown *outer, uint32_t context, const GUID *iid, void **ppv)
{
    *ppv = NULL;
    IUnknown *factory = find(classes, clsid);
    if (!factory)
        return REGDB_E_CLASSNOTREG;
    int32_t hr = factory->lpVtbl->CreateInstance(factory, outer, iid, ppv);
    factory->lpVtbl->Release(factory);
    return hr;
}

int32_t RegisterActiveObject(IUnknown *obj, const GUID *clsid, uint32_t flags, uint32_t *cookie)
{
    return add(actives, clsid, obj, 0, cookie);
}

int32_t RevokeActiveObject(uint32_t cookie, void *reserved) { return drop(actives, cookie); }

int32_t GetActiveObject(const GUID *clsid, void *reserved, IUnknown **obj)
{
    *obj = find(actives, clsid);
    return *obj ? 0 : MK_E_UNAVAILABLE;
}
