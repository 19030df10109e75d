/*
 * board_stub.c - stand-in for the maker's native board libraries (Atm_MeasureCtrl.dll,
 * ATM_DutCtrl.dll, ATM_GoldenCtrl.dll, Atm_Log.dll) and for the few Windows console calls
 * (kernel32/user32) that MPToolCli makes. It simulates a test board with its DUTs; the build
 * compiles it to libboard_stub.so and App.config maps all those library names to it with
 * <dllmap>, so the log callbacks registered through Atm_Log are seen by every other call.
 *
 * State folder: $MPTOOL_BOARD_DIR, or "board_state" beside this library (the exe folder).
 * It is created with defaults on first use; one run's writes are the next run's reads.
 *   boards.txt        ids of the boards found by Atm_DetectAllMpBoards (default "0 1":
 *                     golden board 0 and one DUT board 1)
 *   dev<id>/dut.ini   key=value state of that board's DUT: board type, COM port, mfg firmware,
 *                     chip string, protection, CAP, HW OTP bits, journal ratchet, power, pins,
 *                     IOs, and the values that measurements report (edit them to pass or fail)
 *   dev<id>/flash.bin, rram.bin, ram.bin, secjrnl.bin   memory images indexed by address
 *                     (bits above 0x0FFFFFFF dropped); unwritten bytes read as 0xFF
 *   dev<id>/otp.bin   4096 raw OTP bytes; programming may only set bits
 * The secure journal refuses to change bytes below its ratchet, and the ratchet only rises.
 *
 * .atm container of this stand-in (the maker's format is not available): a UTF-8 INI text.
 *   [atm]             key=value lines returned by Atm_GetAtmFileInfor as they are (family, name,
 *                     reversion, sdk_ver, flash_address, has_nvds, nvds_root_address, ...)
 *   [partition_map]   KEY=VALUE lines, returned joined as the partition_map value
 *   [bin <NAME>]      one per image: file=<path, relative to the .atm>, bin_addr=, region_start=,
 *                     region_size=, storage_base_address= (hex 0x... or decimal), write_type=
 *                     Rram|Flash. Atm_DecodeFlashFileFromAtm exports the bin named by its label,
 *                     Atm_DecodeFlashNvdsFileFromAtm the bin named NVDS.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef int32_t BOOL32;
typedef const uint16_t *WSTR;
typedef int32_t (*log_cb_t)(uint32_t level, int32_t devid, const char *msg, uint32_t ctx);
typedef int32_t (*wlog_cb_t)(uint32_t level, int32_t devid, const uint16_t *msg, uint32_t ctx);

#define API __attribute__((visibility("default")))
#define LV_ERR 1
#define LV_WARN 2
#define LV_INFO 4
#define LV_DBG 8
#define ADDR(a) ((uint32_t)(a) & 0x0FFFFFFFu)

static pthread_mutex_t g_mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static log_cb_t g_log;
static uint32_t g_level = LV_INFO;
/* the interface traces (UART command timeouts; programmer writes and TCL timeouts) log at INFO
 * while set_uart_log_to_info / set_openocd_log_to_info are on, else at DEBUG */
static BOOL32 g_uart_info, g_ocd_info;
#define UART_LV (g_uart_info ? LV_INFO : LV_DBG)
#define OCD_LV (g_ocd_info ? LV_INFO : LV_DBG)

static char g_pem[32][1024];

/* log lines made under the lock are handed to the callback once the outermost call unlocks */
typedef struct
{
    uint32_t lv;
    int dev;
    char *msg;
} pend_t;
static __thread pend_t *g_pend;
static __thread int g_npend, g_depth;

static void lock(void)
{
    pthread_mutex_lock(&g_mu);
    g_depth++;
}

static void unlock(void)
{
    int i;
    pthread_mutex_unlock(&g_mu);
    if (--g_depth) return;
    for (i = 0; i < g_npend; i++)
    {
        if (g_log) g_log(g_pend[i].lv, g_pend[i].dev, g_pend[i].msg, 0);
        free(g_pend[i].msg);
    }
    g_npend = 0;
}

#define LOCK lock()
#define RET(v) do { int32_t r_ = (v); unlock(); return r_; } while (0)
#define DEV(d) LOCK; if (!dev_ok(d)) RET(0)

static void blog(int dev, uint32_t lv, const char *fmt, ...)
{
    char m[1024];
    va_list ap;
    if (!g_log || lv > g_level) return;
    va_start(ap, fmt);
    vsnprintf(m, sizeof m, fmt, ap);
    va_end(ap);
    if (!g_depth)
    {
        g_log(lv, dev, m, 0);
        return;
    }
    g_pend = realloc(g_pend, (g_npend + 1) * sizeof *g_pend);
    g_pend[g_npend++] = (pend_t){lv, dev, strdup(m)};
}

/* ---- strings ---- */
static __thread char *g_ring[32];
static __thread int g_ri;

static char *keep(char *s)
{
    g_ri = (g_ri + 1) & 31;
    free(g_ring[g_ri]);
    g_ring[g_ri] = s;
    return s;
}

static char *u8(WSTR w)
{
    size_t n = 0, i;
    while (w && w[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return keep(o);
}

static int to_u16(const char *s, uint16_t *o, int cap)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < cap - 2)
    {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) { o[n++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + (c & 0x3FF); }
        o[n++] = c;
    }
    o[n] = 0;
    return !*p;
}

static uint32_t num(const char *s)
{
    return (uint32_t)strtoul(s ? s : "0", NULL, 0);
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

/* ---- files ---- */
static uint8_t *fload(const char *path, long *n)
{
    FILE *f = fopen(path, "rb");
    *n = 0;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *n = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *b = malloc(*n + 1);
    *n = (long)fread(b, 1, *n, f);
    b[*n] = 0;
    fclose(f);
    return b;
}

static int fsave(const char *path, const void *b, long n)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    int ok = fwrite(b, 1, n, f) == (size_t)n;
    return fclose(f) == 0 && ok;
}

/* path relative to the folder of base, with backslashes turned into slashes */
static char *rel(const char *base, const char *p)
{
    char *o = malloc(strlen(base) + strlen(p) + 2), *q;
    const char *sl = strrchr(base, '/');
    if (p[0] == '/' || !sl) strcpy(o, p);
    else sprintf(o, "%.*s/%s", (int)(sl - base), base, p);
    for (q = o; *q; q++) if (*q == '\\') *q = '/';
    return keep(o);
}

/* ---- state folder ---- */
static char *spath(int dev, const char *name)
{
    char base[1024];
    const char *e = getenv("MPTOOL_BOARD_DIR");
    if (e && *e) snprintf(base, sizeof base, "%s", e);
    else
    {
        Dl_info di;
        dladdr((void *)spath, &di);
        const char *sl = strrchr(di.dli_fname, '/');
        snprintf(base, sizeof base, "%.*s/board_state", sl ? (int)(sl - di.dli_fname) : 1, sl ? di.dli_fname : ".");
    }
    mkdir(base, 0777);
    char *o = malloc(strlen(base) + strlen(name) + 16);
    if (dev < 0) sprintf(o, "%s/%s", base, name);
    else sprintf(o, "%s/dev%d/%s", base, dev, name);
    return keep(o);
}

static const char *DEFAULT_INI =
    "board_type=%d\ncom_port=%d\nmfg_installed=1\nchip=ATM34XX-5\nchip_version=3\n"
    "flash_protected=0\nflash_can_protect=1\nflash_size=0x100000\nrram_size=0x100000\nram_size=0x40000\n"
    "secjrnl_size=0x1000\nratchet=0\nhw_otp=0x0\ncap=32\nxtal_cap=32\nxtal_fdelta=0\nxtal_hz_per_step=1000\n"
    "fos=0\nrssi=-60\nper_tx=1500\nper_rx=1500\nrf_link_ok=1\nxtal32k_ok=1\nwurx_count=100\n"
    "gadc_volt=2.5\ngadc_raw=2048\ngadc_cali=0\ngadc_cali_result=0\npv_counts=\ntemperature=25\ntemperature_ready=1\n"
    "gyro_self=00 00 00 00 00 20 E8 03 E8 03 E8 03 00 00 00 00 00 00 88 13 88 13 88 13 00 00 00 00 00 00 00 00 00 00 00 00\n"
    "gyro_cali=00 00 00 00 00 00\nlna_tia=0,0,0,0,0,0,0,0,0,0,0,0\npower=0\npins=0\n";

static int board_list(uint16_t *ids, int max)
{
    long n;
    char *t = (char *)fload(spath(-1, "boards.txt"), &n), *p, *sp;
    int c = 0;
    if (!t)
    {
        fsave(spath(-1, "boards.txt"), "0\n1\n", 4);
        t = strdup("0 1");
    }
    for (p = strtok_r(t, " \t\r\n,", &sp); p && c < max; p = strtok_r(NULL, " \t\r\n,", &sp))
    {
        if (*p != '#') ids[c++] = (uint16_t)num(p);
    }
    free(t);
    return c;
}

static int dev_ok(int dev)
{
    uint16_t ids[64];
    int i, n = board_list(ids, 64);
    for (i = 0; i < n && ids[i] != dev; i++);
    if (i == n)
    {
        blog(dev, LV_ERR, "device %d not found", dev);
        return 0;
    }
    char *ini = spath(dev, "dut.ini");
    struct stat st;
    if (stat(ini, &st) != 0)
    {
        char *d = strdup(ini), txt[2048];
        *strrchr(d, '/') = 0;
        mkdir(d, 0777);
        free(d);
        snprintf(txt, sizeof txt, DEFAULT_INI, dev == 0 ? 0 : 1, dev + 3);
        fsave(ini, txt, strlen(txt));
    }
    return 1;
}

/* ---- dut.ini ---- */
static int ini_get(int dev, const char *key, char *out, int cap)
{
    long n;
    char *t = (char *)fload(spath(dev, "dut.ini"), &n), *l, *sp;
    int found = 0, kl = strlen(key);
    for (l = t ? strtok_r(t, "\n", &sp) : NULL; l && !found; l = strtok_r(NULL, "\n", &sp))
    {
        if (!strncmp(l, key, kl) && l[kl] == '=')
        {
            snprintf(out, cap, "%s", trim(l + kl + 1));
            found = *out != 0;
        }
    }
    free(t);
    return found;
}

static long ini_num(int dev, const char *key, long def)
{
    char v[256];
    return ini_get(dev, key, v, sizeof v) ? strtol(v, NULL, 0) : def;
}

static void ini_set(int dev, const char *key, const char *val)
{
    long n;
    char *t = (char *)fload(spath(dev, "dut.ini"), &n), *l, *sp;
    char *o = malloc(n + strlen(key) + strlen(val) + 4), *p = o;
    int kl = strlen(key), done = 0;
    for (l = t ? strtok_r(t, "\n", &sp) : NULL; l; l = strtok_r(NULL, "\n", &sp))
    {
        if (!strncmp(l, key, kl) && l[kl] == '=')
        {
            if (done++) continue;
            p += sprintf(p, "%s=%s\n", key, val);
        }
        else p += sprintf(p, "%s\n", l);
    }
    if (!done) p += sprintf(p, "%s=%s\n", key, val);
    fsave(spath(dev, "dut.ini"), o, p - o);
    free(t);
    free(o);
}

static void ini_setn(int dev, const char *key, long long v)
{
    char b[32];
    snprintf(b, sizeof b, "%lld", v);
    ini_set(dev, key, b);
}

/* ---- memories: "flash", "rram", "ram", "secjrnl" ---- */
static long mem_size(int dev, const char *st)
{
    char k[32];
    snprintf(k, sizeof k, "%s_size", st);
    return ini_num(dev, k, 0x100000);
}

static char *mem_file(int dev, const char *st)
{
    char n[32];
    snprintf(n, sizeof n, "%s.bin", st);
    return spath(dev, n);
}

static int mem_write(int dev, const char *st, uint32_t addr, const uint8_t *b, long n)
{
    long have;
    if ((long long)addr + n > mem_size(dev, st))
    {
        blog(dev, LV_ERR, "%s write 0x%x+0x%lx is beyond its size", st, addr, n);
        return 0;
    }
    uint8_t *m = fload(mem_file(dev, st), &have);
    if (have < (long)addr + n)
    {
        m = realloc(m, addr + n);
        memset(m + have, 0xFF, addr + n - have);
        have = addr + n;
    }
    memcpy(m + addr, b, n);
    int ok = fsave(mem_file(dev, st), m, have);
    free(m);
    blog(dev, OCD_LV, "%s: wrote 0x%lx bytes at 0x%x", st, n, addr);
    return ok;
}

static uint8_t *mem_read(int dev, const char *st, uint32_t addr, long n)
{
    long have;
    uint8_t *m = fload(mem_file(dev, st), &have), *o = malloc(n + 1);
    memset(o, 0xFF, n);
    if (have > (long)addr) memcpy(o, m + addr, have - addr < n ? have - addr : n);
    free(m);
    return o;
}

static int mem_erase(int dev, const char *st, uint32_t addr, long n)
{
    uint8_t *f = malloc(n + 1);
    memset(f, 0xFF, n);
    int ok = mem_write(dev, st, addr, f, n);
    free(f);
    return ok;
}

static int mem_erase_all(int dev, const char *st)
{
    long have;
    free(fload(mem_file(dev, st), &have));
    return have == 0 || mem_erase(dev, st, 0, have);
}

static int file_to_mem(int dev, const char *st, uint32_t addr, const char *file)
{
    long n;
    uint8_t *b = fload(file, &n);
    if (!b)
    {
        blog(dev, LV_ERR, "cannot read %s", file);
        return 0;
    }
    int ok = mem_write(dev, st, addr, b, n);
    free(b);
    return ok;
}

static int mem_to_file(int dev, const char *st, uint32_t addr, long n, const char *file)
{
    uint8_t *b = mem_read(dev, st, addr, n);
    int ok = fsave(file, b, n);
    free(b);
    if (!ok) blog(dev, LV_ERR, "cannot write %s", file);
    return ok;
}

static uint32_t rd32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* ELF32 little-endian: each PT_LOAD segment at its physical address; any other file raw at addr */
static int load_image(int dev, const char *st, const char *file, uint32_t addr)
{
    long n;
    int ok = 1, i;
    uint8_t *b = fload(file, &n);
    if (!b)
    {
        blog(dev, LV_ERR, "cannot read %s", file);
        return 0;
    }
    if (n > 52 && !memcmp(b, "\177ELF", 4) && b[4] == 1)
    {
        uint32_t ph = rd32(b + 28), pn = b[44] | b[45] << 8, pe = b[42] | b[43] << 8;
        for (i = 0; i < (int)pn && ok; i++)
        {
            const uint8_t *p = b + ph + i * pe;
            if (p + 32 > b + n) { ok = 0; break; }
            uint32_t off = rd32(p + 4), sz = rd32(p + 16);
            if (rd32(p) == 1 && sz) ok = off + sz <= (uint32_t)n && mem_write(dev, st, ADDR(rd32(p + 12)), b + off, sz);
        }
    }
    else ok = mem_write(dev, st, ADDR(addr), b, n);
    free(b);
    return ok;
}

static const char *storage_of(const char *write_type)
{
    return strcasestr(write_type, "rram") ? "rram" : strcasestr(write_type, "flash") ? "flash" : NULL;
}

/* ---- secure journal (NVDS records: tag, status, len (1-2 bytes), value; 0xFF tag ends) ---- */
static long jr_end(const uint8_t *j, long n)
{
    long i = 4;
    if (n < 4 || memcmp(j, "NVDS", 4)) return -1;
    while (i + 2 < n && j[i] != 0xFF)
    {
        long len = j[i + 2], h = 3;
        if (len & 0x80) { len = (len & 0x7F) + (j[i + 3] << 7); h = 4; }
        i += h + len;
    }
    return i < n ? i : n;
}

static uint8_t *jr_load(int dev, long *n)
{
    long have;
    *n = mem_size(dev, "secjrnl");
    free(fload(mem_file(dev, "secjrnl"), &have));
    if (!have) mem_write(dev, "secjrnl", 0, (const uint8_t *)"NVDS", 4);
    return mem_read(dev, "secjrnl", 0, *n);
}

static int jr_store(int dev, const uint8_t *img, long n, long ratchet)
{
    long size, old = ini_num(dev, "ratchet", 0);
    uint8_t *j = jr_load(dev, &size);
    int ok = n <= size && n >= old && !memcmp(img, j, old);
    if (!ok) blog(dev, LV_ERR, "secure journal: write below the ratchet %ld refused", old);
    else
    {
        memset(j, 0xFF, size);
        memcpy(j, img, n);
        ok = mem_write(dev, "secjrnl", 0, j, size);
        if (ratchet > old) ini_setn(dev, "ratchet", ratchet);
    }
    free(j);
    return ok;
}

/* program-list line "securejournal,<file>,<locked span>": records appended after the last one */
static int jr_append(int dev, const char *file, long span)
{
    long n, size, old = ini_num(dev, "ratchet", 0);
    uint8_t *img = fload(file, &n), *j = jr_load(dev, &size);
    long ie = img ? jr_end(img, n) : -1, e = jr_end(j, size);
    int ok = ie >= 4;
    if (ok && e < 0)
    {
        ok = jr_store(dev, img, ie, span > old ? span : old);
    }
    else if (ok)
    {
        uint8_t *m = malloc(e + ie);
        memcpy(m, j, e);
        memcpy(m + e, img + 4, ie - 4);
        ok = e + ie - 4 <= size && jr_store(dev, m, e + ie - 4, span ? e + span - 4 : old);
        free(m);
    }
    free(img);
    free(j);
    return ok;
}

/* ---- program lists ---- */
static int set_hw_otp_bit(int dev, unsigned bit)
{
    char v[64];
    unsigned long long bits = ini_get(dev, "hw_otp", v, sizeof v) ? strtoull(v, NULL, 0) : 0;
    bits |= 1ULL << (bit & 63);
    snprintf(v, sizeof v, "0x%llx", bits);
    ini_set(dev, "hw_otp", v);
    blog(dev, LV_INFO, "HW OTP bit %u set", bit);
    return 1;
}

static int prog_bin(int dev, uint32_t addr, uint32_t rstart, uint32_t rsize, const char *name, const char *file, const char *type)
{
    const char *st = storage_of(type);
    if (!st)
    {
        blog(dev, LV_ERR, "unknown write type %s", type);
        return 0;
    }
    blog(dev, LV_INFO, "program %s (%s) to %s at 0x%x", name, file, st, addr);
    if (!strncasecmp(type, "erase", 5)) return mem_erase(dev, st, ADDR(rstart), rsize);
    if (!*file) return 1;
    return load_image(dev, st, file, addr);
}

static int run_list(int dev, const char *list, BOOL32 chip_erase)
{
    char *t = strdup(list), *l, *sp;
    int ok = 1;
    if (chip_erase) ok = mem_erase_all(dev, "flash") && mem_erase_all(dev, "rram");
    for (l = strtok_r(t, "\r\n", &sp); l && ok; l = strtok_r(NULL, "\r\n", &sp))
    {
        char *f[9] = {0}, *p = l;
        int n = 0;
        while (n < 9 && (f[n++] = strsep(&p, ",")));
        if (!strcmp(f[0], "storage") && n >= 8 && f[7])
        {
            ok = prog_bin(dev, num(f[1]), num(f[2]), num(f[3]), f[5], f[6], f[7]);
        }
        else if (!strcmp(f[0], "securejournal") && f[2])
        {
            ok = jr_append(dev, f[1], num(f[2]));
        }
        else if (!strcmp(f[0], "hw_otp") && f[1])
        {
            for (p = strtok(f[1], "#"); p; p = strtok(NULL, "#")) set_hw_otp_bit(dev, num(p));
        }
        else
        {
            blog(dev, LV_ERR, "bad program-list line: %s", l);
            ok = 0;
        }
    }
    free(t);
    return ok;
}

/* ---- .atm container ---- */
typedef struct
{
    char name[64], file[1024], type[32];
    uint32_t addr, rstart, rsize, base;
} bin_t;

/* fills bins, the [atm] pairs as XML and the partition map; returns the bin count, -1 if no [atm] */
static int atm_read(const char *atm, bin_t *bins, int max, char *xml, long xcap)
{
    long n;
    char *t = (char *)fload(atm, &n), *l, *sp, sec[128] = "", pm[4096] = "";
    int nb = 0, has_atm = 0;
    long x = 0;
    bin_t *b = NULL;
    for (l = t ? strtok_r(t, "\n", &sp) : NULL; l; l = strtok_r(NULL, "\n", &sp))
    {
        l = trim(l);
        if (!*l || *l == ';' || *l == '#') continue;
        if (*l == '[')
        {
            snprintf(sec, sizeof sec, "%.*s", (int)strcspn(l + 1, "]"), l + 1);
            has_atm |= !strcmp(sec, "atm");
            b = NULL;
            if (!strncmp(sec, "bin ", 4) && nb < max)
            {
                b = &bins[nb++];
                memset(b, 0, sizeof *b);
                snprintf(b->name, sizeof b->name, "%s", trim(sec + 4));
                strcpy(b->type, "Rram");
            }
            continue;
        }
        char *eq = strchr(l, '=');
        if (!eq) continue;
        *eq = 0;
        char *k = trim(l), *v = trim(eq + 1);
        if (!strcmp(sec, "partition_map")) snprintf(pm + strlen(pm), sizeof pm - strlen(pm), "%s=%s\n", k, v);
        else if (!strcmp(sec, "atm") && xml && x < xcap - 200)
        {
            x += snprintf(xml + x, xcap - x, "<val key=\"%s\">", k);
            for (; *v && x < xcap - 100; v++)
            {
                x += *v == '<' ? snprintf(xml + x, xcap - x, "&lt;") : *v == '&' ? snprintf(xml + x, xcap - x, "&amp;") : snprintf(xml + x, xcap - x, "%c", *v);
            }
            x += snprintf(xml + x, xcap - x, "</val>");
        }
        else if (b && !strcmp(k, "file")) snprintf(b->file, sizeof b->file, "%s", rel(atm, v));
        else if (b && !strcmp(k, "bin_addr")) b->addr = num(v);
        else if (b && !strcmp(k, "region_start")) b->rstart = num(v);
        else if (b && !strcmp(k, "region_size")) b->rsize = num(v);
        else if (b && !strcmp(k, "storage_base_address")) b->base = num(v);
        else if (b && !strcmp(k, "write_type")) snprintf(b->type, sizeof b->type, "%s", v);
    }
    if (xml && *pm && x < xcap - 100) snprintf(xml + x, xcap - x, "<val key=\"partition_map\">%.*s</val>", (int)(xcap - x - 40), pm);
    free(t);
    return has_atm ? nb : -1;
}

static int atm_export(const char *atm, const char *label, const char *out)
{
    bin_t bins[32];
    int i, n = atm_read(atm, bins, 32, NULL, 0);
    for (i = 0; i < n; i++)
    {
        if (!strcmp(bins[i].name, label))
        {
            long len;
            uint8_t *b = fload(bins[i].file, &len);
            int ok = b && fsave(out, b, len);
            free(b);
            return ok;
        }
    }
    blog(-1, LV_ERR, "%s holds no bin %s", atm, label);
    return 0;
}

/* ======================= A. Discovery, open/close, reset, UART ======================= */
API int32_t Atm_DetectAllMpBoards(uint16_t *p_array, int32_t num_)
{
    uint16_t ids[64];
    LOCK;
    int i, n = board_list(ids, num_ < 64 ? num_ : 64);
    for (i = 0; i < n; i++)
    {
        dev_ok(ids[i]);
        p_array[i] = ids[i] | (ini_num(ids[i], "mfg_installed", 1) ? 0 : 0x8000);
    }
    blog(-1, LV_INFO, "%d board(s) found", n);
    RET(n);
}

API int32_t Atm_ReleaseOneMpBoard(uint16_t *p_array, int32_t n)
{
    int i;
    for (i = 0; i < n; i++) blog(p_array[i], LV_INFO, "board released");
    return 1;
}

API int32_t Atm_GetDutBoardType(uint16_t dev)
{
    LOCK;
    if (!dev_ok(dev)) RET(5); /* ATM_BOARD_INVALID */
    RET(ini_num(dev, "board_type", 1));
}

API int32_t Atm_GetComPortInfo(uint16_t dev, uint8_t *com_port)
{
    DEV(dev);
    *com_port = (uint8_t)ini_num(dev, "com_port", dev + 3);
    RET(1);
}

API int32_t Atm_MpInitialDevice(uint16_t dev, uint32_t role, uint32_t baudrate, BOOL32 hard_flow)
{
    DEV(dev);
    blog(dev, LV_INFO, "UART opened, role %u, %u baud, flow control %d", role, baudrate, hard_flow);
    RET(1);
}

API int32_t Atm_MpStopDevice(uint16_t dev)
{
    DEV(dev);
    blog(dev, LV_INFO, "UART closed");
    RET(1);
}

static int reset_dut(uint16_t dev)
{
    remove(mem_file(dev, "ram"));
    blog(dev, LV_INFO, "DUT reset");
    return 1;
}

API int32_t Atm_MpResetDevice(uint16_t dev, uint32_t role)
{
    DEV(dev);
    RET(reset_dut(dev));
}

API int32_t Atm_NormalReset(uint16_t dev)
{
    DEV(dev);
    RET(reset_dut(dev));
}

static void set_pins(uint16_t dev, int mask, int on);

/* Resets the DUT when asked and powers it (VBAT, VCCIO and LS high). */
API int32_t Atm_MpResetAndPowerControl(uint16_t dev, BOOL32 hw_reset, BOOL32 swd_wakeup)
{
    DEV(dev);
    set_pins(dev, 0x38, 1);
    RET(hw_reset ? reset_dut(dev) : 1);
}

API int32_t Atm_ReOpenUartComport(uint16_t dev)
{
    DEV(dev);
    RET(1);
}

API int32_t Atm_CloseUartComport(uint16_t dev)
{
    DEV(dev);
    RET(1);
}

API int32_t Atm_SetRomVersion(uint16_t dev, uint32_t rom_version)
{
    DEV(dev);
    ini_setn(dev, "rom_version", rom_version);
    RET(1);
}

API int32_t Atm_MpDeviceUartPinAssign(uint16_t dev, uint16_t tx, uint16_t rx, uint16_t cts, uint16_t rts)
{
    char v[64];
    DEV(dev);
    snprintf(v, sizeof v, "%u,%u,%u,%u", tx, rx, cts, rts);
    ini_set(dev, "uart_pins", v);
    RET(1);
}

API int32_t Atm_MpSetUartRxEnable(uint16_t dev)
{
    DEV(dev);
    RET(1);
}

API int32_t Atm_SetRTSWaveform(uint16_t dev, WSTR flow)
{
    DEV(dev);
    blog(dev, LV_INFO, "RTS waveform: %s", u8(flow));
    RET(1);
}

API int32_t Atm_MpSetUart0Baudrate(uint16_t dev, uint64_t baudrate)
{
    DEV(dev);
    ini_setn(dev, "uart0_baudrate", (long long)baudrate);
    RET(1);
}

/* ======================= B. Power, pins, IO ======================= */
/* pins byte as the download board's FTDI channel A: VBAT bit 3, EN2 (VCCIO) 4, EN1 (LS) 5, BBOOT 6, RESET 7 */
static void set_pins(uint16_t dev, int mask, int on)
{
    long p = ini_num(dev, "pins", 0);
    p = on ? p | mask : p & ~mask;
    ini_setn(dev, "pins", p);
    ini_setn(dev, "power", (p & 0x38) == 0x38);
}

API int32_t Atm_FtdiPowerOn(uint16_t dev)
{
    DEV(dev);
    set_pins(dev, 0x38, 1);
    RET(1);
}

API int32_t Atm_FtdiPowerOff(uint16_t dev)
{
    DEV(dev);
    set_pins(dev, 0x38, 0);
    RET(1);
}

API int32_t Atm_FtdiPinControl(uint16_t dev, WSTR flow, BOOL32 has_power_before)
{
    static const char *names[] = {"VBAT", "EN2", "EN1", "BBOOT", "RESET", "VCCIO", "LS"};
    static const int bits[] = {8, 16, 32, 64, 128, 16, 32};
    int ok = 1, i;
    DEV(dev);
    char *t = strdup(u8(flow)), *p, *sp;
    for (p = strtok_r(t, " \t", &sp); p && ok; p = strtok_r(NULL, " \t", &sp))
    {
        if (strspn(p, "0123456789") == strlen(p)) continue;
        char *us = strrchr(p, '_');
        for (i = 0; us && i < 7 && (strncasecmp(p, names[i], us - p) || strlen(names[i]) != (size_t)(us - p)); i++);
        ok = us && i < 7 && (!strcasecmp(us, "_H") || !strcasecmp(us, "_L"));
        if (ok) set_pins(dev, bits[i], !strcasecmp(us, "_H"));
        else blog(dev, LV_ERR, "bad pin control token %s", p);
    }
    free(t);
    RET(ok);
}

API int32_t Atm_MpIOControl(uint16_t dev, uint32_t role, uint32_t ctl, uint8_t io, uint8_t *value)
{
    char k[32];
    DEV(dev);
    snprintf(k, sizeof k, ctl == 0 ? "io%u_dir" : "io%u", io);
    if (ctl == 1) *value = (uint8_t)ini_num(dev, k, 0);
    else ini_setn(dev, k, *value);
    RET(ctl <= 2);
}

/* ======================= C. Chip identity and protection ======================= */
API int32_t Atm_MpChipInfo(uint16_t dev, BOOL32 hw_reset, BOOL32 swd_wakeup, char *rom_version, int32_t size, int32_t *is_flash_protecting)
{
    char v[256] = "";
    DEV(dev);
    ini_get(dev, "chip", v, sizeof v);
    snprintf(rom_version, size, "%s", v);
    *is_flash_protecting = ini_num(dev, "flash_protected", 0) != 0;
    RET(*v != 0);
}

API int32_t Atm_MpChipVersionQuery(uint16_t dev, uint32_t role, uint32_t *cv)
{
    DEV(dev);
    *cv = ini_num(dev, "chip_version", 3);
    RET(1);
}

API int32_t Atm_CheckIsFlashProtecting(uint16_t dev)
{
    DEV(dev);
    RET(ini_num(dev, "flash_protected", 0) != 0);
}

API int32_t Atm_CheckFlashCanProtect(uint16_t dev)
{
    DEV(dev);
    RET(ini_num(dev, "flash_can_protect", 1) != 0);
}

API int32_t Atm_CheckMpRegionExists(uint16_t dev, uint32_t region_start)
{
    DEV(dev);
    RET(ini_num(dev, "mp_region", -1) == (long)region_start);
}

/* ======================= D. Programming ======================= */
API int32_t Atm_MpProgramFlashToDUT_elf(uint16_t dev, WSTR file, uint32_t region_address, uint32_t region_size, BOOL32 erase_update, BOOL32 chip_erase)
{
    DEV(dev);
    int ok = chip_erase ? mem_erase_all(dev, "flash") : mem_erase(dev, "flash", ADDR(region_address), region_size);
    RET(ok && load_image(dev, "flash", u8(file), region_address));
}

API int32_t Atm_MpProgramFlashNvdsToDUT_elf(uint16_t dev, WSTR elf, uint32_t region_address, uint32_t region_size, WSTR nvds, uint32_t nvds_address, uint32_t nvds_size, BOOL32 erase_update, BOOL32 chip_erase)
{
    DEV(dev);
    int ok = Atm_MpProgramFlashToDUT_elf(dev, elf, region_address, region_size, erase_update, chip_erase);
    ok = ok && mem_erase(dev, "flash", ADDR(nvds_address), nvds_size);
    RET(ok && file_to_mem(dev, "flash", ADDR(nvds_address), u8(nvds)));
}

API int32_t Atm_MpProgramMpRegion(uint16_t dev, WSTR file, uint32_t region_address, uint32_t region_size, uint32_t lock_size)
{
    long n;
    DEV(dev);
    uint8_t *b = fload(u8(file), &n);
    int ok = b && n <= (long)region_size && mem_erase(dev, "flash", ADDR(region_address), region_size)
        && mem_write(dev, "flash", ADDR(region_address), b, n);
    free(b);
    if (ok)
    {
        ini_setn(dev, "mp_region", region_address);
        ini_setn(dev, "mp_region_lock", lock_size);
    }
    RET(ok);
}

static int user_bins(uint16_t dev, const char *xml_file)
{
    long n;
    char *t = (char *)fload(xml_file, &n), *p = t, *e;
    int ok = t != NULL;
    while (ok && p && (p = strstr(p, "<Bin>")) && (e = strstr(p, "</Bin>")))
    {
        *e = 0;
        static const char *tags[] = {"Path", "Name", "Address", "Region_start", "Region_size"};
        char v[5][1024] = {"", "", "0", "0", "0"}, open[32];
        int i;
        for (i = 0; i < 5; i++)
        {
            snprintf(open, sizeof open, "<%s>", tags[i]);
            char *s = strstr(p, open);
            if (s) snprintf(v[i], sizeof v[i], "%.*s", (int)strcspn(s + strlen(open), "<"), s + strlen(open));
        }
        ok = prog_bin(dev, num(v[2]), num(v[3]), num(v[4]), v[1], rel(xml_file, trim(v[0])), "Flash");
        p = e + 1;
    }
    free(t);
    return ok;
}

API int32_t Atm_MpProgramAtm_openocd(uint16_t dev, WSTR file, WSTR user_bin_file, uint32_t user_bin_from, BOOL32 erase_update, BOOL32 chip_erase,
    WSTR nvds_file, BOOL32 boot, BOOL32 fast_load, WSTR pem, BOOL32 verify, BOOL32 check_vbat)
{
    bin_t bins[32];
    DEV(dev);
    char *atm = strdup(u8(file)), *nvds = strdup(u8(nvds_file)), *ubf = strdup(u8(user_bin_file));
    int i, n = atm_read(atm, bins, 32, NULL, 0), ok = n >= 0;
    if (ok && chip_erase) ok = mem_erase_all(dev, "flash") && mem_erase_all(dev, "rram");
    for (i = 0; ok && i < n; i++)
    {
        /* user_bin_from: 0 all bins of the .atm, 1 user-bin XML instead of its Flash bins, 2 both, 3 no user data */
        if ((user_bin_from == 1 || user_bin_from == 3) && !strcasecmp(bins[i].type, "Flash")) continue;
        const char *f = *nvds && !strcmp(bins[i].name, "NVDS") ? nvds : bins[i].file;
        ok = prog_bin(dev, bins[i].addr, bins[i].rstart, bins[i].rsize, bins[i].name, f, bins[i].type);
    }
    if (ok && (user_bin_from == 1 || user_bin_from == 2)) ok = user_bins(dev, ubf);
    free(atm);
    free(nvds);
    free(ubf);
    RET(ok);
}

API int32_t Atm_MpProgramRRamFwToDUT_mpbin(uint16_t dev, WSTR file, BOOL32 erase_update, BOOL32 chip_erase, WSTR nvds_file,
    BOOL32 boot, BOOL32 fast, BOOL32 verify)
{
    long n;
    DEV(dev);
    char *mp = strdup(u8(file)), *t = (char *)fload(mp, &n), *l, *sp, sec[64] = "";
    char boot_f[1024] = "", app_f[1024] = "";
    uint32_t boot_a = 0, app_a = 0, nvds_a = 0x8e800;
    int ok = t != NULL;
    for (l = t ? strtok_r(t, "\n", &sp) : NULL; l; l = strtok_r(NULL, "\n", &sp))
    {
        l = trim(l);
        char *eq = strchr(l, '=');
        if (*l == '[') snprintf(sec, sizeof sec, "%.*s", (int)strcspn(l + 1, "]"), l + 1);
        if (*l == '[' || !eq || strcmp(sec, "files")) continue;
        *eq = 0;
        char *k = trim(l), *v = trim(eq + 1);
        if (!strcmp(k, "bootloader")) snprintf(boot_f, sizeof boot_f, "%s", rel(mp, v));
        else if (!strcmp(k, "app")) snprintf(app_f, sizeof app_f, "%s", rel(mp, v));
        else if (!strcmp(k, "bootloader_start")) boot_a = num(v);
        else if (!strcmp(k, "app_start")) app_a = num(v);
        else if (!strcmp(k, "nvds_start")) nvds_a = num(v);
    }
    if (ok && chip_erase) ok = mem_erase_all(dev, "rram");
    if (ok && *boot_f) ok = load_image(dev, "rram", boot_f, boot_a);
    if (ok && *app_f) ok = load_image(dev, "rram", app_f, app_a);
    if (ok && nvds_file && *nvds_file) ok = file_to_mem(dev, "rram", ADDR(nvds_a), u8(nvds_file));
    free(t);
    free(mp);
    RET(ok);
}

API int32_t Atm_MpProgramNvdsToDUT(uint16_t dev, WSTR file, WSTR addr, WSTR size)
{
    DEV(dev);
    uint32_t a = ADDR(num(u8(addr)));
    RET(mem_erase(dev, "flash", a, num(u8(size))) && file_to_mem(dev, "flash", a, u8(file)));
}

API int32_t Atm_MpProgramRRamNvdsToDUT(uint16_t dev, WSTR file, uint32_t address)
{
    DEV(dev);
    RET(file_to_mem(dev, "rram", ADDR(address), u8(file)));
}

API int32_t Atm_MpProgramBinsToDUT(uint16_t dev, WSTR infos, BOOL32 boot, BOOL32 fast_load, BOOL32 chip_erase, WSTR pem, BOOL32 verify, BOOL32 check_vbat)
{
    DEV(dev);
    RET(run_list(dev, u8(infos), chip_erase));
}

API int32_t Atm_ProgramHciVendorBins(uint16_t dev, WSTR infos, BOOL32 fast_load, BOOL32 verify, uint32_t baudrate, uint8_t tx, uint8_t rx, uint8_t cts, uint8_t rts)
{
    DEV(dev);
    RET(run_list(dev, u8(infos), 0));
}

static char *g_list[64];

API int32_t Atm_ResetProgramList(uint16_t dev)
{
    LOCK;
    free(g_list[dev & 63]);
    g_list[dev & 63] = NULL;
    RET(1);
}

API int32_t Atm_MpAddProgramInfo(uint16_t dev, uint32_t bin_addr, uint32_t region_start, uint32_t region_size, uint32_t base, WSTR name, WSTR file, WSTR type)
{
    LOCK;
    char **l = &g_list[dev & 63];
    size_t have = *l ? strlen(*l) : 0;
    char *n = u8(name), *f = u8(file), *t = u8(type);
    *l = realloc(*l, have + strlen(n) + strlen(f) + strlen(t) + 80);
    sprintf(*l + have, "storage,%u,%u,%u,%u,%s,%s,%s\n", bin_addr, region_start, region_size, base, n, f, t);
    RET(1);
}

API int32_t Atm_MpRunProgramInfoList(uint16_t dev, BOOL32 boot, BOOL32 fast_load, BOOL32 chip_erase, WSTR pem, BOOL32 verify, BOOL32 check_vbat)
{
    DEV(dev);
    RET(run_list(dev, g_list[dev & 63] ? g_list[dev & 63] : "", chip_erase));
}

API int32_t Atm_MpProgramRamToDUT(uint16_t dev, WSTR file, uint32_t address)
{
    DEV(dev);
    ini_setn(dev, "ram_code_address", address);
    RET(load_image(dev, "ram", u8(file), address));
}

API int32_t Atm_MpProgramHciVendorRamToDUT(uint16_t dev, WSTR file, uint32_t address, uint32_t baudrate, uint8_t tx, uint8_t rx, uint8_t cts, uint8_t rts)
{
    return Atm_MpProgramRamToDUT(dev, file, address);
}

API int32_t Atm_MpValidateFlash(uint16_t dev, WSTR file, WSTR addr)
{
    long n;
    DEV(dev);
    uint8_t *b = fload(u8(file), &n), *m = b ? mem_read(dev, "flash", ADDR(num(u8(addr))), n) : NULL;
    int ok = b && !memcmp(b, m, n);
    free(b);
    free(m);
    RET(ok);
}

API void SetSecureDebugPem(uint16_t dev, WSTR pemfile)
{
    LOCK;
    snprintf(g_pem[dev & 31], sizeof g_pem[0], "%s", u8(pemfile));
    blog(dev, LV_INFO, "secure debug PEM: %s", g_pem[dev & 31]);
    unlock();
}

/* ======================= E. Dump, read, erase ======================= */
/* size 0 dumps from the address to the end of the flash */
API int32_t Atm_MpFlashDumpDUT(uint16_t dev, WSTR file, uint32_t address, uint32_t size)
{
    DEV(dev);
    if (!size && mem_size(dev, "flash") > ADDR(address)) size = mem_size(dev, "flash") - ADDR(address);
    RET(mem_to_file(dev, "flash", ADDR(address), size, u8(file)));
}

API int32_t Atm_MpDumpRram(uint16_t dev, WSTR path, uint32_t address, uint32_t size)
{
    DEV(dev);
    RET(mem_to_file(dev, "rram", ADDR(address), size, u8(path)));
}

API int32_t Atm_MpPullNvdsFromDUT(uint16_t dev, WSTR file, WSTR addr, WSTR size)
{
    DEV(dev);
    RET(mem_to_file(dev, "flash", ADDR(num(u8(addr))), num(u8(size)), u8(file)));
}

API int32_t Atm_MpFlashEraseDUT(uint16_t dev, WSTR addr, WSTR size)
{
    DEV(dev);
    RET(mem_erase(dev, "flash", ADDR(num(u8(addr))), num(u8(size))));
}

API int32_t Atm_MpFlashChipEraseDUT(uint16_t dev)
{
    DEV(dev);
    RET(mem_erase_all(dev, "flash"));
}

API int32_t Atm_MpProgramRRamErase(uint16_t dev, uint32_t address, uint32_t size)
{
    DEV(dev);
    RET(mem_erase(dev, "rram", ADDR(address), size));
}

/* ======================= F. OTP ======================= */
static uint8_t *otp_load(uint16_t dev)
{
    long n;
    uint8_t *o = fload(spath(dev, "otp.bin"), &n);
    if (n != 4096)
    {
        /* blank part: the raw bytes hold the inverted "NVDS" signature and nothing else */
        o = realloc(o, 4096);
        memset(o, 0, 4096);
        memcpy(o, "\xB1\xA9\xBB\xAC", 4);
        fsave(spath(dev, "otp.bin"), o, 4096);
    }
    return o;
}

static int otp_action(uint16_t dev, uint32_t action, WSTR file)
{
    long n, i;
    uint8_t *o = otp_load(dev), *b = NULL;
    int ok;
    if (action == 0) ok = fsave(u8(file), o, 4096);
    else
    {
        b = fload(u8(file), &n);
        ok = b && n == 4096;
        for (i = 0; ok && i < n; i++) ok = (o[i] & ~b[i]) == 0;
        if (ok) ok = fsave(spath(dev, "otp.bin"), b, 4096);
        else blog(dev, LV_ERR, "OTP push refused: the image must be 4096 bytes and may only set bits");
    }
    free(o);
    free(b);
    return ok;
}

API int32_t Atm_MpProgramOtpToDUT(uint16_t dev, uint32_t action, WSTR file)
{
    DEV(dev);
    RET(otp_action(dev, action, file));
}

API int32_t Atm_MpProgramOtpOnlySwdToDUT(uint16_t dev, uint32_t action, WSTR file)
{
    DEV(dev);
    RET(otp_action(dev, action, file));
}

API int32_t Atm_MpProgramOtpHwBits(uint16_t dev, uint32_t bit)
{
    DEV(dev);
    RET(set_hw_otp_bit(dev, bit));
}

API int32_t Atm_MpSetOtpAtm33(uint16_t dev, BOOL32 log_before, BOOL32 log_after, BOOL32 log_after_reset, const uint8_t *indexes, uint8_t count)
{
    int i;
    DEV(dev);
    for (i = 0; i < count; i++) set_hw_otp_bit(dev, indexes[i]);
    RET(1);
}

/* ======================= G. Secure journal ======================= */
API int32_t Atm_MpDumpSecJrnl(uint16_t dev, WSTR file, char *ratchet_value)
{
    long size;
    DEV(dev);
    uint8_t *j = jr_load(dev, &size);
    int ok = fsave(u8(file), j, size);
    free(j);
    snprintf(ratchet_value, 20, "%ld", ini_num(dev, "ratchet", 0));
    RET(ok);
}

API int32_t Atm_MpDumpSecJrnlWithChipInfo(uint16_t dev, WSTR file, char *ratchet_value, char *rom_version, int32_t size)
{
    int32_t prot;
    DEV(dev);
    RET(Atm_MpDumpSecJrnl(dev, file, ratchet_value) && Atm_MpChipInfo(dev, 0, 0, rom_version, size, &prot));
}

API int32_t Atm_MpPushSecJrnl(uint16_t dev, WSTR file, int32_t new_ratchet)
{
    long n;
    DEV(dev);
    uint8_t *b = fload(u8(file), &n);
    int ok = b && jr_store(dev, b, n, new_ratchet);
    free(b);
    RET(ok);
}

API int32_t Atm_MpEraseSecJrnl(uint16_t dev)
{
    long size, r;
    DEV(dev);
    uint8_t *j = jr_load(dev, &size);
    r = ini_num(dev, "ratchet", 0);
    if (r < 4) r = 4;
    int ok = r >= size || mem_erase(dev, "secjrnl", r, size - r);
    free(j);
    RET(ok);
}

/* ======================= H. .atm container ======================= */
API int32_t Atm_GetAtmFileInfor(const char *atm_path, char *xml, uint32_t xml_size)
{
    bin_t bins[32];
    char *vals = malloc(xml_size + 1);
    LOCK;
    *vals = 0;
    int ok = atm_read(atm_path, bins, 32, vals, xml_size > 100 ? xml_size - 100 : 0) >= 0;
    snprintf(xml, xml_size, "<CppLibReturn><result>%s</result><retvals>%s</retvals></CppLibReturn>", ok ? "true" : "false", ok ? vals : "");
    free(vals);
    RET(ok);
}

API int32_t Atm_GetBinsFromAtm(uint16_t *str_infos, int32_t max, WSTR atm_path)
{
    bin_t bins[32];
    LOCK;
    char *atm = strdup(u8(atm_path)), *o = malloc(32 * 1200), *p = o;
    int i, n = atm_read(atm, bins, 32, NULL, 0);
    *o = 0;
    for (i = 0; i < n; i++)
    {
        p += sprintf(p, "%s%u,%u,%u,%u,%s,%s,%s", i ? "\n" : "", bins[i].addr, bins[i].rstart, bins[i].rsize, bins[i].base,
            bins[i].name, bins[i].file, bins[i].type);
    }
    int ok = n >= 0 && to_u16(o, str_infos, max);
    free(o);
    free(atm);
    RET(ok);
}

API int32_t Atm_DecodeFlashFileFromAtm(const char *atm_path, const char *target, const char *label)
{
    LOCK;
    RET(atm_export(atm_path, label, target));
}

API int32_t Atm_DecodeFlashNvdsFileFromAtm(const char *atm_path, const char *target)
{
    LOCK;
    RET(atm_export(atm_path, "NVDS", target));
}

/* ======================= I. RF and calibration tests ======================= */
static int rf_link(uint16_t dev)
{
    return ini_num(dev, "rf_link_ok", 1) != 0;
}

API int32_t Atm_MpAdvertisingTest(uint16_t dev, const uint8_t *bdaddr)
{
    DEV(dev);
    blog(dev, LV_INFO, "advertising test %02X:%02X:%02X:%02X:%02X:%02X", bdaddr[5], bdaddr[4], bdaddr[3], bdaddr[2], bdaddr[1], bdaddr[0]);
    RET(rf_link(dev));
}

API int32_t Atm_MpConnectionTest(uint16_t dev, const uint8_t *bdaddr)
{
    DEV(dev);
    RET(rf_link(dev));
}

API int32_t Atm_AdvStart(uint16_t dev, uint32_t role, const uint8_t *payload, int32_t len)
{
    char hex[600] = "";
    int i;
    DEV(dev);
    for (i = 0; i < len && i < 255; i++) sprintf(hex + 2 * i, "%02X", payload[i]);
    ini_set(dev, "adv_payload", hex);
    ini_setn(dev, "adv", 1);
    RET(1);
}

API int32_t Atm_AdvStop(uint16_t dev, uint32_t role)
{
    DEV(dev);
    ini_setn(dev, "adv", 0);
    RET(1);
}

API int32_t Atm_WuRxSendTxPacket(uint16_t dev, uint32_t role)
{
    DEV(dev);
    RET(rf_link(dev));
}

API int32_t Atm_WuRxResetRx(uint16_t dev, uint32_t role)
{
    DEV(dev);
    RET(1);
}

API int32_t Atm_WuRxCheckRxCount(uint16_t dev, uint32_t role, int32_t count1_lower, int32_t count2_lower)
{
    DEV(dev);
    long c = ini_num(dev, "wurx_count", 0);
    RET(c >= count1_lower && c >= count2_lower);
}

API int32_t Atm_Mp32kCrystalTest(uint16_t dev)
{
    DEV(dev);
    RET(ini_num(dev, "xtal32k_ok", 1) != 0);
}

API int32_t Atm_MpRf16MXtalCalTest(uint16_t dev, uint32_t tx_role, uint32_t rx_role, uint8_t gain, uint32_t channel, uint8_t *cal_value, int32_t *fdelta)
{
    DEV(dev);
    *cal_value = (uint8_t)ini_num(dev, "xtal_cap", 32);
    *fdelta = (int32_t)ini_num(dev, "xtal_fdelta", 0);
    RET(rf_link(dev));
}

/* frequency offset: the part's own offset plus the error of the CAP currently set */
API int32_t Atm_MpRfFosTest(uint16_t dev, uint32_t tx_role, uint32_t rx_role, uint32_t phy, uint32_t channel, uint32_t pkt_type, uint32_t pkt_len, int32_t *fos)
{
    DEV(dev);
    *fos = (int32_t)(ini_num(dev, "fos", 0) + (ini_num(dev, "cap", 32) - ini_num(dev, "xtal_cap", 32)) * ini_num(dev, "xtal_hz_per_step", 1000));
    RET(rf_link(dev));
}

API int32_t Atm_MpRfPerTest(uint16_t dev, uint32_t tx_role, uint32_t rx_role, uint32_t phy, uint32_t channel, uint32_t pkt_type, uint32_t pkt_len,
    uint32_t duration_ms, uint32_t *tx_cnt, uint16_t *rx_cnt, int8_t *rssi, uint32_t rssi_cnt)
{
    uint32_t i;
    DEV(dev);
    *tx_cnt = (uint32_t)ini_num(dev, "per_tx", 1500);
    *rx_cnt = (uint16_t)ini_num(dev, "per_rx", 1500);
    for (i = 0; i < rssi_cnt; i++) rssi[i] = *rx_cnt ? (int8_t)ini_num(dev, "rssi", -60) : 0;
    RET(1);
}

API int32_t Atm_MpDutCalWrite(uint16_t dev, uint32_t role, uint8_t cal_value)
{
    DEV(dev);
    ini_setn(dev, "cap", cal_value);
    RET(1);
}

API int32_t Atm_MpDutCalRead(uint16_t dev, uint32_t role, uint8_t *cal_value)
{
    DEV(dev);
    *cal_value = (uint8_t)ini_num(dev, "cap", 32);
    RET(1);
}

API int32_t Atm_SetCap(uint16_t dev, uint32_t role, uint8_t cal_value)
{
    return Atm_MpDutCalWrite(dev, role, cal_value);
}

API int32_t Atm_RfContinueAction(uint16_t dev, uint32_t role, uint32_t action)
{
    DEV(dev);
    ini_setn(dev, "rf_action", action);
    RET(action <= 2);
}

API int32_t Atm_RfReceiverTest(uint16_t dev, uint32_t role, uint32_t phy, uint32_t channel, uint32_t pkt_type, uint32_t pkt_len)
{
    DEV(dev);
    ini_setn(dev, "rf_action", 2);
    RET(1);
}

API int32_t Atm_RfSwitchTxPowerGain(uint16_t dev, uint32_t role, uint8_t gain)
{
    DEV(dev);
    ini_setn(dev, "tx_gain", gain);
    RET(1);
}

API int32_t Atm_RfTestEnd(uint16_t dev, uint32_t role, uint16_t *pkt_num)
{
    DEV(dev);
    *pkt_num = ini_num(dev, "rf_action", 0) == 2 ? (uint16_t)ini_num(dev, "per_rx", 1500) : 0;
    ini_setn(dev, "rf_ended", ini_num(dev, "rf_action", 0));
    ini_setn(dev, "rf_action", 0);
    RET(1);
}

API int32_t Atm_RfTestingReadRssi(uint16_t dev, uint32_t role, int8_t *rssi)
{
    DEV(dev);
    *rssi = (int8_t)ini_num(dev, "rssi", -60);
    RET(1);
}

API int32_t Atm_RfTransmitterReadCount(uint16_t dev, uint32_t role, uint32_t *count)
{
    DEV(dev);
    /* the TX count stays readable after the test ends, until the next start */
    *count = (ini_num(dev, "rf_action", 0) ? ini_num(dev, "rf_action", 0) : ini_num(dev, "rf_ended", 0)) == 1 ? (uint32_t)ini_num(dev, "per_tx", 1500) : 0;
    RET(1);
}

API int32_t Atm_RfTransmitterTest(uint16_t dev, uint32_t role, uint32_t phy, uint32_t channel, uint32_t pkt_type, uint32_t pkt_len, int8_t power_dbm)
{
    DEV(dev);
    ini_setn(dev, "rf_action", 1);
    RET(1);
}

/* ======================= J. Analog, sensors, LNA/TIA ======================= */
API int32_t Atm_MPGadcChStart(uint16_t dev, uint32_t role, uint8_t ch, uint8_t gext)
{
    DEV(dev);
    ini_setn(dev, "gadc_ch", ch);
    RET(1);
}

API int32_t Atm_MPGadcChResultGet(uint16_t dev, uint32_t role, uint8_t ch, float *volt, int16_t *raw, uint32_t *cur_cali)
{
    char k[32], v[64] = "3.0";
    DEV(dev);
    snprintf(k, sizeof k, "gadc%u_volt", ch);
    if (!ini_get(dev, k, v, sizeof v)) ini_get(dev, "gadc_volt", v, sizeof v);
    *volt = strtof(v, NULL);
    snprintf(k, sizeof k, "gadc%u_raw", ch);
    *raw = (int16_t)ini_num(dev, k, ini_num(dev, "gadc_raw", 2048));
    *cur_cali = (uint32_t)ini_num(dev, "gadc_cali", 0);
    RET(1);
}

API int32_t Atm_MPGadcCaliSetting(uint16_t dev, uint32_t role, float volt, float ratio)
{
    char v[64];
    DEV(dev);
    snprintf(v, sizeof v, "%g,%g", volt, ratio);
    ini_set(dev, "gadc_cali_setting", v);
    RET(1);
}

API int32_t Atm_MPGadcCaliStart(uint16_t dev, uint32_t role, uint8_t ch, uint8_t gext)
{
    return Atm_MPGadcChStart(dev, role, ch, gext);
}

API int32_t Atm_MPGadcCaliResultGet(uint16_t dev, uint32_t role, uint8_t ch, uint32_t *new_cali)
{
    DEV(dev);
    *new_cali = (uint32_t)ini_num(dev, "gadc_cali_result", 0);
    ini_setn(dev, "gadc_cali", *new_cali);
    RET(1);
}

API int32_t Atm_MpPVTest(uint16_t dev, uint32_t role, uint16_t test_times, uint16_t *counts)
{
    DEV(dev);
    *counts = (uint16_t)ini_num(dev, "pv_counts", test_times);
    RET(1);
}

static int text_result(uint16_t dev, const char *key, char *out, int32_t size)
{
    char v[512] = "";
    ini_get(dev, key, v, sizeof v);
    snprintf(out, size, "%s", v);
    return *v ? 1 : 2;
}

API int32_t Atm_MpGyroSelfTest(uint16_t dev, uint32_t role, char *result, int32_t size)
{
    DEV(dev);
    RET(text_result(dev, "gyro_self", result, size));
}

API int32_t Atm_MpGyroCalibrationTest(uint16_t dev, uint32_t role, char *result, int32_t size)
{
    DEV(dev);
    RET(text_result(dev, "gyro_cali", result, size));
}

API int32_t Atm_Get_LMP6DSOP_Temperature(uint16_t dev, int32_t max_retry, int16_t *temperature)
{
    DEV(dev);
    if (!ini_num(dev, "temperature_ready", 1)) RET(2);
    *temperature = (int16_t)ini_num(dev, "temperature", 25);
    RET(1);
}

API int32_t read_lna_tia_cali_result(uint16_t dev, WSTR file)
{
    char v[512] = "", *p = v;
    uint8_t b[48];
    int i;
    DEV(dev);
    ini_get(dev, "lna_tia", v, sizeof v);
    for (i = 0; i < 12; i++)
    {
        uint32_t x = (uint32_t)strtoul(p, &p, 0);
        memcpy(b + 4 * i, &x, 4);
        p += *p == ',';
    }
    RET(fsave(u8(file), b, 48));
}

/* ======================= K. Logging and timeouts ======================= */
API void RegisterLogPrintCb(log_cb_t log, wlog_cb_t wlog)
{
    LOCK;
    g_log = log;
    unlock();
}

API void SetLogLevel(uint32_t level)
{
    g_level = level;
}

API int32_t Atm_MpDutMonitorLog(uint16_t dev, int32_t enabled)
{
    DEV(dev);
    ini_setn(dev, "monitor_log", enabled);
    RET(1);
}

API int32_t set_uart_log_to_info(BOOL32 on)
{
    g_uart_info = on;
    return 1;
}

API int32_t set_openocd_log_to_info(BOOL32 on)
{
    g_ocd_info = on;
    return 1;
}

API int32_t atm_set_default_tcl_timeout(uint32_t timeout)
{
    blog(-1, OCD_LV, "default TCL timeout %u ms", timeout);
    return 1;
}

API int32_t atm_add_exclude_proc(WSTR proc, uint32_t timeout)
{
    blog(-1, OCD_LV, "TCL timeout of %s: %u ms", u8(proc), timeout);
    return 1;
}

API void Atm_SetDutCommandTimeout(uint16_t dev, uint32_t timeout)
{
    blog(dev, UART_LV, "DUT command timeout %u ms", timeout);
}

API void Atm_SetGoldenCommandTimeout(uint16_t dev, uint32_t timeout)
{
    blog(dev, UART_LV, "golden command timeout %u ms", timeout);
}

/* ======================= Windows console calls of MPToolCli (no console window here) ======================= */
API void *GetConsoleWindow(void) { return NULL; }
API int32_t ShowWindow(void *hwnd, int32_t cmd) { return 0; }
API int32_t CloseWindow(void *hwnd) { return hwnd != NULL; }
API int32_t PostMessage(void *hwnd, uint32_t msg, int32_t wparam, int32_t lparam) { return hwnd != NULL; }
