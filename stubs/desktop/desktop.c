// Stands in for the Windows desktop (user32 and kernel32): keys from the FIFO $OBMEZA_DESKTOP/keys, one window whose text box is the file field.
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, void *lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
// Win32's INPUT: type, then a union whose largest member (MOUSEINPUT) makes it 40 bytes on x64.
typedef struct {
    uint32_t type;
    union { struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } ki; struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mi; };
} INPUT;
// One key event on its way to the hook: from the FIFO or from SendInput.
typedef struct { int vk, up, injected; uintptr_t extra; } Event;

static volatile HOOKPROC hook;
static intptr_t hookId;
static volatile char state[256];
static int queue[2], selected;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static char *path(const char *name) {
    static __thread char p[4096];
    snprintf(p, sizeof p, "%s/%s", getenv("OBMEZA_DESKTOP"), name);
    return p;
}

// 16, 17 and 18 (Shift, Ctrl, Alt) are down when either their left or right key is.
static int held(int vk) {
    vk &= 255;
    if (vk >= 16 && vk <= 18) return state[vk] || state[160 + 2 * (vk - 16)] || state[161 + 2 * (vk - 16)];
    return state[vk];
}

// Runs xsel on the X clipboard with only stdin and stdout open: `xsel -i` stays on to serve the
// selection and must not keep this process's other descriptors (test runner pipes) alive. Not
// xclip: it answers every target with the text, which Mono's clipboard then tries to deserialize.
static int xsel(const char *mode, const char *in, char *out, int cap) {
    int pi[2], po[2], n = 0, r;
    pid_t pid;
    pipe2(pi, O_CLOEXEC); pipe2(po, O_CLOEXEC);
    int nul = open("/dev/null", O_WRONLY | O_CLOEXEC);
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, pi[0], 0);
    posix_spawn_file_actions_adddup2(&fa, out ? po[1] : nul, 1);
    posix_spawn_file_actions_adddup2(&fa, nul, 2);
    posix_spawn_file_actions_addclosefrom_np(&fa, 3);
    char *argv[] = { "xsel", "-b", (char *)mode, NULL };
    int failed = posix_spawnp(&pid, "xsel", &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    close(pi[0]); close(po[1]); close(nul);
    if (in) write(pi[1], in, strlen(in));
    close(pi[1]);
    while (out && !failed && n < cap && (r = read(po[0], out + n, cap - n)) > 0) n += r;
    close(po[0]);
    if (!failed) waitpid(pid, NULL, 0);
    return n;
}

// A key the hook let through reaches the text box.
static void apply(int vk) {
    static char f[1 << 16];
    if (held(18) || held(91) || held(92)) return;
    FILE *fp = fopen(path("field"), "r");
    int n = fp ? fread(f, 1, sizeof f - 1, fp) : 0;
    if (fp) fclose(fp);
    f[n] = 0;
    if (held(17)) {
        // Ctrl+C selects all and copies it; Ctrl+V pastes, over the selection if there is one.
        if (vk == 'C') { xsel("-i", f, NULL, 0); selected = 1; return; }
        if (vk != 'V') return;
        if (selected) n = 0;
        n += xsel("-o", NULL, f + n, sizeof f - 1 - n);
    } else {
        int c = vk >= 'A' && vk <= 'Z' ? vk + (held(16) ? 0 : 32) : (vk >= '0' && vk <= '9') || vk == ' ' ? vk : 0;
        if (!c && vk != 8) return;
        if (selected) n = 0;
        if (c) f[n++] = c;
        else if (n) { while (n > 1 && (f[n - 1] & 0xC0) == 0x80) n--; n--; } // one UTF-8 character
    }
    selected = 0;
    fp = fopen(path("field"), "w");
    fwrite(f, 1, n, fp);
    fclose(fp);
}

// Takes each event in order, keeps the key state, asks the hook and applies what it lets through.
static void *deliver(void *arg) {
    Event e;
    while (read(queue[0], &e, sizeof e) == sizeof e) {
        state[e.vk & 255] = !e.up;
        // Alt held (and no Ctrl) makes it a WM_SYS* message, as on Windows.
        int sys = (held(18) || e.vk == 18 || e.vk == 164 || e.vk == 165) && !held(17);
        KBDLLHOOKSTRUCT kb = { e.vk, 0, (e.injected ? 0x10 : 0) | (e.up ? 0x80 : 0), 0, e.extra };
        HOOKPROC h = hook;
        if ((!h || h(0, (e.up ? 0x101 : 0x100) + (sys ? 4 : 0), &kb) == 0) && !e.up) apply(e.vk);
    }
    return NULL;
}

// Reads `down VK` / `up VK` lines. Opened for writing too, so a writer closing it never gives EOF.
static void *readKeys(void *arg) {
    char line[64], word[8];
    FILE *f = fopen(path("keys"), "r+e");
    Event e = { 0 };
    while (f && fgets(line, sizeof line, f))
        if (sscanf(line, "%7s %i", word, &e.vk) == 2) { e.up = !strcmp(word, "up"); write(queue[1], &e, sizeof e); }
    return NULL;
}

static void start(void) {
    pthread_t t;
    pipe2(queue, O_CLOEXEC);
    mkfifo(path("keys"), 0600);
    pthread_create(&t, NULL, deliver, NULL);
    pthread_create(&t, NULL, readKeys, NULL);
}

intptr_t SetWindowsHookEx(int id, HOOKPROC proc, void *module, unsigned thread) {
    pthread_once(&once, start);
    hook = proc;
    return ++hookId;
}

intptr_t CallNextHookEx(intptr_t hhk, int code, intptr_t wParam, void *lParam) { return 0; }

int UnhookWindowsHookEx(intptr_t hhk) {
    if (hhk == hookId) hook = NULL;
    return 1;
}

// Queued, not applied here: the caller's UI thread must stay free to answer the X clipboard.
unsigned SendInput(unsigned count, char *inputs, int size) {
    pthread_once(&once, start);
    FILE *sent = fopen(path("sent"), "a");
    for (unsigned i = 0; i < count; i++) {
        INPUT *in = (INPUT *)(inputs + i * size);
        Event e = { in->ki.vk, (in->ki.flags & 2) != 0, 1, in->ki.extra };
        fprintf(sent, "%s %d\n", e.up ? "up" : "down", e.vk);
        write(queue[1], &e, sizeof e);
    }
    fclose(sent);
    return count;
}

short GetAsyncKeyState(int vk) { return held(vk) ? (short)0x8000 : 0; }
void *GetForegroundWindow(void) { return (void *)0x10010; }
int SetForegroundWindow(void *window) { return 1; }

// The title comes from the file `title`, one byte to a UTF-16 unit.
int GetWindowText(void *window, uint16_t *text, int max) {
    char t[512] = "";
    FILE *f = fopen(path("title"), "r");
    if (f) { if (!fgets(t, sizeof t, f)) t[0] = 0; fclose(f); }
    int n = 0;
    for (; t[n] && t[n] != '\n' && n < max - 1; n++) text[n] = (unsigned char)t[n];
    if (max > 0) text[n] = 0;
    return n;
}

unsigned GetWindowThreadProcessId(void *window, unsigned *pid) {
    if (pid) *pid = getpid();
    return 1;
}

void *GetModuleHandle(const uint16_t *name) { return (void *)1; }
int GetCurrentPackageFullName(int *length, uint16_t *name) { return 15700; }
