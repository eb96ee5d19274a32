/* Stand-in for Windows' kernel32 job objects (the calls NativeJob makes), so the GUI runs under Mono on Linux.
   Mono's process handle is not a pid, so AssignProcessToJobObject records the caller's child processes at that
   moment, read from /proc; CloseHandle on a job with the kill-on-close limit (0x2000) kills them and all their
   descendants. Built with gcc to libkernel32.so beside the exe; the exe's .config maps kernel32.dll to it. */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_PIDS 256
struct job { unsigned int flags; int count; int pids[MAX_PIDS]; };
/* The start of JOBOBJECT_BASIC_LIMIT_INFORMATION, which opens the extended limit information (class 9). */
struct basic_limits { long long per_process_time, per_job_time; unsigned int flags; };

static int parent_of(int pid) {
    char path[64], buf[512]; int ppid = -1; size_t n; FILE *f;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (!(f = fopen(path, "r"))) return -1;
    n = fread(buf, 1, sizeof buf - 1, f); buf[n] = 0; fclose(f);
    /* The name in brackets may hold spaces: the state and then the parent's pid follow the last ')'. */
    char *p = strrchr(buf, ')');
    if (p) sscanf(p + 1, " %*c %d", &ppid);
    return ppid;
}

/* Appends to pids the children of parent that it does not hold yet; returns the new count. */
static int add_children(int parent, int *pids, int count) {
    DIR *d = opendir("/proc"); struct dirent *e;
    if (!d) return count;
    while ((e = readdir(d)) && count < MAX_PIDS) {
        int pid = atoi(e->d_name), known = 0;
        if (pid <= 0 || parent_of(pid) != parent) continue;
        for (int i = 0; i < count; i++) known |= pids[i] == pid;
        if (!known) pids[count++] = pid;
    }
    closedir(d);
    return count;
}

void *CreateJobObjectW(void *attributes, const void *name) { return calloc(1, sizeof(struct job)); }

int SetInformationJobObject(void *handle, int info_class, void *info, unsigned int size) {
    if (!handle || info_class != 9 || size < sizeof(struct basic_limits)) return 0;
    ((struct job *)handle)->flags = ((struct basic_limits *)info)->flags;
    return 1;
}

int AssignProcessToJobObject(void *handle, void *process) {
    struct job *j = handle;
    if (!j) return 0;
    j->count = add_children(getpid(), j->pids, j->count);
    return j->count > 0;
}

int CloseHandle(void *handle) {
    struct job *j = handle;
    if (!j) return 0;
    if (j->flags & 0x2000) {
        /* Only the recorded processes that are still this process's children: a pid that ended may be reused. */
        int pids[MAX_PIDS], count = 0;
        for (int i = 0; i < j->count; i++) if (parent_of(j->pids[i]) == getpid()) pids[count++] = j->pids[i];
        for (int i = 0; i < count; i++) count = add_children(pids[i], pids, count);
        for (int i = 0; i < count; i++) kill(pids[i], SIGKILL);
    }
    free(j);
    return 1;
}
