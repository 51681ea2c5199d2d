/* Stand-in for the Windows kernel32 job-object calls that WorkerShell.Interop.JobObject makes, built
   off Windows as kernel32.dll.so so that DllImport("kernel32.dll") finds it beside the program.
   A job is a list of process ids; terminating it, or closing a kill-on-close job, SIGKILLs each. */
#include <errno.h>
#include <signal.h>
#include <stdlib.h>
#include <sys/types.h>

#define JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE 0x2000
#define MAX_JOB_PROCESSES 64

typedef struct { int is_job; unsigned limit_flags; pid_t pid; int count; pid_t pids[MAX_JOB_PROCESSES]; } handle;

/* The head of JOBOBJECT_EXTENDED_LIMIT_INFORMATION, up to LimitFlags. */
typedef struct { long long per_process_user_time_limit, per_job_user_time_limit; unsigned limit_flags; } limits;

void *CreateJobObjectW(void *attributes, const void *name)
{
    handle *job = calloc(1, sizeof *job);
    if (job) job->is_job = 1;
    return job;
}

int SetInformationJobObject(handle *job, int info_class, const limits *info, unsigned length)
{
    if (!job || !job->is_job || info_class != 9 || length < sizeof *info) { errno = EINVAL; return 0; }
    job->limit_flags = info->limit_flags;
    return 1;
}

void *OpenProcess(unsigned access, int inherit, unsigned pid)
{
    if (kill((pid_t)pid, 0) != 0) return NULL;
    handle *process = calloc(1, sizeof *process);
    if (process) process->pid = (pid_t)pid;
    return process;
}

int AssignProcessToJobObject(handle *job, const handle *process)
{
    if (!job || !job->is_job || !process || process->is_job) { errno = EINVAL; return 0; }
    if (job->count == MAX_JOB_PROCESSES) { errno = ENOSPC; return 0; }
    job->pids[job->count++] = process->pid;
    return 1;
}

static void kill_all(const handle *job)
{
    for (int i = 0; i < job->count; i++)
        kill(job->pids[i], SIGKILL); /* one that has already exited is no error */
}

int TerminateJobObject(handle *job, unsigned exit_code)
{
    if (!job || !job->is_job) { errno = EINVAL; return 0; }
    kill_all(job);
    return 1;
}

int CloseHandle(handle *h)
{
    if (!h) { errno = EINVAL; return 0; }
    if (h->is_job && (h->limit_flags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE)) kill_all(h);
    free(h);
    return 1;
}
