/*
 * Stand-in for the maker's native NativeServiceUtilities.dll, built as libNativeServiceUtilities.so.
 *
 * The performance tuning app mutex is one lock shared by every process on the machine: a state
 * file holding the holder's process id, a count of acquisitions and the last acquirer, read and
 * written under flock.
 * A watcher thread has the registered callback called each time a new acquisition happens.
 * IpfCore_SetAppDir keeps the application directories in memory.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define STATE_FILE "/tmp/NativeServiceUtilities.appmutex"
#define MAX_APP_DIRS 16

typedef void (*mutex_acquired_callback)(int this_process);

struct state {
    long holder;
    long acquisitions;
    long last_acquirer;
};

static mutex_acquired_callback acquired_callback;
static pthread_once_t watcher_once = PTHREAD_ONCE_INIT;
static long seen_acquisitions;

static pthread_mutex_t app_dirs_lock = PTHREAD_MUTEX_INITIALIZER;
static char *app_dir_keys[MAX_APP_DIRS];
static char *app_dirs[MAX_APP_DIRS];

/* Opens the state file with an exclusive lock held until close; -1 on failure. */
static int open_state(void)
{
    int fd = open(STATE_FILE, O_RDWR | O_CREAT, 0666);
    if (fd >= 0)
        flock(fd, LOCK_EX);
    return fd;
}

static struct state read_state(int fd)
{
    struct state s = { 0, 0, 0 };
    char text[96];
    ssize_t n = pread(fd, text, sizeof text - 1, 0);
    if (n > 0) {
        text[n] = '\0';
        sscanf(text, "%ld %ld %ld", &s.holder, &s.acquisitions, &s.last_acquirer);
    }
    return s;
}

static void write_state(int fd, struct state s)
{
    char text[96];
    int n = snprintf(text, sizeof text, "%ld %ld %ld\n", s.holder, s.acquisitions, s.last_acquirer);
    if (ftruncate(fd, 0) != 0 || pwrite(fd, text, n, 0) != n)
        perror("NativeServiceUtilities: writing the app mutex state");
}

static struct state current_state(void)
{
    struct state s = { 0, 0, 0 };
    int fd = open_state();
    if (fd >= 0) {
        s = read_state(fd);
        close(fd);
    }
    return s;
}

static int is_alive(long pid)
{
    return pid > 0 && (kill((pid_t)pid, 0) == 0 || errno == EPERM);
}

/* Runs the callback on a thread of its own, so that no thread the runtime attached for it outlives the call. */
static void *notify_acquisition(void *this_process)
{
    if (acquired_callback)
        acquired_callback(this_process != NULL);
    return NULL;
}

static void *watch_acquisitions(void *unused)
{
    (void)unused;
    for (;;) {
        usleep(100000);
        struct state s = current_state();
        if (s.acquisitions != seen_acquisitions) {
            pthread_t notifier;
            seen_acquisitions = s.acquisitions;
            if (pthread_create(&notifier, NULL, notify_acquisition, s.last_acquirer == (long)getpid() ? &seen_acquisitions : NULL) == 0)
                pthread_detach(notifier);
        }
    }
    return NULL;
}

static void start_watcher(void)
{
    pthread_t watcher;
    seen_acquisitions = current_state().acquisitions;
    if (pthread_create(&watcher, NULL, watch_acquisitions, NULL) == 0)
        pthread_detach(watcher);
}

unsigned char IsInitialized(void)
{
    return 1;
}

unsigned char QueryMutexAcquired(void)
{
    return is_alive(current_state().holder);
}

unsigned char RegisterMutexAcquiredCallback(mutex_acquired_callback callback)
{
    acquired_callback = callback;
    pthread_once(&watcher_once, start_watcher);
    return 1;
}

unsigned char AcquirePerfTuneLock(void)
{
    int fd = open_state();
    if (fd < 0)
        return 0;
    struct state s = read_state(fd);
    s.holder = s.last_acquirer = (long)getpid();
    s.acquisitions++;
    write_state(fd, s);
    close(fd);
    return 1;
}

unsigned char ReleasePerfTuneLock(void)
{
    int fd = open_state();
    if (fd < 0)
        return 0;
    struct state s = read_state(fd);
    int held_here = s.holder == (long)getpid();
    if (held_here) {
        s.holder = 0;
        write_state(fd, s);
    }
    close(fd);
    return held_here;
}

/* Stores the directory under the key; 0 is CR_SUCCESS. */
unsigned int IpfCore_SetAppDir(const char *key_name, const char *dir_path)
{
    pthread_mutex_lock(&app_dirs_lock);
    int i = 0;
    while (i < MAX_APP_DIRS - 1 && app_dir_keys[i] && strcmp(app_dir_keys[i], key_name) != 0)
        i++;
    free(app_dir_keys[i]);
    free(app_dirs[i]);
    app_dir_keys[i] = strdup(key_name);
    app_dirs[i] = strdup(dir_path);
    pthread_mutex_unlock(&app_dirs_lock);
    return 0;
}
