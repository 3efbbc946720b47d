/* Stands in for the game window: a window titled "Path of Exile 2" of a process named PathOfExile that
   shows the PNG frame given on the command line at its own size, takes the focus, and shows the file
   anew when it changes. Usage: PathOfExile frame.png [x y] */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <png.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

static XImage *load(Display *d, const char *path)
{
    png_image im = { .version = PNG_IMAGE_VERSION };
    if (!png_image_begin_read_from_file(&im, path)) return NULL;
    im.format = PNG_FORMAT_BGRA;
    char *pixels = malloc(PNG_IMAGE_SIZE(im));
    if (!png_image_finish_read(&im, NULL, pixels, 0, NULL)) { free(pixels); return NULL; }
    return XCreateImage(d, DefaultVisual(d, DefaultScreen(d)), DefaultDepth(d, DefaultScreen(d)), ZPixmap, 0, pixels, im.width, im.height, 32, 0);
}

int main(int argc, char **argv)
{
    Display *d = XOpenDisplay(NULL);
    XImage *img = argc > 1 && d ? load(d, argv[1]) : NULL;
    if (!img) return 1;
    struct stat st; stat(argv[1], &st);
    struct timespec seen = st.st_mtim;
    Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), argc > 3 ? atoi(argv[2]) : 0, argc > 3 ? atoi(argv[3]) : 0,
        img->width, img->height, 0, 0, 0);
    long pid = getpid();
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    Xutf8SetWMProperties(d, w, "Path of Exile 2", NULL, argv, argc, NULL, NULL, NULL);
    XSelectInput(d, w, ExposureMask | StructureNotifyMask);
    XMapRaised(d, w);
    GC gc = XCreateGC(d, w, 0, NULL);
    for (;;) {
        while (XPending(d)) {
            XEvent e; XNextEvent(d, &e);
            if (e.type == MapNotify) XSetInputFocus(d, w, RevertToParent, CurrentTime);
            if (e.type == Expose && !e.xexpose.count) XPutImage(d, w, gc, img, 0, 0, 0, 0, img->width, img->height);
        }
        XImage *next;
        if (!stat(argv[1], &st) && (st.st_mtim.tv_sec != seen.tv_sec || st.st_mtim.tv_nsec != seen.tv_nsec) && (next = load(d, argv[1]))) {
            seen = st.st_mtim; XDestroyImage(img); img = next;
            XResizeWindow(d, w, img->width, img->height);
            XPutImage(d, w, gc, img, 0, 0, 0, 0, img->width, img->height);
        }
        XFlush(d); usleep(100000);
    }
}
