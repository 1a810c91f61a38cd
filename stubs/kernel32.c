/* Stand-in for Windows' kernel32, built as libkernel32.so: the twelve functions that WindowsRuntimeService
   calls, on Linux. A job is the process group of the process assigned to it; a handle is a counted object. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef struct { pid_t pid; int refs, resume, done; uint32_t flags; } object;
typedef struct { void *process, *thread; uint32_t processId, threadId; } process_information;
static pthread_mutex_t guard = PTHREAD_MUTEX_INITIALIZER;

static object *create(pid_t pid, int refs, int resume) {
    object *o = calloc(1, sizeof *o); o->pid = pid; o->refs = refs; o->resume = resume; return o;
}
static size_t length(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }
static char *narrow(const uint16_t *s, size_t units) { /* UTF-16 to UTF-8, NULs kept */
    size_t in = units * 2, left = units * 3 + 1; char *out = calloc(1, left), *o = out, *i = (char *)s;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE"); iconv(cd, &i, &in, &o, &left); iconv_close(cd); return out;
}
/* Windows' rules: 2n backslashes before a quote give n and toggle quoting, 2n+1 give n and a literal quote.
   Slot 0 is left free for /bin/sh. */
static char **split(const char *s) {
    char **v = calloc(strlen(s) + 3, sizeof *v), *o = malloc(2 * strlen(s) + 2); int n = 1;
    for (;;) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) return v;
        v[n++] = o;
        for (int quoted = 0; *s && (quoted || (*s != ' ' && *s != '\t'));) {
            size_t k = strspn(s, "\\");
            if (s[k] == '"') { memset(o, '\\', k / 2); o += k / 2; if (k % 2) *o++ = '"'; else quoted = !quoted; s += k + 1; }
            else if (k) { memcpy(o, s, k); o += k; s += k; }
            else *o++ = *s++;
        }
        *o++ = 0;
    }
}
static unsigned alive(pid_t group) { /* processes of the group that have not exited */
    unsigned n = 0; char path[300], line[512], state; int pgrp; struct dirent *e; DIR *d = opendir("/proc");
    while (d && (e = readdir(d))) {
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        FILE *f = fopen(path, "r"); if (!f) continue;
        char *end = fgets(line, sizeof line, f) ? strrchr(line, ')') : NULL;
        if (end && sscanf(end + 1, " %c %*d %d", &state, &pgrp) == 2 && pgrp == group && state != 'Z') n++;
        fclose(f);
    }
    if (d) closedir(d);
    return n;
}

void *CreateJobObject(void *attrs, const uint16_t *name) { return create(0, 1, -1); }
int SetInformationJobObject(object *job, int kind, void *info, uint32_t size) {
    if (kind != 9 || size < 20) { errno = EINVAL; return 0; }
    memcpy(&job->flags, (char *)info + 16, 4); return 1;
}
int QueryInformationJobObject(object *job, int kind, void *info, uint32_t size, uint32_t *returned) {
    if (kind != 1 || size < 48) { errno = EINVAL; return 0; }
    memset(info, 0, 48); ((uint32_t *)info)[10] = job->pid ? alive(job->pid) : 0; *returned = 48; return 1;
}
int AssignProcessToJobObject(object *job, object *process) {
    pid_t group = getpgid(process->pid); if (group < 0) return 0;
    job->pid = group; return 1;
}
int TerminateJobObject(object *job, uint32_t code) {
    return !job->pid || kill(-job->pid, SIGKILL) == 0 || errno == ESRCH;
}
int TerminateProcess(object *process, uint32_t code) { return process->done || kill(process->pid, SIGKILL) == 0; }
int CreateProcess(const uint16_t *app, const uint16_t *command, void *pa, void *ta, int inherit, uint32_t flags,
                   const uint16_t *env, const uint16_t *dir, void *startup, process_information *info) {
    char *file = narrow(app, length(app)), **argv = split(narrow(command, length(command))), **envp = environ;
    char *folder = dir ? narrow(dir, length(dir)) : NULL;
    if (env) {
        size_t units = 0; while (env[units] || env[units + 1]) units++;
        char *block = narrow(env, units + 1); size_t n = 0;
        envp = calloc(units + 2, sizeof *envp);
        for (char *p = block; *p; p += strlen(p) + 1) envp[n++] = p;
    }
    int gate[2] = {-1, -1};
    if ((flags & 4) && pipe2(gate, O_CLOEXEC)) return 0;
    pid_t pid = fork();
    if (pid == 0) {
        char c; setpgid(0, 0); close(gate[1]);
        if (gate[0] >= 0) while (read(gate[0], &c, 1) < 0 && errno == EINTR);
        if (!inherit) close_range(3, ~0U, 0);
        if (folder && chdir(folder)) _exit(127);
        execve(file, argv + 1, envp);
        if (errno == ENOEXEC) { argv[0] = "/bin/sh"; argv[1] = file; execve(argv[0], argv, envp); }
        _exit(127);
    }
    if (gate[0] >= 0) close(gate[0]);
    if (pid < 0) { if (gate[1] >= 0) close(gate[1]); return 0; }
    setpgid(pid, pid);
    info->process = info->thread = create(pid, 2, gate[1]); info->processId = info->threadId = pid;
    return 1;
}
uint32_t ResumeThread(object *thread) {
    pthread_mutex_lock(&guard);
    uint32_t previous = thread->resume >= 0;
    if (previous) { close(thread->resume); thread->resume = -1; }
    pthread_mutex_unlock(&guard); return previous;
}
uint32_t WaitForSingleObject(object *process, uint32_t milliseconds) {
    struct timespec step = {0, 10000000};
    if (milliseconds == 0xFFFFFFFF) { /* wakes as the process exits */
        while (!process->done && waitpid(process->pid, NULL, 0) < 0 && errno == EINTR);
        process->done = 1; return 0;
    }
    for (uint32_t waited = 0;; waited += 10) {
        pthread_mutex_lock(&guard);
        if (!process->done && waitpid(process->pid, NULL, WNOHANG) != 0) process->done = 1;
        int done = process->done; pthread_mutex_unlock(&guard);
        if (done) return 0;
        if (waited >= milliseconds) return 0x102;
        nanosleep(&step, NULL);
    }
}
int CloseHandle(object *handle) {
    pthread_mutex_lock(&guard);
    int last = --handle->refs == 0; pthread_mutex_unlock(&guard);
    if (!last) return 1;
    if (handle->pid && (handle->flags & 0x2000)) kill(-handle->pid, SIGKILL);
    if (handle->resume >= 0) close(handle->resume);
    free(handle); return 1;
}
void *GetCurrentProcess(void) { return (void *)-1; }
int DuplicateHandle(void *source, object *handle, void *target, object **copy, uint32_t access, int inherit, uint32_t options) {
    pthread_mutex_lock(&guard); handle->refs++; pthread_mutex_unlock(&guard);
    *copy = handle; return 1;
}
