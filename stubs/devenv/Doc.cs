// Stand-in for the IDE's text editor: a document's lines, its selection (caret and anchor) and
// its folds, handed out as Document, TextDocument, TextSelection and TextPane in one, and its
// points (VirtualPoint, TextPoint, EditPoint). Lines and offsets count from 1.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace devenv
{
	public class Fold: IComparable
	{
		public int start_line, start_offset, end_line, end_offset;
		public bool collapsed;

		public Fold(int start_line, int start_offset, int end_line, int end_offset, bool collapsed)
		{
			this.start_line= start_line;
			this.start_offset= start_offset;
			this.end_line= end_line;
			this.end_offset= end_offset;
			this.collapsed= collapsed;
		}

		// by start, the outer fold first
		public int CompareTo(object o)
		{
			Fold fold= (Fold)o;
			return start_line!=fold.start_line? start_line - fold.start_line: fold.end_line - end_line;
		}
	}

	public class Doc
	{
		private Ide ide;
		private string path;
		internal string[] lines;
		internal ArrayList folds= new ArrayList(); // Fold, sorted
		internal ArrayList windows= new ArrayList();
		internal int line= 1, offset= 1, anchor_line= 1, anchor_offset= 1;

		// Automatic outlining: every {...} block and #region...#endregion is a fold, #regions collapsed.
		public Doc(Ide ide, string path, bool automatic)
		{
			this.ide= ide;
			this.path= path;
			lines= File.ReadAllLines(path);
			if(lines.Length==0) lines= new string[]{""};
			Stack braces= new Stack(), regions= new Stack();
			for(int l=1; automatic && l<=lines.Length; l++)
			{
				string text= lines[l-1];
				if(text.Trim().StartsWith("#region"))
					regions.Push(new int[]{l, text.IndexOf('#')+1});
				else if(text.Trim().StartsWith("#endregion") && regions.Count>0)
				{
					int[] start= (int[])regions.Pop();
					folds.Add(new Fold(start[0], start[1], l, text.Length+1, true));
				}
				else for(int i=0; i<text.Length; i++)
					if(text[i]=='{')
						braces.Push(new int[]{l, i+1});
					else if(text[i]=='}' && braces.Count>0)
					{
						int[] start= (int[])braces.Pop();
						if(start[0]<l) folds.Add(new Fold(start[0], start[1], l, i+2, false));
					}
			}
			folds.Sort();
		}

		// inside a collapsed fold, below its first line
		internal bool Hidden(int l)
		{
			foreach(Fold fold in folds)
				if(fold.collapsed && fold.start_line<l && l<=fold.end_line) return true;
			return false;
		}

		// the row on the screen: the visible lines above
		internal int Row(int l)
		{
			int row= 0;
			for(int i=1; i<l; i++)
				if(!Hidden(i)) row++;
			return row;
		}

		// the selection's top and bottom: line, offset, line, offset
		internal int[] Range()
		{
			return IsActiveEndGreater? new int[]{anchor_line, anchor_offset, line, offset}: new int[]{line, offset, anchor_line, anchor_offset};
		}

		internal void MoveTo(int l, int o, bool extend)
		{
			line= Math.Max(1, Math.Min(l, lines.Length));
			offset= Math.Max(1, Math.Min(o, lines[line-1].Length+1));
			if(!extend)
			{
				anchor_line= line;
				anchor_offset= offset;
			}
			ide.Caret(this);
		}

		// Edit.ToggleOutliningExpansion: the fold that starts on the caret's line
		internal void Toggle()
		{
			foreach(Fold fold in folds)
				if(fold.start_line==line)
				{
					fold.collapsed= !fold.collapsed;
					return;
				}
		}

		// Document and TextDocument
		public string Name {get{return Path.GetFileName(path);}}
		public string FullName {get{return Path.GetFullPath(path);}}
		public object Windows {get{return new Collection(windows);}}
		public object Object(string kind) {return kind=="TextDocument"? this: null;}
		public object Selection {get{return this;}}
		public object Parent {get{return this;}}
		public object StartPoint {get{return new Point(this, 1, 1);}}

		// TextSelection and TextPane
		public object AnchorPoint {get{return new Point(this, anchor_line, anchor_offset);}}
		public object ActivePoint {get{return new Point(this, line, offset);}}
		public object BottomPoint {get{return IsActiveEndGreater? ActivePoint: AnchorPoint;}}
		public bool IsActiveEndGreater {get{return line>anchor_line || line==anchor_line && offset>anchor_offset;}}
		public object TextPane {get{return this;}}
		public int Height {get{return Ide.page;}}

		// A line outside the document is refused, as in the IDE; an offset past the line's end stops there.
		public void MoveToLineAndOffset(int l, int o, bool extend)
		{
			if(l<1 || l>lines.Length) throw new ArgumentException("Value does not fall within the expected range.");
			MoveTo(l, o, extend);
		}

		public void GotoLine(int l, bool select) {MoveTo(l, 1, false);}

		public void Collapse() {MoveTo(line, offset, false);}

		public void SwapAnchor()
		{
			int l= anchor_line, o= anchor_offset;
			anchor_line= line;
			anchor_offset= offset;
			MoveTo(l, o, true);
		}

		// over the visible lines; stops at the last
		public void LineDown(bool extend, int count)
		{
			int l= line;
			for(int n=0; n<count; n++)
			{
				int next= l+1;
				while(next<=lines.Length && Hidden(next)) next++;
				if(next>lines.Length) break;
				l= next;
			}
			MoveTo(l, offset, extend);
		}

		public void PageDown(bool extend, int count) {LineDown(extend, count*Ide.page);}

		public void SelectAll()
		{
			MoveTo(1, 1, false);
			MoveTo(lines.Length, int.MaxValue, true);
		}

		// A collapsed fold of the selection; the caret goes to its start.
		public void OutlineSection()
		{
			int[] range= Range();
			folds.Add(new Fold(range[0], range[1], range[2], range[3], true));
			folds.Sort();
			MoveTo(range[0], range[1], false);
		}

		// The selected text, and the folds inside it as "Hidden Text Banner Format": the count,
		// then a fold's start offset, start line, end offset, end line (from 0, lines from the
		// selection's first) and unfolded.
		public void Copy()
		{
			int[] range= Range();
			int top_line= range[0], bottom_line= range[2];
			StringBuilder text= new StringBuilder();
			for(int l= top_line; l<=bottom_line; l++)
			{
				int from= l==top_line? range[1]-1: 0, to= l==bottom_line? range[3]-1: lines[l-1].Length;
				text.Append(lines[l-1].Substring(from, Math.Max(0, to-from))).Append(l<bottom_line? "\r\n": "");
			}
			ArrayList inside= new ArrayList();
			foreach(Fold fold in folds)
				if(fold.start_line>=top_line && fold.end_line<=bottom_line) inside.Add(fold);
			MemoryStream banner= new MemoryStream();
			BinaryWriter writer= new BinaryWriter(banner);
			writer.Write(inside.Count);
			foreach(Fold fold in inside)
			{
				writer.Write(fold.start_offset-1);
				writer.Write(fold.start_line-top_line);
				writer.Write(fold.end_offset-1);
				writer.Write(fold.end_line-top_line);
				writer.Write(fold.collapsed? 0: 1);
			}
			banner.Position= 0;
			DataObject data= new DataObject();
			data.SetData(DataFormats.UnicodeText, text.ToString());
			data.SetData("Hidden Text Banner Format", banner);
			Clipboard.SetDataObject(data);
		}
	}

	public class Point
	{
		private Doc doc;
		private int line, offset;

		public Point(Doc doc, int line, int offset)
		{
			this.doc= doc;
			this.line= line;
			this.offset= offset;
		}

		public int Line {get{return line;}}
		public int LineCharOffset {get{return offset;}}

		public object CreateEditPoint() {return new Point(doc, line, offset);}

		// Searches forward, with case; on a match this point moves to its start and end to its end.
		public bool FindPattern(string pattern, int options, ref object end, ref object ranges)
		{
			for(int l= line; l<=doc.lines.Length; l++)
			{
				int i= doc.lines[l-1].IndexOf(pattern, l==line? Math.Min(offset-1, doc.lines[l-1].Length): 0, StringComparison.Ordinal);
				if(i<0) continue;
				line= l;
				offset= i+1;
				end= new Point(doc, l, i+1+pattern.Length);
				return true;
			}
			return false;
		}
	}
}
