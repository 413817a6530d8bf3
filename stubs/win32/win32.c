/* Stand-in for the Windows DLLs behind Natif (user32, gdi32, dwmapi, kernel32, advapi32, wtsapi32, userenv, sas, uxtheme), used only off Windows under Mono via dllmap; not the real thing. */
/*
 * Calls that would act on the workstation print one line on stderr ("win32: Name args") and
 * succeed; the others return plain working values (real user, host and home, real zeroed DIB
 * memory, 96 dpi, hidden cursor, "Default" input desktop, no Mica). Layouts are Windows x64's,
 * which match x86_64 Linux for these structs; BOOL is int, WCHAR is uint16_t.
 * Build: gcc -shared -fPIC -O2 -o libzwin32.so stubs/win32/win32.c
 */
#include <errno.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef void *HANDLE;
#define FAUX(n) ((HANDLE)(uintptr_t)(0x1000 + (n)))   /* fake non-zero handles */

__attribute__((constructor)) static void init(void) { setvbuf(stderr, NULL, _IONBF, 0); }

/* UTF-16 → UTF-8 into one of a few per-thread buffers, for printing ("(null)" for NULL). */
static const char *u8(const WCHAR *s)
{
    static __thread char ring[4][1024];
    static __thread int k;
    char *o = ring[k++ & 3], *p = o, *fin = o + sizeof ring[0] - 5;
    if (!s) return "(null)";
    for (; *s && p < fin; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* UTF-8 → malloc'd NUL-terminated UTF-16; *n gets the units without the NUL. */
static WCHAR *u16(const char *s, size_t *n)
{
    const unsigned char *q = (const unsigned char *)s;
    WCHAR *o = malloc((strlen(s) + 1) * sizeof(WCHAR)), *p = o;
    while (*q) {
        uint32_t c = *q++;
        int suite = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (suite) c &= 0x3F >> suite;
        while (suite-- && (*q & 0xC0) == 0x80) c = c << 6 | (*q++ & 63);
        if (c >= 0x10000) { c -= 0x10000; *p++ = 0xD800 + (c >> 10); *p++ = 0xDC00 + (c & 0x3FF); }
        else *p++ = (WCHAR)c;
    }
    *p = 0;
    *n = (size_t)(p - o);
    return o;
}

static const char *utilisateur(void) { struct passwd *pw = getpwuid(getuid()); return pw ? pw->pw_name : getenv("USER"); }
static const char *maison(void) { const char *h = getenv("HOME"); struct passwd *pw; return h && *h ? h : (pw = getpwuid(getuid())) ? pw->pw_dir : "/"; }

/* ------------------------------------------------------------------ user32 */
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t l, t, r, b; } RECT;
typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;      /* 40 bytes */
typedef struct { uint32_t cbSize; HANDLE hdcDst; POINT *dst; SIZE *taille; HANDLE hdcSrc; POINT *src;
                 uint32_t crKey; void *blend; uint32_t flags; RECT *sale; } UPDATELAYEREDWINDOWINFO; /* 80 */
typedef struct { uint32_t cbSize, flags; HANDLE hCursor; POINT pt; } CURSORINFO;                /* 24 */

BOOL SetProcessDpiAwarenessContext(HANDLE ctx) { (void)ctx; return 1; }
BOOL SetProcessDPIAware(void) { return 1; }
uint32_t GetDpiForWindow(HANDLE h) { (void)h; return 96; }
BOOL SetWindowDisplayAffinity(HANDLE h, uint32_t a) { (void)h; (void)a; return 1; }
BOOL SetWindowPos(HANDLE h, HANDLE apres, int x, int y, int cx, int cy, uint32_t f) { (void)h; (void)apres; (void)x; (void)y; (void)cx; (void)cy; (void)f; return 1; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessageW(HANDLE h, uint32_t m, intptr_t w, intptr_t l) { (void)h; (void)m; (void)w; (void)l; return 0; }
BOOL EnumDisplayDevicesW(const WCHAR *d, uint32_t i, void *dd, uint32_t f) { (void)d; (void)i; (void)dd; (void)f; return 0; }
BOOL SetForegroundWindow(HANDLE h) { (void)h; return 1; }
BOOL FlashWindow(HANDLE h, BOOL inv) { (void)h; (void)inv; return 0; }
HANDLE GetDC(HANDLE h) { (void)h; return FAUX(1); }
int ReleaseDC(HANDLE h, HANDLE dc) { (void)h; (void)dc; return 1; }
BOOL GetIconInfo(HANDLE h, void *ii) { (void)h; (void)ii; errno = 1402; return 0; }  /* ERROR_INVALID_CURSOR_HANDLE */
BOOL DrawIconEx(HANDLE dc, int x, int y, HANDLE i, int cx, int cy, uint32_t e, HANDLE b, uint32_t f) { (void)dc; (void)x; (void)y; (void)i; (void)cx; (void)cy; (void)e; (void)b; (void)f; return 1; }

BOOL GetCursorInfo(CURSORINFO *ci)
{
    if (!ci || ci->cbSize != sizeof *ci) { errno = 87; return 0; }
    ci->flags = 0; ci->hCursor = NULL; ci->pt.x = ci->pt.y = 0;   /* hidden: nothing to draw */
    return 1;
}

BOOL UpdateLayeredWindow(HANDLE h, HANDLE dcDst, POINT *dst, SIZE *t, HANDLE dcSrc, POINT *src, uint32_t cle, void *bl, uint32_t f)
{
    (void)h; (void)dcDst; (void)dcSrc; (void)src; (void)cle; (void)bl;
    fprintf(stderr, "win32: UpdateLayeredWindow %dx%d at %d,%d flags=0x%x\n", t ? t->cx : 0, t ? t->cy : 0, dst ? dst->x : 0, dst ? dst->y : 0, f);
    return 1;
}

BOOL UpdateLayeredWindowIndirect(HANDLE h, const UPDATELAYEREDWINDOWINFO *i)
{
    (void)h;
    if (!i || i->cbSize != sizeof *i) { fprintf(stderr, "win32: UpdateLayeredWindowIndirect refused cbSize=%u\n", i ? i->cbSize : 0); errno = 87; return 0; }
    fprintf(stderr, "win32: UpdateLayeredWindowIndirect %dx%d at %d,%d dirty %d,%d-%d,%d\n",
            i->taille ? i->taille->cx : 0, i->taille ? i->taille->cy : 0, i->dst ? i->dst->x : 0, i->dst ? i->dst->y : 0,
            i->sale ? i->sale->l : 0, i->sale ? i->sale->t : 0, i->sale ? i->sale->r : 0, i->sale ? i->sale->b : 0);
    return 1;
}

BOOL LockWorkStation(void) { fprintf(stderr, "win32: LockWorkStation\n"); return 1; }
BOOL ExitWindowsEx(uint32_t f, uint32_t r) { fprintf(stderr, "win32: ExitWindowsEx flags=0x%x reason=0x%x\n", f, r); return 1; }

uint32_t SendInput(uint32_t n, const INPUT *in, int cb)
{
    char l[4096];
    size_t p = 0;
    if (cb != (int)sizeof(INPUT)) { fprintf(stderr, "win32: SendInput refused cbSize=%d\n", cb); errno = 87; return 0; }
    p += snprintf(l, sizeof l, "win32: SendInput");
    for (uint32_t i = 0; i < n && p < sizeof l - 80; i++)
        p += in[i].type == 0
            ? snprintf(l + p, sizeof l - p, "%s mouse dx=%d dy=%d data=%d flags=0x%x", i ? "," : "", in[i].u.mi.dx, in[i].u.mi.dy, (int32_t)in[i].u.mi.data, in[i].u.mi.flags)
            : snprintf(l + p, sizeof l - p, "%s key vk=0x%02x flags=0x%x", i ? "," : "", in[i].u.ki.vk, in[i].u.ki.flags);
    fprintf(stderr, "%s\n", l);
    return n;
}

HANDLE OpenInputDesktop(uint32_t f, BOOL h, uint32_t a) { (void)f; (void)h; (void)a; return FAUX(5); }
BOOL SetThreadDesktop(HANDLE d) { (void)d; return 1; }
BOOL CloseDesktop(HANDLE d) { (void)d; return 1; }

BOOL GetUserObjectInformationW(HANDLE o, int index, void *info, uint32_t taille, uint32_t *requis)
{
    static const WCHAR nom[] = { 'D', 'e', 'f', 'a', 'u', 'l', 't', 0 };
    (void)o;
    if (index != 2) { errno = 87; return 0; }                 /* only UOI_NAME */
    if (requis) *requis = sizeof nom;
    if (!info || taille < sizeof nom) { errno = 122; return 0; }  /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(info, nom, sizeof nom);
    return 1;
}

/* ------------------------------------------------------------------ gdi32, dwmapi, uxtheme */
typedef struct dib { struct dib *suiv; void *bits; } DIB;
static DIB *dibs;
static pthread_mutex_t verrou = PTHREAD_MUTEX_INITIALIZER;

HANDLE CreateCompatibleDC(HANDLE dc) { (void)dc; return FAUX(2); }
HANDLE SelectObject(HANDLE dc, HANDLE o) { (void)dc; (void)o; return FAUX(6); }
BOOL DeleteDC(HANDLE dc) { (void)dc; return 1; }

/* Real zeroed pixels; the handle is the DIB record, freed by DeleteObject. */
HANDLE CreateDIBSection(HANDLE dc, const void *bmi, uint32_t usage, void **bits, HANDLE section, uint32_t off)
{
    const unsigned char *b = bmi;
    int32_t l, h; uint16_t bpp;
    DIB *d;
    (void)dc; (void)usage; (void)section; (void)off;
    if (bits) *bits = NULL;
    if (!b) return NULL;
    memcpy(&l, b + 4, 4); memcpy(&h, b + 8, 4); memcpy(&bpp, b + 14, 2);
    if (l <= 0 || h == 0 || !bpp) { errno = 87; return NULL; }
    d = malloc(sizeof *d);
    if (!d || !(d->bits = calloc((size_t)((l * (size_t)bpp + 31) / 32 * 4), (size_t)(h < 0 ? -(int64_t)h : h)))) { free(d); errno = 8; return NULL; }
    pthread_mutex_lock(&verrou); d->suiv = dibs; dibs = d; pthread_mutex_unlock(&verrou);
    if (bits) *bits = d->bits;
    return d;
}

BOOL DeleteObject(HANDLE o)
{
    DIB **p;
    pthread_mutex_lock(&verrou);
    for (p = &dibs; *p; p = &(*p)->suiv)
        if (*p == o) { DIB *d = *p; *p = d->suiv; free(d->bits); free(d); break; }
    pthread_mutex_unlock(&verrou);
    return 1;
}

int32_t DwmSetWindowAttribute(HANDLE h, uint32_t a, const void *v, uint32_t t) { (void)h; (void)a; (void)v; (void)t; return (int32_t)0x80263001; } /* DWM_E_COMPOSITIONDISABLED */
int32_t SetWindowTheme(HANDLE h, const WCHAR *app, const WCHAR *liste) { (void)h; (void)app; (void)liste; return 0; }

/* ------------------------------------------------------------------ kernel32 */
BOOL CloseHandle(HANDLE h) { (void)h; return 1; }
HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }
BOOL MoveFileExW(const WCHAR *de, const WCHAR *vers, uint32_t f) { fprintf(stderr, "win32: MoveFileEx %s -> %s flags=0x%x\n", u8(de), u8(vers), f); return 1; }

/* ------------------------------------------------------------------ advapi32 */
typedef struct { const WCHAR *description; } SERVICE_DESCRIPTIONW;
typedef struct { int32_t type; uint32_t delai; } SC_ACTION;
typedef struct { uint32_t reset; const WCHAR *msg, *cmd; uint32_t n; const SC_ACTION *actions; } SERVICE_FAILURE_ACTIONSW;
typedef struct { uint32_t cb; const WCHAR *reserve, *bureau, *titre; uint32_t x, y, l, h, cl, ch, attr, flags;
                 uint16_t montrer, cbReserve2; void *reserve2; HANDLE in, out, err; } STARTUPINFOW;             /* 104 */
typedef struct { HANDLE processus, fil; uint32_t pid, tid; } PROCESS_INFORMATION;

HANDLE OpenSCManagerW(const WCHAR *m, const WCHAR *b, uint32_t a) { fprintf(stderr, "win32: OpenSCManager machine=%s db=%s access=0x%x\n", u8(m), u8(b), a); return FAUX(3); }
HANDLE OpenServiceW(HANDLE scm, const WCHAR *nom, uint32_t a) { (void)scm; fprintf(stderr, "win32: OpenService \"%s\" access=0x%x\n", u8(nom), a); return FAUX(4); }

HANDLE CreateServiceW(HANDLE scm, const WCHAR *nom, const WCHAR *affiche, uint32_t a, uint32_t type, uint32_t dem, uint32_t err,
                      const WCHAR *chemin, const WCHAR *groupe, uint32_t *tag, const WCHAR *dep, const WCHAR *compte, const WCHAR *mdp)
{
    (void)scm; (void)groupe; (void)tag; (void)dep; (void)mdp;
    fprintf(stderr, "win32: CreateService \"%s\" display=\"%s\" access=0x%x type=0x%x start=%u error=%u path=%s account=%s\n",
            u8(nom), u8(affiche), a, type, dem, err, u8(chemin), u8(compte));
    return FAUX(4);
}

BOOL ChangeServiceConfig2W(HANDLE s, uint32_t niveau, const void *info)
{
    (void)s;
    if (niveau == 1 && info) fprintf(stderr, "win32: ChangeServiceConfig2 description=\"%s\"\n", u8(((const SERVICE_DESCRIPTIONW *)info)->description));
    else if (niveau == 2 && info) {
        const SERVICE_FAILURE_ACTIONSW *fa = info;
        char l[512]; size_t p = 0;
        for (uint32_t i = 0; i < fa->n && fa->actions && p < sizeof l - 32; i++)
            p += snprintf(l + p, sizeof l - p, " %d/%ums", fa->actions[i].type, fa->actions[i].delai);
        l[p] = 0;
        fprintf(stderr, "win32: ChangeServiceConfig2 failure-actions reset=%us actions=%u:%s\n", fa->reset, fa->n, l);
    }
    else fprintf(stderr, "win32: ChangeServiceConfig2 level=%u\n", niveau);
    return 1;
}

BOOL CloseServiceHandle(HANDLE h) { (void)h; return 1; }
BOOL DeleteService(HANDLE s) { (void)s; fprintf(stderr, "win32: DeleteService\n"); return 1; }
BOOL OpenProcessToken(HANDLE p, uint32_t a, HANDLE *j) { (void)p; (void)a; *j = FAUX(7); return 1; }
BOOL DuplicateTokenEx(HANDLE j, uint32_t a, void *sa, int niv, int type, HANDLE *n) { (void)j; (void)a; (void)sa; (void)niv; (void)type; *n = FAUX(8); return 1; }
BOOL SetTokenInformation(HANDLE j, int classe, void *v, uint32_t t) { (void)j; (void)classe; (void)v; (void)t; return 1; }
BOOL LookupPrivilegeValueW(const WCHAR *sys, const WCHAR *nom, int64_t *luid) { (void)sys; (void)nom; *luid = 19; return 1; }
BOOL AdjustTokenPrivileges(HANDLE j, BOOL tout, void *n, uint32_t t, void *a, uint32_t *r) { (void)j; (void)tout; (void)n; (void)t; (void)a; (void)r; errno = 0; return 1; }

BOOL CreateProcessAsUserW(HANDLE j, const WCHAR *app, WCHAR *ligne, void *sap, void *saf, BOOL her, uint32_t f, void *env,
                          const WCHAR *dossier, STARTUPINFOW *si, PROCESS_INFORMATION *pi)
{
    (void)j; (void)sap; (void)saf; (void)her; (void)env;
    fprintf(stderr, "win32: CreateProcessAsUser app=\"%s\" cmd=%s flags=0x%x desktop=%s dir=%s\n",
            u8(app), u8(ligne), f, u8(si ? si->bureau : NULL), u8(dossier));
    if (pi) { pi->processus = FAUX(9); pi->fil = FAUX(10); pi->pid = pi->tid = 0; }   /* nothing really started */
    return 1;
}

BOOL InitiateSystemShutdownExW(const WCHAR *m, const WCHAR *msg, uint32_t delai, BOOL forcer, BOOL redem, uint32_t r)
{
    fprintf(stderr, "win32: InitiateSystemShutdownEx machine=%s message=\"%s\" timeout=%u force=%d reboot=%d reason=0x%x\n", u8(m), u8(msg), delai, forcer, redem, r);
    return 1;
}

/* ------------------------------------------------------------------ wtsapi32, userenv, sas */
BOOL WTSQuerySessionInformationW(HANDLE serveur, uint32_t session, int classe, WCHAR **tampon, uint32_t *octets)
{
    char hote[256] = "";
    const char *v = classe == 5 ? utilisateur() : classe == 7 ? (gethostname(hote, sizeof hote - 1), hote) : NULL;
    size_t n;
    (void)serveur; (void)session;
    *tampon = NULL; *octets = 0;
    if (!v) { errno = 87; return 0; }
    *tampon = u16(v, &n);
    *octets = (uint32_t)((n + 1) * sizeof(WCHAR));
    return 1;
}

void WTSFreeMemory(void *p) { free(p); }
BOOL WTSQueryUserToken(uint32_t s, HANDLE *j) { (void)s; *j = FAUX(7); return 1; }
BOOL WTSLogoffSession(HANDLE serveur, uint32_t s, BOOL attendre) { (void)serveur; fprintf(stderr, "win32: WTSLogoffSession session=%u wait=%d\n", s, attendre); return 1; }

static WCHAR envVide[2];   /* an empty Unicode environment block */
BOOL CreateEnvironmentBlock(void **env, HANDLE j, BOOL her) { (void)j; (void)her; *env = envVide; return 1; }
BOOL DestroyEnvironmentBlock(void *env) { (void)env; return 1; }

BOOL GetUserProfileDirectoryW(HANDLE j, WCHAR *dossier, uint32_t *taille)
{
    size_t n;
    WCHAR *m = u16(maison(), &n);
    BOOL ok = dossier && *taille >= n + 1;
    (void)j;
    if (ok) memcpy(dossier, m, (n + 1) * sizeof(WCHAR)); else errno = 122;
    *taille = (uint32_t)(n + 1);
    free(m);
    return ok;
}

void SendSAS(BOOL commeUtilisateur) { fprintf(stderr, "win32: SendSAS asUser=%d\n", commeUtilisateur); }
