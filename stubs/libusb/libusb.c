/*
 * Stand-in for libusb-1.0 with one emulated watch: only the functions the program binds. The watch
 * (vendor 2334, product WATCH_PRODUCT, serial number WATCH_SERIAL) is attached while the folder named
 * by WATCH_STORAGE_DIR exists; this is checked at every device list and transfer, so plugging and
 * unplugging are followed, and each plug-in gets a new device address as on a real bus. The folder is
 * the watch's one storage, served over MTP (PTP containers on bulk endpoints 0x01 and 0x81). Object
 * handles index a table of paths under the folder, filled as objects are listed or created.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define STORAGE 0x00010001u
enum { OK = 0x2001, GENERAL_ERROR = 0x2002, NO_SESSION = 0x2003, NOT_SUPPORTED = 0x2005, BAD_STORAGE = 0x2008,
       BAD_HANDLE = 0x2009, NO_OBJECT_INFO = 0x2015, BAD_PARENT = 0x201A, SESSION_OPEN = 0x201E };

typedef struct {
    int address, session;
    uint16_t op;
    uint32_t tid, par[5];
    long want;                    /* payload bytes still to come in the host's data phase */
    unsigned char info[1024];     /* SendObjectInfo's dataset */
    int ninfo;
    char *pending;                /* the file SendObjectInfo announced, written by SendObject */
    FILE *sink;
    unsigned char *in, resp[32];  /* the device's data container and response, read by the host */
    long inlen, inpos, cap;
    int resplen;
} handle_t;

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static unsigned char devices[128]; /* device n is &devices[n], n its address */
static int address;
static char root[4096];            /* the attached watch's folder, "" when none */
static char **paths;
static uint32_t npaths;

static int present(void)
{
    const char *dir = getenv("WATCH_STORAGE_DIR");
    struct stat st;
    if (!dir || stat(dir, &st) || !S_ISDIR(st.st_mode)) {
        root[0] = 0;
        return 0;
    }
    if (strcmp(dir, root)) { /* plugged in: a new address and a new handle table */
        snprintf(root, sizeof root, "%s", dir);
        address = address % 127 + 1;
        while (npaths) free(paths[--npaths]);
    }
    return 1;
}

static char *full(const char *rel)
{
    static char path[4096 + 8192];
    snprintf(path, sizeof path, "%s/%s", root, rel);
    return path;
}

static uint32_t handle_of(const char *rel)
{
    for (uint32_t i = 0; i < npaths; i++)
        if (paths[i] && !strcmp(paths[i], rel)) return i + 1;
    paths = realloc(paths, ++npaths * sizeof *paths);
    paths[npaths - 1] = strdup(rel);
    return npaths;
}

/* 0xFFFFFFFF and 0 name the root (""); an unknown handle gives NULL. */
static const char *path_of(uint32_t handle)
{
    if (handle == 0xFFFFFFFFu || handle == 0) return "";
    return handle <= npaths ? paths[handle - 1] : NULL;
}

static void put(unsigned char *p, uint32_t value, int n)
{
    for (int i = 0; i < n; i++) p[i] = i < 4 ? value >> 8 * i : 0;
}

static uint32_t get(const unsigned char *p, int n)
{
    uint32_t value = 0;
    while (n--) value = value << 8 | p[n];
    return value;
}

static void add(handle_t *h, uint32_t value, int n)
{
    if (h->inlen + n > h->cap) h->in = realloc(h->in, h->cap = (h->inlen + n) * 2);
    put(h->in + h->inlen, value, n);
    h->inlen += n;
}

/* A PTP string: character count with terminator, UTF-16LE (from UTF-8, BMP only), zero terminator. */
static void add_string(handle_t *h, const char *s)
{
    uint16_t text[255];
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p && n < 254; n++) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63), p += 2;
        else if (c >= 0xC0 && p[0]) c = (c & 31) << 6 | (*p++ & 63);
        text[n] = c;
    }
    add(h, n ? n + 1 : 0, 1);
    for (int i = 0; i < n; i++) add(h, text[i], 2);
    if (n) add(h, 0, 2);
}

/* Reads a PTP string into UTF-8. */
static void get_string(const unsigned char *p, int avail, char *out)
{
    int n = avail > 0 ? p[0] : 0;
    for (int i = 0; i + 1 < n && 3 + 2 * i <= avail; i++) {
        unsigned c = get(p + 1 + 2 * i, 2);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) *out++ = 0xC0 | c >> 6, *out++ = 0x80 | (c & 63);
        else *out++ = 0xE0 | c >> 12, *out++ = 0x80 | (c >> 6 & 63), *out++ = 0x80 | (c & 63);
    }
    *out = 0;
}

static void respond(handle_t *h, uint16_t code, int n, const uint32_t *par)
{
    h->resplen = 12 + 4 * n;
    put(h->resp, h->resplen, 4);
    put(h->resp + 4, 3, 2);
    put(h->resp + 6, code, 2);
    put(h->resp + 8, h->tid, 4);
    for (int i = 0; i < n; i++) put(h->resp + 12 + 4 * i, par[i], 4);
}

/* Sends the data container built after its 12-byte header, then OK. */
static void send_data(handle_t *h)
{
    put(h->in, h->inlen, 4);
    put(h->in + 4, 2, 2);
    put(h->in + 6, h->op, 2);
    put(h->in + 8, h->tid, 4);
    respond(h, OK, 0, NULL);
}

static void command(handle_t *h)
{
    const char *rel = path_of(h->par[0]);
    struct stat st;
    h->inlen = 12;
    add(h, 0, 0);
    if (h->op == 0x1002) { /* OpenSession */
        if (h->session) return respond(h, SESSION_OPEN, 1, h->par);
        h->session = 1;
        return respond(h, OK, 0, NULL);
    }
    if (!h->session) return respond(h, NO_SESSION, 0, NULL);
    switch (h->op) {
    case 0x1003: /* CloseSession */
        h->session = 0;
        return respond(h, OK, 0, NULL);
    case 0x1004: /* GetStorageIDs */
        add(h, 1, 4);
        add(h, STORAGE, 4);
        return send_data(h);
    case 0x1007: { /* GetObjectHandles(storage, format, parent) */
        if (h->par[0] != STORAGE && h->par[0] != 0xFFFFFFFFu) return respond(h, BAD_STORAGE, 0, NULL);
        const char *parent = path_of(h->par[2]);
        DIR *dir = parent ? opendir(full(parent)) : NULL;
        if (!dir) return respond(h, BAD_PARENT, 0, NULL);
        char name[8192];
        add(h, 0, 4);
        for (struct dirent *e; (e = readdir(dir));) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            snprintf(name, sizeof name, "%s%s%s", parent, *parent ? "/" : "", e->d_name);
            add(h, handle_of(name), 4);
        }
        closedir(dir);
        put(h->in + 12, (h->inlen - 16) / 4, 4);
        return send_data(h);
    }
    case 0x1008: { /* GetObjectInfo(handle) */
        if (!rel || !*rel || stat(full(rel), &st)) return respond(h, BAD_HANDLE, 0, NULL);
        const char *slash = strrchr(rel, '/');
        char parent[8192];
        snprintf(parent, slash ? slash - rel + 1 : 1, "%s", rel);
        int dir = S_ISDIR(st.st_mode);
        add(h, STORAGE, 4);
        add(h, dir ? 0x3001 : 0x3000, 2);
        add(h, 0, 2);
        add(h, st.st_size > 0xFFFFFFFFL ? 0xFFFFFFFFu : (uint32_t)st.st_size, 4);
        add(h, 0, 26);
        add(h, *parent ? handle_of(parent) : 0, 4);
        add(h, dir, 2);
        add(h, 0, 8);
        add_string(h, slash ? slash + 1 : rel);
        add_string(h, "");
        add_string(h, "");
        add_string(h, "");
        return send_data(h);
    }
    case 0x1009: { /* GetObject(handle) */
        FILE *f = rel && *rel && !stat(full(rel), &st) && S_ISREG(st.st_mode) ? fopen(full(rel), "rb") : NULL;
        if (!f) return respond(h, BAD_HANDLE, 0, NULL);
        if (h->cap < 12 + st.st_size) h->in = realloc(h->in, h->cap = 12 + st.st_size);
        h->inlen = 12 + fread(h->in + 12, 1, st.st_size, f);
        fclose(f);
        return send_data(h);
    }
    case 0x100B: /* DeleteObject(handle): a file or an empty folder */
        if (!rel || !*rel) return respond(h, BAD_HANDLE, 0, NULL);
        if (remove(full(rel))) return respond(h, GENERAL_ERROR, 0, NULL);
        free(paths[h->par[0] - 1]);
        paths[h->par[0] - 1] = NULL;
        return respond(h, OK, 0, NULL);
    case 0x100C: /* SendObjectInfo and SendObject answer after their data phase */
    case 0x100D:
        return;
    }
    respond(h, NOT_SUPPORTED, 0, NULL);
}

/* The host's data phase has ended. */
static void received(handle_t *h)
{
    if (h->op == 0x100D) { /* SendObject */
        uint16_t code = !h->pending ? NO_OBJECT_INFO : h->sink && !fclose(h->sink) ? OK : GENERAL_ERROR;
        h->sink = NULL;
        free(h->pending);
        h->pending = NULL;
        return respond(h, code, 0, NULL);
    }
    /* SendObjectInfo(storage, parent): a folder is made at once, a file by the SendObject that follows */
    const char *parent = path_of(h->par[1]);
    char name[1024], rel[8192];
    struct stat st;
    if (!parent || h->ninfo < 53) return respond(h, BAD_PARENT, 0, NULL);
    get_string(h->info + 52, h->ninfo - 52, name);
    snprintf(rel, sizeof rel, "%s%s%s", parent, *parent ? "/" : "", name);
    free(h->pending);
    h->pending = NULL;
    if (get(h->info + 4, 2) == 0x3001) {
        if (mkdir(full(rel), 0755) && (stat(full(rel), &st) || !S_ISDIR(st.st_mode))) return respond(h, GENERAL_ERROR, 0, NULL);
    } else h->pending = strdup(rel);
    uint32_t par[3] = { STORAGE, h->par[1], handle_of(rel) };
    respond(h, OK, 3, par);
}

static void feed(handle_t *h, const unsigned char *data, long n)
{
    if (n > h->want) n = h->want;
    if (h->op == 0x100C && h->ninfo + n <= (long)sizeof h->info) memcpy(h->info + h->ninfo, data, n), h->ninfo += n;
    if (h->sink) fwrite(data, 1, n, h->sink);
    if (!(h->want -= n)) received(h);
}

static void host_out(handle_t *h, const unsigned char *data, int n)
{
    if (h->want > 0) return feed(h, data, n);
    if (n < 12) return; /* a zero-length packet after a data phase of whole packets */
    if (get(data + 4, 2) == 1) {
        h->op = get(data + 6, 2);
        h->tid = get(data + 8, 4);
        memset(h->par, 0, sizeof h->par);
        memcpy(h->par, data + 12, n - 12 < 20 ? n - 12 : 20);
        h->inlen = h->inpos = h->resplen = 0;
        command(h);
    } else if (get(data + 4, 2) == 2) {
        h->want = get(data, 4) - 12L;
        h->ninfo = 0;
        if (h->op == 0x100D && h->pending) h->sink = fopen(full(h->pending), "wb");
        feed(h, data + 12, n - 12);
    }
}

static int host_in(handle_t *h, unsigned char *data, int n, int *done)
{
    if (h->inpos < h->inlen) {
        *done = h->inlen - h->inpos < n ? h->inlen - h->inpos : n;
        memcpy(data, h->in + h->inpos, *done);
        if ((h->inpos += *done) == h->inlen) h->inlen = h->inpos = 0;
    } else if (h->resplen) {
        *done = h->resplen < n ? h->resplen : n;
        memcpy(data, h->resp, *done);
        h->resplen = 0;
    } else return -7; /* nothing to read: LIBUSB_ERROR_TIMEOUT */
    return 0;
}

static const char *text(int index)
{
    const char *serial = getenv("WATCH_SERIAL");
    return index == 1 ? "Stand-in" : index == 2 ? "Emulated watch" : index == 3 ? (serial && *serial ? serial : "EMU0001") : NULL;
}

/* Standard descriptors: 1 device, 2 configuration (one class-6 interface: bulk in/out and interrupt in), 3 string. */
static int descriptor(int type, int index, unsigned char *out)
{
    const char *product = getenv("WATCH_PRODUCT");
    unsigned char device[18] = { 18, 1, 0, 2, 0, 0, 0, 64, 0x1E, 0x09, 0, 0, 0, 1, 1, 2, 3, 1 };
    static const unsigned char config[39] = { 9, 2, 39, 0, 1, 1, 0, 0xC0, 50, 9, 4, 0, 0, 3, 6, 1, 1, 0,
        7, 5, 0x81, 2, 0, 2, 0, 7, 5, 0x01, 2, 0, 2, 0, 7, 5, 0x82, 3, 8, 0, 6 };
    if (type == 1) {
        put(device + 10, product ? strtoul(product, NULL, 0) : 20001, 2);
        memcpy(out, device, 18);
        return 18;
    }
    if (type == 2 && index == 0) return memcpy(out, config, 39), 39;
    if (type != 3 || (index && !text(index))) return -9;
    if (!index) return memcpy(out, "\4\3\x09\x04", 4), 4;
    int n = 2;
    for (const char *s = text(index); *s && n < 254; s++, n += 2) out[n] = *s, out[n + 1] = 0;
    out[0] = n, out[1] = 3;
    return n;
}

static int attached(handle_t *h)
{
    return present() && h->address == address;
}

int libusb_init(void **context) { *context = devices; return 0; }
void libusb_exit(void *context) { (void)context; }
void *libusb_ref_device(void *device) { return device; }
void libusb_unref_device(void *device) { (void)device; }
uint8_t libusb_get_bus_number(unsigned char *device) { (void)device; return 1; }
uint8_t libusb_get_device_address(unsigned char *device) { return device - devices; }
int libusb_clear_halt(handle_t *h, unsigned char endpoint) { (void)h, (void)endpoint; return 0; }
int libusb_claim_interface(handle_t *h, int number) { (void)h; return number ? -5 : 0; }
int libusb_release_interface(handle_t *h, int number) { (void)h; return number ? -5 : 0; }
void libusb_free_device_list(void **list, int unref) { (void)unref; free(list); }

long libusb_get_device_list(void *context, void ***list)
{
    (void)context;
    pthread_mutex_lock(&mutex);
    int n = present();
    *list = calloc(2, sizeof **list);
    if (n) (*list)[0] = &devices[address];
    pthread_mutex_unlock(&mutex);
    return n;
}

int libusb_get_device_descriptor(unsigned char *device, unsigned char *out)
{
    (void)device;
    return descriptor(1, 0, out) > 0 ? 0 : -1;
}

int libusb_open(unsigned char *device, handle_t **h)
{
    pthread_mutex_lock(&mutex);
    int ok = present() && device - devices == address;
    if (ok) (*h = calloc(1, sizeof **h))->address = address;
    pthread_mutex_unlock(&mutex);
    return ok ? 0 : -4;
}

void libusb_close(handle_t *h)
{
    if (h->sink) fclose(h->sink);
    free(h->pending);
    free(h->in);
    free(h);
}

int libusb_bulk_transfer(handle_t *h, unsigned char endpoint, unsigned char *data, int length, int *done, unsigned timeout)
{
    (void)timeout;
    pthread_mutex_lock(&mutex);
    int result = attached(h) ? 0 : -4;
    *done = 0;
    if (!result && endpoint & 0x80) result = host_in(h, data, length, done);
    else if (!result) host_out(h, data, length), *done = length;
    pthread_mutex_unlock(&mutex);
    return result;
}

int libusb_control_transfer(handle_t *h, uint8_t type, uint8_t request, uint16_t value, uint16_t index, unsigned char *data, uint16_t length, unsigned timeout)
{
    unsigned char out[256];
    (void)index, (void)timeout;
    pthread_mutex_lock(&mutex);
    int n = !attached(h) ? -4 : type == 0x80 && request == 6 ? descriptor(value >> 8, value & 255, out) : -9;
    if (n > length) n = length;
    if (n > 0) memcpy(data, out, n);
    pthread_mutex_unlock(&mutex);
    return n;
}

int libusb_get_string_descriptor_ascii(handle_t *h, uint8_t index, unsigned char *data, int length)
{
    pthread_mutex_lock(&mutex);
    const char *s = attached(h) ? text(index) : NULL;
    int n = s ? (int)strlen(s) : -9;
    if (n >= length) n = length - 1;
    if (n >= 0) memcpy(data, s, n), data[n] = 0;
    pthread_mutex_unlock(&mutex);
    return n;
}

const char *libusb_error_name(int code)
{
    static const char *names[] = { "LIBUSB_SUCCESS", "LIBUSB_ERROR_IO", "LIBUSB_ERROR_INVALID_PARAM", "LIBUSB_ERROR_ACCESS",
        "LIBUSB_ERROR_NO_DEVICE", "LIBUSB_ERROR_NOT_FOUND", "LIBUSB_ERROR_BUSY", "LIBUSB_ERROR_TIMEOUT",
        "LIBUSB_ERROR_OVERFLOW", "LIBUSB_ERROR_PIPE" };
    return code <= 0 && code >= -9 ? names[-code] : "LIBUSB_ERROR_OTHER";
}
