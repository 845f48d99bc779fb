/* Stand-in for user32.dll on Linux, which Mono loads as libuser32.so: the four Win32 window calls
   that WinApiInterface imports, done with Xlib. A handle is an X window id as Mono's Control.Handle
   gives it: the client window inside the control's own X window, and that own X window is the one
   these calls reparent, move and measure. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { Window w; int x, y, width, height; } Placement;
typedef struct { unsigned length, flags, showCmd; POINT ptMinPosition, ptMaxPosition; RECT rcNormalPosition; } WINDOWPLACEMENT;

static Display *display;
static Window root;
static int failed;

/* Xlib's default handler ends the process on a bad window id: here the call fails instead. */
static int on_error(Display *d, XErrorEvent *e)
{
	if (d == display)
		failed = 1;
	return 0;
}

static Window parent_of(Window w)
{
	Window parent, *children;
	unsigned count;
	if (!w || !XQueryTree(display, w, &root, &parent, &children, &count))
		return 0;
	if (children)
		XFree(children);
	return parent;
}

/* The X window that holds the handle: its parent, or the handle itself when it lies under the root; 0 for no window. */
static Window holder(uintptr_t handle)
{
	Window parent;
	if (!display) {
		display = XOpenDisplay(NULL);
		XSetErrorHandler(on_error);
	}
	failed = 0;
	if (!display || !(parent = parent_of(handle)))
		return 0;
	return parent == root ? handle : parent;
}

static int done(void)
{
	XSync(display, False);
	return !failed;
}

uintptr_t SetParent(uintptr_t child, uintptr_t newParent)
{
	Window w = holder(child), old = parent_of(w);
	if (!old)
		return 0;
	XReparentWindow(display, w, newParent, 0, 0);
	return done() ? old : 0;
}

int MoveWindow(uintptr_t hWnd, int x, int y, int width, int height, int repaint)
{
	Window w = holder(hWnd);
	if (!w)
		return 0;
	XMoveResizeWindow(display, w, x, y, width, height);
	return done();
}

int GetWindowPlacement(uintptr_t hWnd, WINDOWPLACEMENT *placement)
{
	XWindowAttributes a;
	Window w = holder(hWnd);
	if (!w || !XGetWindowAttributes(display, w, &a))
		return 0;
	placement->flags = 0;
	placement->showCmd = 1; /* SW_SHOWNORMAL */
	placement->ptMinPosition = placement->ptMaxPosition = (POINT){ -1, -1 };
	placement->rcNormalPosition = (RECT){ a.x, a.y, a.x + a.width, a.y + a.height };
	return 1;
}

/* Win32 keeps the placement of a window that is not shown yet for when it shows, while Mono places a form
   itself as it shows it: such a window gets the placement again once it is mapped. */
static void *place_when_mapped(void *arg)
{
	Placement *p = arg;
	Display *d = XOpenDisplay(NULL);
	XWindowAttributes a;
	XEvent e;
	XSelectInput(d, p->w, StructureNotifyMask);
	while (XGetWindowAttributes(d, p->w, &a) && a.map_state == IsUnmapped)
		XWindowEvent(d, p->w, StructureNotifyMask, &e);
	XMoveResizeWindow(d, p->w, p->x, p->y, p->width, p->height);
	XCloseDisplay(d);
	free(p);
	return NULL;
}

int SetWindowPlacement(uintptr_t hWnd, const WINDOWPLACEMENT *placement)
{
	const RECT *r = &placement->rcNormalPosition;
	Placement p = { holder(hWnd), r->left, r->top, r->right - r->left, r->bottom - r->top }, *later;
	XWindowAttributes a;
	pthread_t thread;
	if (!MoveWindow(hWnd, p.x, p.y, p.width, p.height, 1))
		return 0;
	if (XGetWindowAttributes(display, p.w, &a) && a.map_state == IsUnmapped && (later = malloc(sizeof p))) {
		*later = p;
		if (pthread_create(&thread, NULL, place_when_mapped, later))
			free(later);
		else
			pthread_detach(thread);
	}
	return 1;
}
