using System;
using System.Collections;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace eldanix
{
	public sealed class Utils
	{
		// COLORREF: red in the low byte, then green and blue.
		public static int RGB(int r, int g, int b)
		{
			return r | g<<8 | b<<16;
		}

		public static int RGB(Color color)
		{
			return RGB(color.R, color.G, color.B);
		}

		public static Color ColorFromRGB(int rgb)
		{
			return Color.FromArgb(rgb & 0xff, (rgb>>8) & 0xff, (rgb>>16) & 0xff);
		}

		/// <summary>
		/// Milliseconds since the system started, as GetTickCount counts them.
		/// </summary>
		public static ulong Ticks
		{
			get{return (ulong)(uint)Environment.TickCount;}
		}
	}

	public sealed class myHashtable
	{
		// Tells a missing key from a key that holds null.
		public static bool Get(Hashtable table, object key, out object value)
		{
			value= table[key];
			return value!=null || table.ContainsKey(key);
		}
	}

	/// <summary>
	/// String keys compare without case, as Windows compares file and document names.
	/// </summary>
	[Serializable]
	public class myCIHashtable: Hashtable
	{
		public myCIHashtable(): base(StringComparer.OrdinalIgnoreCase) {}

		protected myCIHashtable(SerializationInfo info, StreamingContext context): base(info, context) {}
	}

	public sealed class Tuple2
	{
		public object first, second;

		public Tuple2(object first, object second) {this.first= first; this.second= second;}
	}

	/// <summary>
	/// A window handle.
	/// </summary>
	public struct HWND
	{
		private int handle;

		public HWND(int handle) {this.handle= handle;}

		public static explicit operator int(HWND hwnd) {return hwnd.handle;}
	}

	/// <summary>
	/// Shows the wait cursor until disposed.
	/// </summary>
	public sealed class WaitingCursor: IDisposable
	{
		private Cursor previous= Cursor.Current;

		public WaitingCursor() {Cursor.Current= Cursors.WaitCursor;}

		public void Dispose() {Cursor.Current= previous;}
	}
}
