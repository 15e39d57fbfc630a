/*
 * Stand-in for the Windows console API (Kernel32) that Program.Main calls: SetConsoleCtrlHandler.
 * Built by src/NorriTo.csproj, when not on Windows, into libKernel32.so beside the exe.
 * Ctrl+C (SIGINT) reaches the registered handler as CTRL_C_EVENT (0). Mono's console replaces the
 * SIGINT handler when it first reads a key, so a thread keeps this one in place: the signal handler
 * only writes to a pipe, and the thread re-installs the handler and calls the callback from a
 * short-lived thread of its own, so that no thread the runtime must wait for at exit is left.
 */
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <string.h>
#include <unistd.h>

#define CTRL_C_EVENT 0

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine handler;
static int fds[2];
static pthread_t watcher;

static void on_sigint(int sig)
{
    char c = (char)sig;
    (void)!write(fds[1], &c, 1);
}

static void install(void)
{
    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_sigint;
    sa.sa_flags = SA_RESTART;
    sigaction(SIGINT, &sa, NULL);
}

static void *call(void *arg)
{
    (void)arg;
    if (handler != NULL) handler(CTRL_C_EVENT);
    return NULL;
}

static void *watch(void *arg)
{
    struct pollfd p = { .fd = fds[0], .events = POLLIN };
    pthread_t caller;
    char c;
    (void)arg;
    for (;;) {
        install();
        if (poll(&p, 1, 100) > 0 && read(fds[0], &c, 1) == 1 && pthread_create(&caller, NULL, call, NULL) == 0)
            pthread_detach(caller);
    }
    return NULL;
}

int SetConsoleCtrlHandler(HandlerRoutine routine, int add)
{
    handler = add ? routine : NULL;
    if (fds[1] == 0) {
        if (pipe(fds) != 0) return 0;
        install();
        pthread_create(&watcher, NULL, watch, NULL);
    }
    return 1;
}
