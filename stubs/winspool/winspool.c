/* Substitut del gestor d'impressió de Windows (winspool.drv) i de l'AttachConsole de kernel32 per fer
   córrer el pont sota Mono: no és codi de Windows, només les funcions que crida src/Program.cs.
   Cada document passa a CUPS com una feina en cru a la cua del mateix nom. stubs/setup.sh el compila
   i el posa al $HOME/.mono/config. */
#include <cups/cups.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char name[1024], title[256]; char *data; size_t len, cap; } printer_t;
typedef struct { const uint16_t *pDocName, *pOutputFile, *pDataType; } docinfo_t;

/* UTF-16 (el que passa Mono) a UTF-8 (el que vol CUPS) */
static void utf8(const uint16_t *s, char *out, size_t size) {
  size_t n = 0;
  for (; s && *s; s++) {
    uint32_t c = *s; unsigned char b[4]; size_t k;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
    if (c < 0x80) { b[0] = c; k = 1; }
    else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); k = 2; }
    else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 0x3F); b[2] = 0x80 | (c & 0x3F); k = 3; }
    else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 0x3F); b[2] = 0x80 | (c >> 6 & 0x3F); b[3] = 0x80 | (c & 0x3F); k = 4; }
    if (n + k >= size) break;
    memcpy(out + n, b, k); n += k;
  }
  out[n] = 0;
}

/* falla si CUPS no coneix la impressora */
int OpenPrinterW(const uint16_t *name, printer_t **h, void *defaults) {
  printer_t *p = calloc(1, sizeof(printer_t));
  cups_dest_t *d;
  utf8(name, p->name, sizeof(p->name));
  if (!(d = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL))) { free(p); *h = NULL; return 0; }
  cupsFreeDests(1, d);
  *h = p; return 1;
}
int ClosePrinter(printer_t *p) { if (p) { free(p->data); free(p); } return 1; }
int StartDocPrinterW(printer_t *p, int level, const docinfo_t *di) { utf8(di ? di->pDocName : NULL, p->title, sizeof(p->title)); p->len = 0; return 1; }
int StartPagePrinter(printer_t *p) { return 1; }
int EndPagePrinter(printer_t *p) { return 1; }
int WritePrinter(printer_t *p, const void *buf, int count, int *written) {
  if (p->len + count > p->cap) { p->cap = (p->len + count) * 2; p->data = realloc(p->data, p->cap); }
  memcpy(p->data + p->len, buf, count); p->len += count; *written = count; return 1;
}
/* el document sencer, una sola feina en cru */
int EndDocPrinter(printer_t *p) {
  int job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, p->title, 0, NULL);
  if (job <= 0) return 0;
  if (cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, job, p->title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) return 0;
  if (p->len && cupsWriteRequestData(CUPS_HTTP_DEFAULT, p->data, p->len) != HTTP_STATUS_CONTINUE) { cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name); return 0; }
  return cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK;
}

/* kernel32: la consola ja hi és */
int AttachConsole(int pid) { return 1; }
