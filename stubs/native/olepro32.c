/* Stand-in for Windows' olepro32.dll: OleTranslateColor. An OLE colour with a zero high byte is
   already RGB; system colours and palette entries are not known here. */
#define E_INVALIDARG 0x80070057

unsigned int OleTranslateColor(unsigned int ole_color, int hpal, unsigned int *rgb)
{
	if (ole_color >> 24)
		return E_INVALIDARG;
	*rgb = ole_color;
	return 0;
}
