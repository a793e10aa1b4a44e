/* A stand-in for Windows: the user32 and kernel32 calls that the project reaches, over a small
   desktop held in memory (windows, foreground, cursor clip, held buttons, cursor display count,
   thread queues and out-of-context WinEvent hooks), plus control calls that play the person at
   the desktop and the game's side. Built into libuser32.so and libkernel32.so. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_THREAD_ID 1444
#define WM_QUIT 0x12
#define EVENT_SYSTEM_FOREGROUND 3
#define EVENT_SYSTEM_MINIMIZESTART 0x16
#define EVENT_OBJECT_DESTROY 0x8001
#define MAX_WINDOWS 1024

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct {
  intptr_t window; uint32_t message; uintptr_t wp; intptr_t lp;
  uint32_t time; int32_t x, y; uint32_t private_;
} MSG;
typedef void (*WinEventProc)(intptr_t, uint32_t, intptr_t, int32_t, int32_t, uint32_t, uint32_t);

typedef struct Item {  /* a posted message, or a hook call when hook is not 0 */
  intptr_t hook, window; uint32_t event, thread, time, message; uintptr_t wp; intptr_t lp;
  struct Item *next;
} Item;
typedef struct Queue {
  uint32_t thread; Item *head, *tail; pthread_cond_t ready; struct Queue *next;
} Queue;
typedef struct Hook {
  intptr_t handle; uint32_t first, last, process, thread; WinEventProc proc; struct Hook *next;
} Hook;
typedef struct {
  uint32_t process, thread; int open, posted; uint32_t message; uintptr_t wp; intptr_t lp;
} Window;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Window windows[MAX_WINDOWS];
static int window_count;
static intptr_t foreground;
static int clipped;
static RECT clip;
static unsigned char held[256];
static int cursor_count;
static Queue *queues;
static Hook *hooks;
static intptr_t next_hook = 1;

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
void SetLastError(uint32_t error) { errno = (int)error; }

static uint32_t now(void) {
  struct timespec t;
  clock_gettime(CLOCK_MONOTONIC, &t);
  return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

static Window *find(intptr_t window) {  /* handles are 1-based indexes */
  return window > 0 && window <= window_count ? &windows[window - 1] : NULL;
}

static Queue *queue_of(uint32_t thread, int create) {
  Queue *q;
  for (q = queues; q; q = q->next) if (q->thread == thread) return q;
  if (!create) return NULL;
  q = calloc(1, sizeof *q);
  q->thread = thread;
  pthread_cond_init(&q->ready, NULL);
  q->next = queues;
  return queues = q;
}

static void append(Queue *q, Item item) {
  Item *copy = malloc(sizeof *copy);
  *copy = item;
  copy->next = NULL;
  if (q->tail) q->tail->next = copy; else q->head = copy;
  q->tail = copy;
  pthread_cond_signal(&q->ready);
}

/* Queues the event to each hook whose range holds it and whose process filter fits the window. */
static void raise_event(uint32_t event, intptr_t window) {
  Window *w = find(window);
  Hook *h;
  for (h = hooks; h; h = h->next)
    if (event >= h->first && event <= h->last && (!h->process || (w && w->process == h->process))) {
      Item item = {h->handle, window, event, GetCurrentThreadId(), now()};
      append(queue_of(h->thread, 1), item);
    }
}

int PostMessage(intptr_t window, uint32_t message, uintptr_t wp, intptr_t lp) {
  pthread_mutex_lock(&lock);
  Window *w = find(window);
  int ok = w && w->open;
  if (ok) { w->posted = 1; w->message = message; w->wp = wp; w->lp = lp; }
  pthread_mutex_unlock(&lock);
  if (!ok) errno = ERROR_INVALID_WINDOW_HANDLE;
  return ok;
}

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process) {
  pthread_mutex_lock(&lock);
  Window *w = find(window);
  uint32_t thread = w && w->open ? w->thread : 0;
  if (process) *process = thread ? w->process : 0;
  pthread_mutex_unlock(&lock);
  return thread;
}

int IsWindow(intptr_t window) {
  pthread_mutex_lock(&lock);
  Window *w = find(window);
  int open = w && w->open;
  pthread_mutex_unlock(&lock);
  return open;
}

intptr_t GetForegroundWindow(void) {
  pthread_mutex_lock(&lock);
  intptr_t window = foreground;
  pthread_mutex_unlock(&lock);
  return window;
}

int16_t GetAsyncKeyState(int32_t key) {
  pthread_mutex_lock(&lock);
  int down = key >= 0 && key < 256 && held[key];
  pthread_mutex_unlock(&lock);
  return down ? (int16_t)0x8000 : 0;
}

int ClipCursor(const RECT *area) {
  pthread_mutex_lock(&lock);
  clipped = area != NULL;
  if (area) clip = *area;
  pthread_mutex_unlock(&lock);
  return 1;
}

int GetClipCursor(RECT *area) {
  static const RECT screen = {0, 0, 1920, 1080};
  pthread_mutex_lock(&lock);
  *area = clipped ? clip : screen;
  pthread_mutex_unlock(&lock);
  return 1;
}

int ShowCursor(int show) {
  pthread_mutex_lock(&lock);
  int count = cursor_count += show ? 1 : -1;
  pthread_mutex_unlock(&lock);
  return count;
}

intptr_t SetWinEventHook(uint32_t first, uint32_t last, intptr_t module, WinEventProc proc,
                         uint32_t process, uint32_t thread, uint32_t flags) {
  (void)module; (void)thread; (void)flags;
  if (!proc || first > last) return 0;
  Hook *h = calloc(1, sizeof *h);
  pthread_mutex_lock(&lock);
  *h = (Hook){next_hook++, first, last, process, GetCurrentThreadId(), proc, hooks};
  hooks = h;
  pthread_mutex_unlock(&lock);
  return h->handle;
}

int UnhookWinEvent(intptr_t hook) {
  pthread_mutex_lock(&lock);
  Hook **at = &hooks, *found = NULL;
  for (; *at; at = &(*at)->next)
    if ((*at)->handle == hook) { found = *at; *at = found->next; break; }
  pthread_mutex_unlock(&lock);
  free(found);
  return found != NULL;
}

int PeekMessage(MSG *msg, intptr_t window, uint32_t first, uint32_t last, uint32_t remove) {
  (void)window; (void)first; (void)last; (void)remove;  /* only PM_NOREMOVE is reached */
  pthread_mutex_lock(&lock);
  Item *item = queue_of(GetCurrentThreadId(), 1)->head;
  while (item && item->hook) item = item->next;
  if (item) *msg = (MSG){0, item->message, item->wp, item->lp, item->time};
  pthread_mutex_unlock(&lock);
  return item != NULL;
}

int PostThreadMessage(uint32_t thread, uint32_t message, uintptr_t wp, intptr_t lp) {
  pthread_mutex_lock(&lock);
  Queue *q = queue_of(thread, 0);
  if (q) {
    Item item = {0, 0, 0, 0, now(), message, wp, lp};
    append(q, item);
  }
  pthread_mutex_unlock(&lock);
  if (!q) errno = ERROR_INVALID_THREAD_ID;
  return q != NULL;
}

/* Waits for the next posted message, running hook calls queued before it, with the lock released
   while each callback runs. */
int GetMessage(MSG *msg, intptr_t window, uint32_t first, uint32_t last) {
  (void)window; (void)first; (void)last;
  pthread_mutex_lock(&lock);
  Queue *q = queue_of(GetCurrentThreadId(), 1);
  for (;;) {
    while (!q->head) pthread_cond_wait(&q->ready, &lock);
    Item *item = q->head;
    q->head = item->next;
    if (!q->head) q->tail = NULL;
    if (!item->hook) {
      *msg = (MSG){0, item->message, item->wp, item->lp, item->time};
      free(item);
      pthread_mutex_unlock(&lock);
      return msg->message != WM_QUIT;
    }
    Hook *h;
    for (h = hooks; h && h->handle != item->hook; h = h->next) {}
    if (h) {
      WinEventProc proc = h->proc;
      pthread_mutex_unlock(&lock);
      proc(item->hook, item->event, item->window, 0, 0, item->thread, item->time);
      pthread_mutex_lock(&lock);
    }
    free(item);
  }
}

/* Control calls, for the tests and the example. */

intptr_t DesktopOpen(uint32_t process) {
  pthread_mutex_lock(&lock);
  intptr_t window = 0;
  if (window_count < MAX_WINDOWS) {
    windows[window_count] = (Window){process, GetCurrentThreadId(), 1};
    window = ++window_count;
  }
  pthread_mutex_unlock(&lock);
  return window;
}

void DesktopClose(intptr_t window) {
  pthread_mutex_lock(&lock);
  Window *w = find(window);
  if (w && w->open) {
    raise_event(EVENT_OBJECT_DESTROY, window);
    w->open = 0;
    if (foreground == window) foreground = 0;
  }
  pthread_mutex_unlock(&lock);
}

void DesktopFocus(intptr_t window) {
  pthread_mutex_lock(&lock);
  foreground = window;
  raise_event(EVENT_SYSTEM_FOREGROUND, window);
  pthread_mutex_unlock(&lock);
}

void DesktopMinimize(intptr_t window) {
  pthread_mutex_lock(&lock);
  raise_event(EVENT_SYSTEM_MINIMIZESTART, window);
  pthread_mutex_unlock(&lock);
}

void DesktopButton(int32_t key, int down) {
  pthread_mutex_lock(&lock);
  if (key >= 0 && key < 256) held[key] = (unsigned char)(down != 0);
  pthread_mutex_unlock(&lock);
}

int DesktopLastMessage(intptr_t window, uint32_t *message, uintptr_t *wp, intptr_t *lp) {
  pthread_mutex_lock(&lock);
  Window *w = find(window);
  int posted = w && w->posted;
  if (posted) { *message = w->message; *wp = w->wp; *lp = w->lp; }
  pthread_mutex_unlock(&lock);
  return posted;
}
