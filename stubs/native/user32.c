/* Stand-in for Windows' user32.dll: a table of windows (class, text, parent, size and update
   rectangle). A handle is the window's place in the table, from 1. Only what is called. */
#include <stdint.h>

typedef uint16_t wchar;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int alive, parent; RECT client, update; wchar class_name[64], text[256]; } WINDOW;

#define MAX_WINDOWS 4096
static WINDOW windows[MAX_WINDOWS + 1];
static int count;

static WINDOW *get(int hwnd)
{
	return hwnd > 0 && hwnd <= count && windows[hwnd].alive ? &windows[hwnd] : 0;
}

static int copy(wchar *to, const wchar *from, int max)
{
	int n = 0;
	for (; from && from[n] && n < max - 1; n++)
		to[n] = from[n];
	to[n] = 0;
	return n;
}

static int same(const wchar *a, const wchar *b)
{
	while (*a && *a == *b)
		a++, b++;
	return *a == *b;
}

static int empty(const RECT *r)
{
	return r->right <= r->left || r->bottom <= r->top;
}

int CreateWindowExW(int ex_style, const wchar *class_name, const wchar *text, int style, int x, int y,
	int width, int height, int parent, int menu, int instance, void *param)
{
	if (count == MAX_WINDOWS)
		return 0;
	WINDOW *w = &windows[++count];
	w->alive = 1;
	w->parent = parent;
	w->client = (RECT){0, 0, width, height};
	w->update = (RECT){0, 0, 0, 0};
	copy(w->class_name, class_name, 64);
	copy(w->text, text, 256);
	return count;
}

int DestroyWindow(int hwnd)
{
	if (!get(hwnd))
		return 0;
	for (int i = 1; i <= count; i++)
		if (windows[i].alive && windows[i].parent == hwnd)
			DestroyWindow(i);
	windows[hwnd].alive = 0;
	return 1;
}

int GetParent(int hwnd)
{
	WINDOW *w = get(hwnd);
	return w ? w->parent : 0;
}

int GetClassNameW(int hwnd, wchar *buffer, int max)
{
	WINDOW *w = get(hwnd);
	return w && max > 0 ? copy(buffer, w->class_name, max) : 0;
}

int GetWindowTextW(int hwnd, wchar *buffer, int max)
{
	WINDOW *w = get(hwnd);
	if (max > 0)
		buffer[0] = 0;
	return w && max > 0 ? copy(buffer, w->text, max) : 0;
}

/* The next child of parent (0: the top-level windows) after child_after; null strings match any. */
int FindWindowExW(int parent, int child_after, const wchar *class_name, const wchar *text)
{
	for (int i = child_after + 1; i <= count; i++)
		if (windows[i].alive && windows[i].parent == parent && (!class_name || same(class_name, windows[i].class_name))
			&& (!text || same(text, windows[i].text)))
			return i;
	return 0;
}

/* Adds the rectangle (null: the whole client area), clipped to the client area, to the update rectangle. */
int InvalidateRect(int hwnd, const RECT *rect, int erase)
{
	WINDOW *w = get(hwnd);
	if (!w)
		return 0;
	RECT r = rect ? *rect : w->client;
	if (r.left < 0) r.left = 0;
	if (r.top < 0) r.top = 0;
	if (r.right > w->client.right) r.right = w->client.right;
	if (r.bottom > w->client.bottom) r.bottom = w->client.bottom;
	if (empty(&r))
		return 1;
	if (empty(&w->update))
		w->update = r;
	else
	{
		if (r.left < w->update.left) w->update.left = r.left;
		if (r.top < w->update.top) w->update.top = r.top;
		if (r.right > w->update.right) w->update.right = r.right;
		if (r.bottom > w->update.bottom) w->update.bottom = r.bottom;
	}
	return 1;
}

int GetUpdateRect(int hwnd, RECT *rect, int erase)
{
	WINDOW *w = get(hwnd);
	if (!w)
		return 0;
	if (rect)
		*rect = w->update;
	return !empty(&w->update);
}

/* Only the whole window is validated (rect is null where it is called). */
int ValidateRect(int hwnd, const RECT *rect)
{
	WINDOW *w = get(hwnd);
	if (!w)
		return 0;
	w->update = (RECT){0, 0, 0, 0};
	return 1;
}
