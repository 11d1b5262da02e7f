/* Substituto do spooler de impressão do Windows (winspool.drv: OpenPrinter, ClosePrinter, EnumJobs
 * nível 2, Find{First,Next,Close}PrinterChangeNotification; kernel32.dll: WaitForSingleObject) para
 * o PrintJobMonitor do ObneVia.Core no Linux. A mesma biblioteca é copiada como winspool.drv.so e
 * kernel32.dll.so. Cada fila é uma pasta $OBNEVIA_SPOOL_DIR/<nome da fila> (padrão /tmp/obnevia-spool);
 * cada job é um arquivo nomeado pelo seu id numérico com três linhas: usuário, máquina, documento.
 * JOB_INFO_2 segue o layout do JOB_INFO_2W do Windows. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;

typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct {
    uint32_t JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pNotifyName, *pDataType, *pPrintProcessor,
          *pParameters, *pDriverName;
    void *pDevMode;
    WCHAR *pStatus;
    void *pSecurityDescriptor;
    uint32_t Status, Priority, Position, StartTime, UntilTime, TotalPages, Size;
    SYSTEMTIME Submitted;
    uint32_t Time, PagesPrinted;
} JOB_INFO_2;

typedef struct { char dir[4096]; char name[1024]; } PRINTER;
typedef struct { PRINTER *printer; uint32_t flags; uint64_t state; } CHANGE;

typedef struct { uint32_t id; char user[256], machine[256], doc[1024]; off_t size; time_t mtime; } JOB;

/* Converte UTF-16 -> UTF-8 (só BMP, suficiente para nomes de fila). */
static void from_wide(const WCHAR *w, char *out, size_t max)
{
    size_t o = 0;
    for (; *w && o + 4 < max; w++) {
        if (*w < 0x80) out[o++] = (char)*w;
        else if (*w < 0x800) { out[o++] = 0xC0 | (*w >> 6); out[o++] = 0x80 | (*w & 0x3F); }
        else { out[o++] = 0xE0 | (*w >> 12); out[o++] = 0x80 | ((*w >> 6) & 0x3F); out[o++] = 0x80 | (*w & 0x3F); }
    }
    out[o] = 0;
}

/* Escreve s (UTF-8) como UTF-16 em dst (se não nulo); devolve o número de WCHARs com o terminador. */
static size_t to_wide(const char *s, WCHAR *dst)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; }
        if (dst) dst[n] = (WCHAR)c;
        n++;
    }
    if (dst) dst[n] = 0;
    return n + 1;
}

static int numeric(const char *s)
{
    if (!*s) return 0;
    for (; *s; s++) if (*s < '0' || *s > '9') return 0;
    return 1;
}

static void read_line(FILE *f, char *buf, size_t max)
{
    if (!fgets(buf, (int)max, f)) { buf[0] = 0; return; }
    buf[strcspn(buf, "\r\n")] = 0;
}

static int by_id(const void *a, const void *b)
{
    uint32_t x = ((const JOB *)a)->id, y = ((const JOB *)b)->id;
    return x < y ? -1 : x > y;
}

/* Lê os jobs da fila ordenados por id; devolve a quantidade (ou -1). */
static int load_jobs(const PRINTER *p, JOB **out)
{
    DIR *d = opendir(p->dir);
    if (!d) return -1;
    int n = 0, cap = 0;
    JOB *jobs = NULL;
    struct dirent *e;
    while ((e = readdir(d))) {
        if (!numeric(e->d_name)) continue;
        char path[8192];
        snprintf(path, sizeof path, "%s/%s", p->dir, e->d_name);
        FILE *f = fopen(path, "r");
        struct stat st;
        if (!f) continue;
        if (fstat(fileno(f), &st) != 0 || !S_ISREG(st.st_mode)) { fclose(f); continue; }
        if (n == cap) jobs = realloc(jobs, (cap = cap ? cap * 2 : 16) * sizeof(JOB));
        JOB *j = &jobs[n++];
        j->id = (uint32_t)strtoul(e->d_name, NULL, 10);
        j->size = st.st_size;
        j->mtime = st.st_mtime;
        read_line(f, j->user, sizeof j->user);
        read_line(f, j->machine, sizeof j->machine);
        read_line(f, j->doc, sizeof j->doc);
        fclose(f);
    }
    closedir(d);
    qsort(jobs, n, sizeof(JOB), by_id);
    *out = jobs;
    return n;
}

int OpenPrinter(const WCHAR *pPrinterName, PRINTER **phPrinter, void *pDefault)
{
    (void)pDefault;
    const char *root = getenv("OBNEVIA_SPOOL_DIR");
    PRINTER *p = calloc(1, sizeof *p);
    struct stat st;
    from_wide(pPrinterName, p->name, sizeof p->name);
    snprintf(p->dir, sizeof p->dir, "%s/%s", root && *root ? root : "/tmp/obnevia-spool", p->name);
    *phPrinter = NULL;
    if (stat(p->dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(p);
        errno = ENOENT;
        return 0;
    }
    *phPrinter = p;
    return 1;
}

int ClosePrinter(PRINTER *hPrinter)
{
    free(hPrinter);
    return 1;
}

int EnumJobs(PRINTER *hPrinter, uint32_t FirstJob, uint32_t NoJobs, uint32_t Level,
             uint8_t *pJob, uint32_t cbBuf, uint32_t *pcbNeeded, uint32_t *pcReturned)
{
    JOB *jobs = NULL;
    int total = Level == 2 ? load_jobs(hPrinter, &jobs) : -1;
    *pcbNeeded = 0;
    *pcReturned = 0;
    if (total < 0) { errno = Level == 2 ? ENOENT : EINVAL; return 0; }

    uint32_t first = FirstJob < (uint32_t)total ? FirstJob : (uint32_t)total;
    uint32_t count = (uint32_t)total - first < NoJobs ? (uint32_t)total - first : NoJobs;
    size_t need = count * sizeof(JOB_INFO_2);
    for (uint32_t i = first; i < first + count; i++)
        need += (to_wide(hPrinter->name, NULL) + to_wide(jobs[i].machine, NULL) + to_wide(jobs[i].user, NULL)
                 + to_wide(jobs[i].doc, NULL) + to_wide("RAW", NULL)) * sizeof(WCHAR);
    *pcbNeeded = (uint32_t)need;
    if (cbBuf < need || (need && !pJob)) { free(jobs); errno = ERANGE; return 0; }

    /* Estruturas no início do buffer, textos depois delas, como faz o spooler. */
    WCHAR *text = (WCHAR *)(pJob + count * sizeof(JOB_INFO_2));
    for (uint32_t i = 0; i < count; i++) {
        JOB *j = &jobs[first + i];
        JOB_INFO_2 *info = (JOB_INFO_2 *)pJob + i;
        struct tm tm;
        memset(info, 0, sizeof *info);
        info->JobId = j->id;
        info->pPrinterName = text; text += to_wide(hPrinter->name, text);
        info->pMachineName = text; text += to_wide(j->machine, text);
        info->pUserName = text; text += to_wide(j->user, text);
        info->pDocument = text; text += to_wide(j->doc, text);
        info->pDataType = text; text += to_wide("RAW", text);
        info->Priority = 1;
        info->Position = first + i + 1;
        info->Size = (uint32_t)j->size;
        gmtime_r(&j->mtime, &tm);
        info->Submitted = (SYSTEMTIME){ tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, 0 };
    }
    *pcReturned = count;
    free(jobs);
    return 1;
}

/* Assinatura da fila: soma de um hash por arquivo (nome, tamanho, data), independente da ordem. */
static uint64_t queue_state(const PRINTER *p)
{
    DIR *d = opendir(p->dir);
    uint64_t sum = 0;
    struct dirent *e;
    if (!d) return 0;
    while ((e = readdir(d))) {
        char path[8192];
        struct stat st;
        uint64_t h = 1469598103934665603ULL;
        snprintf(path, sizeof path, "%s/%s", p->dir, e->d_name);
        if (e->d_name[0] == '.' || stat(path, &st) != 0) continue;
        for (const char *c = e->d_name; *c; c++) h = (h ^ (uint8_t)*c) * 1099511628211ULL;
        h = (h ^ (uint64_t)st.st_size) * 1099511628211ULL;
        h = (h ^ (uint64_t)st.st_mtim.tv_sec) * 1099511628211ULL;
        h = (h ^ (uint64_t)st.st_mtim.tv_nsec) * 1099511628211ULL;
        sum += h;
    }
    closedir(d);
    return sum;
}

CHANGE *FindFirstPrinterChangeNotification(PRINTER *hPrinter, uint32_t fdwFlags, uint32_t fdwOptions, void *pPrinterNotifyOptions)
{
    (void)fdwOptions; (void)pPrinterNotifyOptions;
    if (!hPrinter) { errno = EINVAL; return NULL; }
    CHANGE *c = calloc(1, sizeof *c);
    c->printer = hPrinter;
    c->flags = fdwFlags;
    c->state = queue_state(hPrinter);
    return c;
}

int FindNextPrinterChangeNotification(CHANGE *hChange, uint32_t *pdwChange, void *pPrinterNotifyOptions, void *ppPrinterNotifyInfo)
{
    (void)pPrinterNotifyOptions; (void)ppPrinterNotifyInfo;
    *pdwChange = hChange->flags;
    return 1;
}

int FindClosePrinterChangeNotification(CHANGE *hChange)
{
    free(hChange);
    return 1;
}

/* kernel32: WAIT_OBJECT_0 (0) se a pasta da fila mudou desde a última espera, senão WAIT_TIMEOUT (0x102). */
uint32_t WaitForSingleObject(CHANGE *hHandle, uint32_t dwMilliseconds)
{
    for (uint32_t waited = 0;; waited += 100) {
        uint64_t now = queue_state(hHandle->printer);
        if (now != hHandle->state) { hHandle->state = now; return 0; }
        if (waited >= dwMilliseconds) return 0x102;
        usleep(100 * 1000);
    }
}
