using System;
using eldanix;
using SmartHelp3.APIPatcher;

namespace SmartHelp3.CurrentLineHighlighterExtension
{
	// The patches that follow the caret's line and paint it.
	internal sealed partial class CurrentLineHighlighter
	{
		private int patchedShowCaret(Ring ring)
		{
			int result= ring.CallNext();
			int hwnd= ring[0];
			// the caret's line is known once SetCaretPos was seen; only editor windows count
			if(result==0 || last_pos==pos_unknown || !IsVSEditWindow(hwnd)) return result;

			Line line;
			lock(positions)
			{
				line= positions[hwnd] as Line;
				if(line==null) positions[hwnd]= line= new Line(last_pos);
				else if(line.pos==last_pos) return result;
				else
				{
					line.previous_pos= line.pos;
					line.pos= last_pos;
				}
			}

			// repaint the whole window, or only the strips of the previous and the new line
			if(performance==performance_accurate)
				Win32.InvalidateRect(hwnd, 0, false);
			else
			{
				InvalidateLine(hwnd, line.previous_pos);
				InvalidateLine(hwnd, line.pos);
			}
			return result;
		}

		private void InvalidateLine(int hwnd, int pos)
		{
			if(pos==pos_unknown) return;
			Win32.RECT rect= new Win32.RECT(0, pos, short.MaxValue, pos + caret_height);
			Win32.InvalidateRect(hwnd, ref rect, false);
		}

		// Also EndPaint's patch: only BeginPaint's DC of an editor window is entered.
		private int patchedBeginPaint(Ring ring)
		{
			int result= ring.CallNext();
			if(ring.function=="BeginPaint" && result!=0 && IsVSEditWindow(ring[0]))
				lock(hdcs) hdcs[result]= new Tuple2(Utils.Ticks, ring[0]);
			return result;
		}

		private int patchedExtTextOutW(Ring ring)
		{
			int hdc= ring[0], y= ring[2];
			Tuple2 t;
			lock(hdcs2) t= hdcs2[hdc] as Tuple2;
			Line line= null;
			if(t!=null) lock(positions) line= positions[t.second] as Line;
			// only text at a y inside the caret's line is drawn on the highlight colours
			if(line==null || y<line.pos || y>=line.pos + caret_height)
				return ring.CallNext();

			int color= Win32.GetBkColor(hdc);
			Win32.SetBkColor(hdc, color==normal_text_background_color? highlighted_color: highlighted_selected_color);
			int result= ring.CallNext();
			Win32.SetBkColor(hdc, color);
			return result;
		}
	}
}
