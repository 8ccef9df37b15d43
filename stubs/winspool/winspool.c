/* Stands in for Windows' winspool.drv (the raw printing calls of RawPrinterHelper): OpenPrinterW,
 * StartDocPrinterW, StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter, ClosePrinter.
 * The bytes go raw to the world's CUPS queue of that Windows name. Errors return 0 and leave a
 * Windows error code in errno, which Mono's Marshal.GetLastWin32Error reads (SetLastError=true).
 *
 * Windows names may hold spaces, CUPS names can't, so a queue is named by this rule (the
 * PowerShell stand-in uses the same): space -> '_', A-Z a-z 0-9 . ( ) - kept, any other byte
 * -> =XX. "PSF-307 - KOT" is the queue PSF-307_-_KOT.
 * Mono's System.Drawing asks libcups for the queues (cupsGetDests) and prints by name
 * (cupsPrintFile); the world maps its "libcups" to this library (MONO_CFG_DIR), whose cupsGetDests
 * and cupsPrintFile speak Windows names; its other libcups calls reach libcups itself. */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804
#define ERROR_INVALID_PRINTER_STATE 1906

static void cups_name(const char *w, char *out, size_t n)
{
    size_t o = 0;
    for (; *w && o + 4 < n; w++) {
        unsigned char c = (unsigned char)*w;
        if (c == ' ')
            out[o++] = '_';
        else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || strchr(".()-", c))
            out[o++] = (char)c;
        else
            o += (size_t)sprintf(out + o, "=%02X", c);
    }
    out[o] = 0;
}

static int hex(char c) { return c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; }

static void win_name(const char *q, char *out, size_t n)
{
    size_t o = 0;
    for (; *q && o + 1 < n; q++) {
        if (*q == '_')
            out[o++] = ' ';
        else if (*q == '=' && hex(q[1]) >= 0 && hex(q[2]) >= 0) {
            out[o++] = (char)(hex(q[1]) * 16 + hex(q[2]));
            q += 2;
        } else
            out[o++] = *q;
    }
    out[o] = 0;
}

/* UTF-16 (Mono's CharSet.Unicode) to UTF-8. */
static void utf8(const uint16_t *s, char *out, size_t n)
{
    size_t o = 0;
    for (; s && *s && o + 5 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            out[o++] = (char)c;
        else if (c < 0x800) {
            out[o++] = (char)(0xC0 | c >> 6);
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12);
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18);
            out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
}

typedef struct { char queue[512]; http_t *http; int job; } printer_t;
typedef struct { uint16_t *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1W;

static int fail(int code) { errno = code; return 0; }

int OpenPrinterW(const uint16_t *name, printer_t **handle, void *defaults)
{
    char w[512];
    (void)defaults;
    if (!name || !handle)
        return fail(ERROR_INVALID_PARAMETER);
    *handle = NULL;
    utf8(name, w, sizeof w);
    printer_t *p = calloc(1, sizeof *p);
    cups_name(w, p->queue, sizeof p->queue);
    cups_dest_t *d = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->queue, NULL);
    if (!d) {
        free(p);
        return fail(ERROR_INVALID_PRINTER_NAME);
    }
    cupsFreeDests(1, d);
    *handle = p;
    return 1;
}

int ClosePrinter(printer_t *p)
{
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    if (p->http)
        httpClose(p->http);
    free(p);
    return 1;
}

int StartDocPrinterW(printer_t *p, int level, DOC_INFO_1W *di)
{
    char title[512], type[64];
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    if (level != 1 || !di)
        return fail(ERROR_INVALID_PARAMETER);
    utf8(di->pDocName, title, sizeof title);
    utf8(di->pDatatype, type, sizeof type);
    if (*type && strcasecmp(type, "RAW"))
        return fail(ERROR_INVALID_DATATYPE);
    if (!p->http)
        p->http = httpConnect2(cupsServer(), ippPort(), NULL, AF_UNSPEC, cupsEncryption(), 1, 30000, NULL);
    if (!p->http)
        return fail(ERROR_INVALID_PRINTER_STATE);
    p->job = cupsCreateJob(p->http, p->queue, *title ? title : "Document", 0, NULL);
    if (!p->job || cupsStartDocument(p->http, p->queue, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) {
        p->job = 0;
        return fail(ERROR_INVALID_PRINTER_STATE);
    }
    return p->job;
}

int StartPagePrinter(printer_t *p) { return p ? 1 : fail(ERROR_INVALID_HANDLE); }
int EndPagePrinter(printer_t *p) { return p ? 1 : fail(ERROR_INVALID_HANDLE); }

int WritePrinter(printer_t *p, const void *buf, uint32_t count, uint32_t *written)
{
    if (written)
        *written = 0;
    if (!p || !p->job)
        return fail(ERROR_INVALID_HANDLE);
    if (cupsWriteRequestData(p->http, buf, count) != HTTP_STATUS_CONTINUE)
        return fail(ERROR_INVALID_PRINTER_STATE);
    if (written)
        *written = count;
    return 1;
}

int EndDocPrinter(printer_t *p)
{
    if (!p || !p->job)
        return fail(ERROR_INVALID_HANDLE);
    p->job = 0;
    return cupsFinishDocument(p->http, p->queue) == IPP_STATUS_OK ? 1 : fail(ERROR_INVALID_PRINTER_STATE);
}

/* System.Drawing's libcups calls that carry printer names. */
int cupsGetDests(cups_dest_t **dests)
{
    cups_dest_t *src;
    int n = cupsGetDests2(CUPS_HTTP_DEFAULT, &src), m = 0;
    char w[512];
    *dests = NULL;
    for (int i = 0; i < n; i++) {
        win_name(src[i].name, w, sizeof w);
        m = cupsAddDest(w, src[i].instance, m, dests);
        cups_dest_t *d = cupsGetDest(w, src[i].instance, m, *dests);
        d->is_default = src[i].is_default;
        for (int j = 0; j < src[i].num_options; j++)
            d->num_options = cupsAddOption(src[i].options[j].name, src[i].options[j].value, d->num_options, &d->options);
    }
    cupsFreeDests(n, src);
    return m;
}

int cupsPrintFile(const char *name, const char *filename, const char *title, int num_options, cups_option_t *options)
{
    char q[512];
    cups_name(name ? name : "", q, sizeof q);
    return cupsPrintFile2(CUPS_HTTP_DEFAULT, q, filename, title, num_options, options);
}
