// Stand-in for the Visual Studio .NET IDE: loads an add-in and plays, for it, the DTE object
// model (DTE, Events, WindowEvents, SolutionEvents, Commands, AddIn, Windows, Window and the
// FontsAndColors properties), the IDE's windows (made with user32) and its painting, which goes
// through APIChain.Call as the IDE's modules' calls of user32 and gdi32 would. It is driven by
// the commands typed on standard input (see README.md).
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Thread = System.Threading.Thread;
using EnvDTE;
using Extensibility;
using SmartHelp3.APIPatcher;
using eldanix;

namespace devenv
{
	public class Ide
	{
		// The IDE's state: one caller at a time. The add-in's event handlers and commands are called
		// outside it, since its threads hold their own locks while they call the IDE.
		public static readonly object sync= new object();
		public const int plain_text= 0xFFFFFF, selection= 0xFF9933; // COLORREF: #FFFFFF, #3399FF
		public const int line_height= 16, char_width= 8, page= 20; // page: TextPane.Height, in lines

		private TextWriter output;
		private IDTExtensibility2 addin;
		private string prog_id;
		private int main_hwnd, mdi_hwnd, next_dc;
		internal ArrayList windows= new ArrayList(); // Win, the active one last
		internal Win active;
		private bool automatic= false;
		private Delegate window_created, window_closing, before_closing;
		private Hashtable named_commands= new Hashtable();
		private int painted_line;
		private string painted_text;

		[STAThread]
		public static int Main(string[] args)
		{
			if(args.Length!=1)
			{
				Console.Error.WriteLine("usage: devenv <add-in dll>, then commands on standard input");
				return 2;
			}
			Ide ide= new Ide(Console.Out);
			ide.Load(args[0]);
			string line;
			while((line= Console.ReadLine())!=null)
				if(!ide.Run(line)) return 0;
			ide.Quit();
			return 0;
		}

		public Ide(TextWriter output)
		{
			this.output= output;
			main_hwnd= User32.CreateWindowExW(0, "wndclass_desked_gsk", "devenv", 0, 0, 0, 1024, 768, 0, 0, 0, IntPtr.Zero);
			mdi_hwnd= User32.CreateWindowExW(0, "MDIClient", "", 0, 0, 0, 1024, 768, main_hwnd, 0, 0, IntPtr.Zero);
		}

		// Creates the add-in's IDTExtensibility2 class and connects it.
		public void Load(string path)
		{
			foreach(Type type in Assembly.LoadFrom(path).GetTypes())
				if(type.IsClass && typeof(IDTExtensibility2).IsAssignableFrom(type))
				{
					addin= (IDTExtensibility2)Activator.CreateInstance(type);
					prog_id= type.FullName;
				}
			Array custom= new object[0];
			addin.OnConnection(Proxy.Wrap(this), ext_ConnectMode.ext_cm_Startup, Proxy.Wrap(this), ref custom);
		}

		// Solution closing, every window closed, then the add-in disconnected.
		public void Quit()
		{
			Fire(before_closing);
			while(active!=null) Close();
			Array custom= new object[0];
			addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}

		// Runs one typed command; false after quit. An error is printed.
		public bool Run(string command)
		{
			string[] words= command.Trim().Split(new char[]{' '}, 2);
			string arg= words.Length>1? words[1].Trim(): "";
			try
			{
				switch(words[0])
				{
					case "": break;
					case "quit": Quit(); return false;
					case "wait": Thread.Sleep(int.Parse(arg)); break;
					case "open": Open(arg); break;
					case "close": Close(); break;
					case "exec": ExecuteCommand(arg, ""); Focus(active); break;
					default: lock(sync) Edit(words[0], arg); break;
				}
			}
			catch(Exception e)
			{
				output.WriteLine("error: " + (e is TargetInvocationException? e.InnerException: e).Message);
			}
			return true;
		}

		private void Edit(string command, string arg)
		{
			if(command=="outlining")
			{
				if(arg!="automatic" && arg!="manual") throw new ArgumentException("outlining automatic|manual");
				automatic= arg=="automatic";
				return;
			}
			if(active==null) throw new InvalidOperationException("no document is open");
			Doc doc= active.doc;
			string[] lines= arg.Split(' ');
			switch(command)
			{
				case "caret": doc.MoveTo(int.Parse(arg), 1, false); break;
				case "select": doc.MoveTo(int.Parse(lines[0]), 1, false); doc.MoveTo(int.Parse(lines[1]), int.MaxValue, true); break;
				case "hide": doc.OutlineSection(); break;
				case "toggle": doc.Toggle(); break;
				case "paint": Paint(); break;
				case "folds":
					foreach(Fold fold in doc.folds)
						output.WriteLine("{0}-{1} {2}", fold.start_line, fold.end_line, fold.collapsed? "collapsed": "expanded");
					break;
				default: throw new ArgumentException("unknown command: " + command);
			}
		}

		// A second open of a document opens a second window on it.
		private void Open(string path)
		{
			Win win;
			lock(sync)
			{
				Doc doc= null;
				foreach(Win w in windows)
					if(w.doc.FullName==Path.GetFullPath(path)) doc= w.doc;
				if(doc==null) doc= new Doc(this, path, automatic);
				int view= User32.CreateWindowExW(0, "DockingView", doc.Name, 0, 0, 0, 800, 16000, mdi_hwnd, 0, 0, IntPtr.Zero);
				int panel= User32.CreateWindowExW(0, "VsSplitterRoot", "", 0, 0, 0, 800, 16000, view, 0, 0, IntPtr.Zero);
				int editor= User32.CreateWindowExW(0, "VsTextEditPane", "", 0, 0, 0, 800, 16000, panel, 0, 0, IntPtr.Zero);
				win= new Win(this, doc, editor, view);
				doc.windows.Add(win);
				windows.Add(win);
				Focus(win);
			}
			Fire(window_created, Proxy.Wrap(win));
		}

		// WindowClosing of the active window; the one active before it becomes active.
		private void Close()
		{
			if(active==null) throw new InvalidOperationException("no document is open");
			Fire(window_closing, Proxy.Wrap(active));
			lock(sync)
			{
				User32.DestroyWindow(active.view);
				active.doc.windows.Remove(active);
				windows.Remove(active);
				Focus(windows.Count>0? (Win)windows[windows.Count-1]: null);
			}
		}

		private void Fire(Delegate handlers, params object[] args)
		{
			if(handlers!=null) handlers.DynamicInvoke(args);
		}

		// The window that gets the focus (back, also after a command) makes its caret.
		internal void Focus(Win win)
		{
			lock(sync)
			{
				active= win;
				if(win==null) return;
				APIChain.Call("msenv.dll", "user32.dll", "CreateCaret", new PatchFunction(One), win.hwnd, 0, 1, line_height);
				Caret(win.doc);
			}
		}

		// msenv.dll moves the caret of the active window.
		internal void Caret(Doc doc)
		{
			if(active==null || active.doc!=doc) return;
			APIChain.Call("msenv.dll", "user32.dll", "SetCaretPos", new PatchFunction(One), (doc.offset-1)*char_width, doc.Row(doc.line)*line_height);
			APIChain.Call("msenv.dll", "user32.dll", "ShowCaret", new PatchFunction(One), active.hwnd);
		}

		// Paints the active window's visible lines, a run of text a background, as msenv.dll and usp10.dll do.
		private void Paint()
		{
			Doc doc= active.doc;
			int hdc= APIChain.Call("msenv.dll", "user32.dll", "BeginPaint", new PatchFunction(BeginPaint), active.hwnd, 0);
			int memory_dc= APIChain.Call("msenv.dll", "gdi32.dll", "CreateCompatibleDC", new PatchFunction(CreateCompatibleDC), hdc);
			int[] range= doc.Range();
			for(int l=1; l<=doc.lines.Length; l++)
			{
				if(doc.Hidden(l)) continue;
				string text= doc.lines[l-1];
				int from= text.Length, to= text.Length;
				if(l>=range[0] && l<=range[2])
				{
					from= Math.Min(l==range[0]? range[1]-1: 0, text.Length);
					to= Math.Max(from, Math.Min(l==range[2]? range[3]-1: text.Length, text.Length));
				}
				int[] cuts= new int[]{0, from, to, text.Length};
				painted_line= l;
				for(int i=0; i<3; i++)
					if(cuts[i+1]>cuts[i] || i==0 && text.Length==0)
					{
						painted_text= text.Substring(cuts[i], cuts[i+1]-cuts[i]);
						Win32.SetBkColor(memory_dc, i==1? selection: plain_text);
						APIChain.Call("usp10.dll", "gdi32.dll", "ExtTextOutW", new PatchFunction(ExtTextOutW), memory_dc, 0, doc.Row(l)*line_height, 0, 0, 0, painted_text.Length, 0);
					}
			}
			APIChain.Call("msenv.dll", "gdi32.dll", "DeleteDC", new PatchFunction(One), memory_dc);
			APIChain.Call("msenv.dll", "user32.dll", "EndPaint", new PatchFunction(One), active.hwnd, 0);
		}

		// The imports at the ends of the chains.
		private int One(Ring ring)
		{
			return 1;
		}

		private int BeginPaint(Ring ring)
		{
			User32.ValidateRect(ring[0], IntPtr.Zero);
			return ++next_dc;
		}

		private int CreateCompatibleDC(Ring ring)
		{
			return ++next_dc;
		}

		// Records what was drawn and on which background.
		private int ExtTextOutW(Ring ring)
		{
			int color= Win32.GetBkColor(ring[0]);
			output.WriteLine("{0} #{1:X2}{2:X2}{3:X2} {4}", painted_line, color & 0xff, color>>8 & 0xff, color>>16 & 0xff, painted_text);
			return 1;
		}

		// DTE, AddIn, Events, WindowEvents, SolutionEvents and Commands
		public object ActiveDocument {get{return active==null? null: active.doc;}}
		public object Windows {get{return new Collection(windows);}}
		public object MainWindow {get{return new Win(this, null, main_hwnd, 0);}}
		public bool SuppressUI {get; set;}
		public string ProgID {get{return prog_id;}}
		public object Events {get{return this;}}
		public object Commands {get{return this;}}
		public object SolutionEvents {get{return this;}}
		public object get_WindowEvents(object filter) {return this;}
		public object get_Properties(string category, string page) {return new Colors();}
		public void add_WindowCreated(Delegate handler) {window_created= Delegate.Combine(window_created, handler);}
		public void remove_WindowCreated(Delegate handler) {window_created= Delegate.Remove(window_created, handler);}
		public void add_WindowClosing(Delegate handler) {window_closing= Delegate.Combine(window_closing, handler);}
		public void remove_WindowClosing(Delegate handler) {window_closing= Delegate.Remove(window_closing, handler);}
		public void add_BeforeClosing(Delegate handler) {before_closing= Delegate.Combine(before_closing, handler);}
		public void remove_BeforeClosing(Delegate handler) {before_closing= Delegate.Remove(before_closing, handler);}

		public object AddNamedCommand(object addin, string name, string button_text, string tooltip, bool mso_button, int bitmap, ref object[] contexts, int status)
		{
			named_commands[prog_id + "." + name]= name;
			return null;
		}

		// Edit.ToggleOutliningExpansion is the editor's own; a name registered by the add-in goes to its Exec.
		public void ExecuteCommand(string name, string args)
		{
			if(name=="Edit.ToggleOutliningExpansion")
			{
				lock(sync) active.doc.Toggle();
				return;
			}
			object variant_in= null, variant_out= null;
			bool handled= false;
			if(named_commands.Contains(name))
				((IDTCommandTarget)addin).Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variant_in, ref variant_out, ref handled);
			if(!handled) throw new ArgumentException("unknown command: " + name);
		}
	}

	// Windows and a document's windows: Count, Item from 1 and foreach.
	public class Collection
	{
		private ArrayList items;

		public Collection(ArrayList items) {this.items= items;}

		public int Count {get{return items.Count;}}

		public object Item(object index) {return items[(int)index - 1];}

		public IEnumerator GetEnumerator()
		{
			ArrayList proxies= new ArrayList();
			foreach(object item in items) proxies.Add(Proxy.Wrap(item));
			return proxies.GetEnumerator();
		}
	}

	public class Win
	{
		private Ide ide;
		internal Doc doc;
		internal int hwnd, view; // the text editor, its docking view

		public Win(Ide ide, Doc doc, int hwnd, int view)
		{
			this.ide= ide;
			this.doc= doc;
			this.hwnd= hwnd;
			this.view= view;
		}

		public object Document {get{return doc;}}
		public string ObjectKind {get{return "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}";}} // a text editor
		public IntPtr HWnd {get{return (IntPtr)hwnd;}}

		public void Activate()
		{
			ide.windows.Remove(this);
			ide.windows.Add(this);
			ide.Focus(this);
		}
	}

	// Properties("FontsAndColors", "TextEditor"), its item "FontsAndColorsItems" and the colourable
	// item "Plain Text", whose background is the one the editor paints with.
	public class Colors
	{
		public object Item(object name) {return this;}
		public object Object {get{return this;}}
		public uint Background {get{return Ide.plain_text;}}
	}

	public class User32
	{
		[DllImport("user32.dll", CharSet=CharSet.Unicode)] public static extern int CreateWindowExW(int ex_style, string class_name, string text, int style, int x, int y, int width, int height, int parent, int menu, int instance, IntPtr param);
		[DllImport("user32.dll")] public static extern bool DestroyWindow(int hwnd);
		[DllImport("user32.dll")] public static extern bool ValidateRect(int hwnd, IntPtr rect);
		[DllImport("user32.dll")] public static extern bool GetUpdateRect(int hwnd, out Win32.RECT rect, bool erase);
	}
}
