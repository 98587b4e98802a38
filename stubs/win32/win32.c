/*
 * A stand-in for shell32/user32 under Mono (mapped by dllmap in Twixplorer.exe.config).
 * Mono's Icon.FromHandle takes a libgdiplus bitmap as the icon handle, so ExtractIconEx hands out
 * blank 32x32 / 16x16 ARGB bitmaps; DestroyIcon disposes them. The ListView calls do nothing.
 */
#include <dlfcn.h>
#include <stddef.h>

typedef int (*create_fn)(int, int, int, int, void *, void **);
typedef int (*dispose_fn)(void *);
typedef int (*startup_fn)(size_t *, const void *, void *);
static create_fn create_bitmap;
static dispose_fn dispose_image;
static startup_fn startup;

static int load(void)
{
    if (!create_bitmap) {
        void *lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (!lib) lib = dlopen("libgdiplus.so", RTLD_LAZY);
        if (!lib) return 0;
        dispose_image = (dispose_fn)dlsym(lib, "GdipDisposeImage");
        create_bitmap = (create_fn)dlsym(lib, "GdipCreateBitmapFromScan0");
        startup = (startup_fn)dlsym(lib, "GdiplusStartup");
    }
    return create_bitmap != NULL;
}

static void *blank(int size)
{
    void *bitmap = NULL;
    /* Before System.Drawing's first use libgdiplus is not started (18 = GdiplusNotInitialized). */
    if (create_bitmap(size, size, 0, 0x26200A /* PixelFormat32bppARGB */, NULL, &bitmap) == 18 && startup) {
        struct { unsigned int version; void *callback; int no_thread, no_codecs; } input = { 1, NULL, 0, 0 };
        size_t token;
        startup(&token, &input, NULL);
        create_bitmap(size, size, 0, 0x26200A, NULL, &bitmap);
    }
    return bitmap;
}

int ExtractIconEx(const char *file, int index, void **large, void **small, int icons)
{
    if (!load()) return 0;
    if (large) *large = blank(32);
    if (small) *small = blank(16);
    return 1;
}

int DestroyIcon(void *h)
{
    if (h && load() && dispose_image) dispose_image(h);
    return 1;
}

void *GetDlgItem(void *hDlg, int id)
{
    return NULL;
}

unsigned int SendMessage(void *hwnd, int msg, void *wParam, void *lParam)
{
    return 0;
}
