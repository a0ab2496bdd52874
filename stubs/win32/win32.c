/*
 * Stand-in for the Windows host (not part of the product): the few entry points of winspool.drv,
 * kernel32, user32, wtsapi32, userenv and advapi32 that DormeTec.exe calls, for running it under
 * Mono. A printer is a folder under the spool folder ($DORMETEC_SPOOL, else /tmp/dormetec-spool):
 * "jobs" (a line a job: id, status, user, document, tab separated), "devmode" (global DEVMODE),
 * "devmode.<user>" (per-user DEVMODE) and "<value>.data" (printer data values). The session is the
 * user running the process (session 1). Errors go back through errno, as Mono reads it.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/syscall.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_MORE_DATA 234
#define ERROR_NO_TOKEN 1008
#define ERROR_INVALID_PRINTER_NAME 1801
#define DEVMODE_SIZE 220

extern char **environ;

/* ---- UTF-16 <-> UTF-8 ---- */
static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static char *utf8(const WCHAR *s, size_t n) {
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return out;
}

/* Writes s as UTF-16 at out (when not NULL); returns the units written, terminator included. */
static size_t utf16(const char *s, WCHAR *out) {
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p++ & 63) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *p++ & 63; }
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else { if (out) out[n] = c; n++; }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static WCHAR *wdup(const char *s) { WCHAR *w = malloc(utf16(s, NULL) * 2); utf16(s, w); return w; }

static const char *user_name(void) {
    struct passwd *pw = getpwuid(geteuid());
    return pw ? pw->pw_name : "user";
}

/* ---- winspool.drv ---- */
typedef struct { char dir[4096]; int admin; } PRINTER;

static void spool_path(char *out, size_t size, const char *printer) {
    const char *root = getenv("DORMETEC_SPOOL");
    snprintf(out, size, "%s/%s", root && *root ? root : "/tmp/dormetec-spool", printer);
}

static unsigned char *read_file(const char *path, size_t *size) {
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *data = malloc(n + 1);
    *size = fread(data, 1, n, f);
    data[*size] = 0;
    fclose(f);
    return data;
}

static int write_file(const char *path, const void *data, size_t size) {
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(tmp, "wb");
    if (!f) return errno;
    fwrite(data, 1, size, f);
    fclose(f);
    return rename(tmp, path) == 0 ? 0 : errno;
}

BOOL OpenPrinterW(const WCHAR *name, PRINTER **handle, void *defaults) {
    char *printer = utf8(name, wlen(name));
    PRINTER *p = calloc(1, sizeof *p);
    spool_path(p->dir, sizeof p->dir, printer);
    free(printer);
    struct stat st;
    if (stat(p->dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(p);
        *handle = NULL;
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    p->admin = defaults != NULL;
    *handle = p;
    return 1;
}

BOOL ClosePrinter(PRINTER *p) { free(p); return 1; }

typedef struct {
    uint32_t JobId; WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted; uint16_t Submitted[8];
} JOB_INFO_1W;

BOOL EnumJobsW(PRINTER *p, uint32_t first, uint32_t count, uint32_t level, unsigned char *buffer,
               uint32_t size, uint32_t *needed, uint32_t *returned) {
    char path[4200], *field[512][4], *save = NULL, *line;
    size_t length;
    uint32_t jobs = 0, index = 0, at;
    snprintf(path, sizeof path, "%s/jobs", p->dir);
    char *text = (char *)read_file(path, &length);
    for (line = text ? strtok_r(text, "\n", &save) : NULL; line && jobs < 512; line = strtok_r(NULL, "\n", &save)) {
        for (int i = 0; i < 4; i++) field[jobs][i] = strsep(&line, "\t");
        if (field[jobs][3] && index++ >= first && jobs < count) jobs++;
    }
    *needed = jobs * sizeof(JOB_INFO_1W);
    for (uint32_t i = 0; i < jobs; i++) *needed += (utf16(field[i][2], NULL) + utf16(field[i][3], NULL)) * 2;
    *returned = 0;
    if (level != 1) { free(text); errno = ERROR_INVALID_LEVEL; return 0; }
    if (!buffer || size < *needed) { free(text); errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    at = jobs * sizeof(JOB_INFO_1W);
    for (uint32_t i = 0; i < jobs; i++) {
        JOB_INFO_1W *job = (JOB_INFO_1W *)buffer + i;
        memset(job, 0, sizeof *job);
        job->JobId = strtoul(field[i][0], NULL, 10);
        job->Status = strtoul(field[i][1], NULL, 0);
        job->Position = i + 1;
        job->pUserName = (WCHAR *)(buffer + at);
        at += utf16(field[i][2], job->pUserName) * 2;
        job->pDocument = (WCHAR *)(buffer + at);
        at += utf16(field[i][3], job->pDocument) * 2;
    }
    *returned = jobs;
    free(text);
    return 1;
}

/* The DEVMODE a handle sees: per-user, else global, else a zeroed one with its size set. */
static void load_devmode(PRINTER *p, unsigned char *dm) {
    char path[4200];
    size_t size = 0;
    unsigned char *data = NULL;
    if (!p->admin) {
        snprintf(path, sizeof path, "%s/devmode.%s", p->dir, user_name());
        data = read_file(path, &size);
    }
    if (!data) {
        snprintf(path, sizeof path, "%s/devmode", p->dir);
        data = read_file(path, &size);
    }
    memset(dm, 0, DEVMODE_SIZE);
    if (data) memcpy(dm, data, size < DEVMODE_SIZE ? size : DEVMODE_SIZE);
    *(uint16_t *)(dm + 68) = DEVMODE_SIZE;
    *(uint16_t *)(dm + 70) = 0;
    free(data);
}

int DocumentPropertiesW(void *window, PRINTER *p, const WCHAR *device, unsigned char *out,
                        unsigned char *in, int mode) {
    unsigned char dm[DEVMODE_SIZE];
    if (mode == 0) return DEVMODE_SIZE;
    load_devmode(p, dm);
    if ((mode & 8) && in) memcpy(dm, in, DEVMODE_SIZE);
    if ((mode & 2) && out) memcpy(out, dm, DEVMODE_SIZE);
    return 1;
}

typedef struct { unsigned char *pDevMode; } PRINTER_INFO_9;

BOOL SetPrinterW(PRINTER *p, uint32_t level, PRINTER_INFO_9 *info, uint32_t command) {
    char path[4200];
    if (level == 8) snprintf(path, sizeof path, "%s/devmode", p->dir);
    else if (level == 9) snprintf(path, sizeof path, "%s/devmode.%s", p->dir, user_name());
    else { errno = ERROR_INVALID_LEVEL; return 0; }
    if (!info || !info->pDevMode) { errno = 87; return 0; }
    int error = write_file(path, info->pDevMode, *(uint16_t *)(info->pDevMode + 68) + *(uint16_t *)(info->pDevMode + 70));
    if (error) { errno = error; return 0; }
    return 1;
}

static void data_path(PRINTER *p, const WCHAR *name, char *out, size_t size) {
    char *value = utf8(name, wlen(name));
    snprintf(out, size, "%s/%s.data", p->dir, value);
    free(value);
}

int GetPrinterDataW(PRINTER *p, const WCHAR *name, int *type, unsigned char *data, int size, int *needed) {
    char path[4200];
    size_t length = 0;
    data_path(p, name, path, sizeof path);
    unsigned char *value = read_file(path, &length);
    if (!value && strcmp(path + strlen(p->dir), "/PrinterData.data") == 0) {
        /* What a PostScript driver keeps there: the word 100 at offset 20, 600 at 22. */
        length = 64;
        value = calloc(1, length);
        value[20] = 100;
        value[22] = 600 & 255;
        value[23] = 600 >> 8;
    }
    *needed = 0;
    if (!value) return ERROR_FILE_NOT_FOUND;
    *type = 3; /* REG_BINARY */
    *needed = (int)length;
    int result = ERROR_MORE_DATA;
    if (data && size >= (int)length) { memcpy(data, value, length); result = 0; }
    free(value);
    return result;
}

int SetPrinterDataW(PRINTER *p, const WCHAR *name, int type, const unsigned char *data, int size) {
    char path[4200];
    data_path(p, name, path, sizeof path);
    return write_file(path, data, size);
}

/* ---- kernel32.dll ---- */
BOOL GetVolumeInformationW(const WCHAR *root, WCHAR *name, int nameSize, uint32_t *serial,
                           uint32_t *maxComponent, uint32_t *flags, WCHAR *fs, int fsSize) {
    struct statvfs st;
    if (statvfs("/", &st) != 0) return 0;
    if (serial) *serial = (uint32_t)(st.f_fsid ^ (st.f_fsid >> 32));
    if (maxComponent) *maxComponent = st.f_namemax;
    if (flags) *flags = 0;
    if (name && nameSize > 0) name[0] = 0;
    if (fs && fsSize > 0) fs[0] = 0;
    return 1;
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

BOOL CloseHandle(void *handle) { return 1; }

/* ---- user32.dll: no native windows here, so the message-box hook is never called ---- */
int GetSystemMetrics(int index) { return 0; }
void *SetWindowsHookEx(int id, void *proc, void *module, uint32_t thread) { return (void *)(intptr_t)1; }
BOOL UnhookWindowsHookEx(void *hook) { return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t wParam, intptr_t lParam) { return 0; }
BOOL GetWindowRect(void *window, int *rect) { return 0; }
BOOL SetWindowPos(void *window, void *after, int x, int y, int w, int h, uint32_t flags) { return 0; }

/* ---- wtsapi32.dll, userenv.dll, advapi32.dll: one session, the user running this process ---- */
typedef struct { int SessionId; WCHAR *pWinStationName; int State; } WTS_SESSION_INFO;

BOOL WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **info, int *count) {
    static const WCHAR console[] = { 'C', 'o', 'n', 's', 'o', 'l', 'e', 0 };
    *info = calloc(1, sizeof(WTS_SESSION_INFO));
    (*info)->SessionId = 1;
    (*info)->pWinStationName = (WCHAR *)console;
    *count = 1;
    return 1;
}

BOOL WTSQuerySessionInformationW(void *server, int session, int infoClass, WCHAR **buffer, int *bytes) {
    if (session != 1 || infoClass != 5) { errno = ERROR_NOT_SUPPORTED; return 0; }
    *buffer = wdup(user_name());
    *bytes = (int)(wlen(*buffer) + 1) * 2;
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }

BOOL WTSQueryUserToken(int session, void **token) {
    if (session != 1) { errno = ERROR_NO_TOKEN; return 0; }
    *token = (void *)(intptr_t)session;
    return 1;
}

BOOL CreateEnvironmentBlock(WCHAR **environment, void *token, BOOL inherit) {
    size_t units = 1;
    for (char **e = environ; *e; e++) units += utf16(*e, NULL);
    WCHAR *block = malloc(units * 2), *at = block;
    for (char **e = environ; *e; e++) at += utf16(*e, at);
    *at = 0;
    *environment = block;
    return 1;
}

BOOL DestroyEnvironmentBlock(WCHAR *environment) { free(environment); return 1; }

typedef struct { void *hProcess, *hThread; int dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* Splits a Windows command line; backslashes before a quote are not special here. */
static char **split_command(const char *line, int *count) {
    char **args = calloc(strlen(line) + 2, sizeof(char *));
    int n = 0;
    const char *p = line;
    while (*p) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *arg = malloc(strlen(p) + 1), *o = arg;
        int quoted = 0;
        for (; *p && (quoted || (*p != ' ' && *p != '\t')); p++)
            if (*p == '"') quoted = !quoted;
            else *o++ = *p;
        *o = 0;
        args[n++] = arg;
    }
    *count = n;
    return args;
}

static pid_t agent;

static int alive(pid_t pid) {
    if (pid <= 0) return 0;
    int status;
    pid_t r = waitpid(pid, &status, WNOHANG);
    return r == 0 || (r < 0 && errno == ECHILD && kill(pid, 0) == 0);
}

/* Runs the program under mono in this session; while the agent it started lives, a second start
 * ends at once, as the agent's per-session mutex would make it on Windows. */
BOOL CreateProcessAsUserW(void *token, const WCHAR *application, const WCHAR *commandLine, void *pa, void *ta,
                          BOOL inherit, uint32_t flags, WCHAR *environment, const WCHAR *directory,
                          void *startup, PROCESS_INFORMATION *process) {
    memset(process, 0, sizeof *process);
    if (alive(agent)) return 1;
    char *app = utf8(application, wlen(application));
    char *line = utf8(commandLine, wlen(commandLine));
    char *dir = directory ? utf8(directory, wlen(directory)) : NULL;
    int count, envCount = 0;
    char **args = split_command(line, &count);
    char **argv = calloc(count + 2, sizeof(char *));
    argv[0] = "mono";
    argv[1] = app;
    for (int i = 1; i < count; i++) argv[i + 1] = args[i];
    char **envp = environ;
    if (environment && (flags & 0x400)) {
        for (WCHAR *e = environment; *e; e += wlen(e) + 1) envCount++;
        envp = calloc(envCount + 1, sizeof(char *));
        int i = 0;
        for (WCHAR *e = environment; *e; e += wlen(e) + 1) envp[i++] = utf8(e, wlen(e));
    }
    pid_t pid = fork();
    if (pid == 0) {
        for (int fd = 3; fd < 1024; fd++) close(fd);
        setsid();
        if (dir && chdir(dir) != 0) _exit(127);
        execvpe("mono", argv, envp);
        _exit(127);
    }
    int error = errno;
    if (envp != environ) { for (int i = 0; i < envCount; i++) free(envp[i]); free(envp); }
    for (int i = 0; i < count; i++) free(args[i]);
    free(args); free(argv); free(app); free(line); free(dir);
    if (pid < 0) { errno = error; return 0; }
    agent = pid;
    process->hProcess = (void *)(intptr_t)pid;
    process->dwProcessId = pid;
    return 1;
}
