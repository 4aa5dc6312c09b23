/* Stand-in for Windows' gdi32.dll: the background colour of each device context. */
#define MAX_DCS 4096
static int colors[MAX_DCS];

static int *color(unsigned int hdc)
{
	return &colors[hdc % MAX_DCS];
}

int SetBkColor(int hdc, int rgb)
{
	int previous = *color(hdc);
	*color(hdc) = rgb;
	return previous;
}

int GetBkColor(int hdc)
{
	return *color(hdc);
}
