/*
 * Declares the native user32 and gdi32 calls that find editor windows by class and text, repaint
 * parts of them and set a device context's background colour around text output.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace eldanix
{
	/// <summary>
	/// The user32 and gdi32 calls that SmartHelp makes. Window and DC handles are ints.
	/// </summary>
	public sealed class Win32
	{
		/// <summary>
		/// Sequential layout keeps the four ints in the native RECT's order, so it can be passed by
		/// ref.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left, top, right, bottom;

			public RECT(int left, int top, int right, int bottom)
			{
				this.left= left; this.top= top; this.right= right; this.bottom= bottom;
			}
		}

		[DllImport("user32.dll")] public static extern int GetParent(int hwnd);
		// rect 0 = the whole window
		[DllImport("user32.dll")] public static extern bool InvalidateRect(int hwnd, int rect, bool erase);
		[DllImport("user32.dll")] public static extern bool InvalidateRect(int hwnd, ref RECT rect, bool erase);
		/// <summary>
		/// These are the wide entry points with Unicode marshalling; callers pass the
		/// StringBuilder's capacity as max to bound the copied text.
		/// </summary>
		[DllImport("user32.dll", EntryPoint="GetClassNameW", CharSet=CharSet.Unicode)] public static extern int GetClassName(int hwnd, StringBuilder name, int max);
		[DllImport("user32.dll", EntryPoint="GetWindowTextW", CharSet=CharSet.Unicode)] public static extern int GetWindowText(int hwnd, StringBuilder text, int max);
		[DllImport("user32.dll", EntryPoint="FindWindowExW", CharSet=CharSet.Unicode)] public static extern int FindWindowEx(int parent, int child_after, string class_name, string text);
		[DllImport("gdi32.dll")] public static extern int GetBkColor(int hdc);
		[DllImport("gdi32.dll")] public static extern int SetBkColor(int hdc, int color);
	}
}
