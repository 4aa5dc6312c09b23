/*
 * Highlights the caret line in the Visual Studio text editor by hooking user32 and gdi32 calls
 * made from msenv.dll, plus ExtTextOutW calls from usp10.dll, or from the Visual Assist module
 * when that is detected. The caret hooks record caret height and position. The DC hooks link
 * memory DCs to the window whose paint produced them, and the ExtTextOutW hook draws text. A
 * background thread re-reads the editor's plain-text background colour every two seconds. The
 * options page edits the two highlight colours and a two-step performance setting.
 */
using System;
using EnvDTE;
using Extensibility;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Threading;
using Thread = System.Threading.Thread;
using System.Runtime.InteropServices;
using eldanix;
using SmartHelp3.APIPatcher;
using SmartHelp3.SpecialExtensions.VAssistCompatibilityExtension;
using Utils = eldanix.Utils;

namespace SmartHelp3.CurrentLineHighlighterExtension
{
	// positions of the caret before etc. go in pixels (not lines). we assume pixels_per_line > 0, so pos_unknown can work.
	// one line (typically caret_height) will be considered a unit of alignment.
	
	[Guide("...CurrentLineHighlighter.html")]
	[Done]
	[SpecialVisualAssistHandling]
	internal sealed partial class CurrentLineHighlighter: SmartHelpExtension
	{
		/* a special value */
		private const int pos_unknown= -10000;


		/// <summary>
		/// Per-window caret record (the positions table maps HWND to Line); previous_pos starts as
		/// pos_unknown until a real position replaces it.
		/// </summary>
		private sealed class Line
		{
			public int pos, previous_pos= pos_unknown;

			public Line(int pos) {this.pos= pos;}
		}



		/// <summary>
		/// Compared against Utils.Ticks differences: an hdcs entry older than this is ignored by
		/// patchedCreateCompatibleDC.
		/// </summary>
		private const ulong HDC_timeout= 500; //ticks
		/// <summary>
		/// Sleep between colour probes in CurrentLineHighlighterThread.
		/// </summary>
		private const int probe_period= 2000; // msec

		/// <summary>
		/// Values of the performance field and of the options trackbar, whose Maximum is 1.
		/// </summary>
		private const int performance_fast= 0;
		private const int performance_accurate= 1;


		/// <summary>
		/// Starts the colour thread, then installs hooks; the final Patch argument equals each
		/// API's parameter count (CreateCaret 4, SetCaretPos 2, ExtTextOutW 8).
		/// </summary>
		protected override void OnConnection(ext_ConnectMode connect_mode)
		{
			// this thread keeps track of VS font/colours
			thread= new Thread(new ThreadStart(CurrentLineHighlighterThread));
			thread.Name= "SmartHelpExtension_CurrentLineHighlighter";
			thread.Start();
			
			APIChain.Patch("msenv.dll", "user32.dll", "CreateCaret", new PatchFunction(patchedCreateCaret), 4);
			APIChain.Patch("msenv.dll", "user32.dll",  "ShowCaret", new PatchFunction(patchedShowCaret), 1);
			APIChain.Patch("msenv.dll", "user32.dll",  "SetCaretPos", new PatchFunction(patchedSetCaretPos), 2);
			APIChain.Patch("msenv.dll", "user32.dll",  "BeginPaint", new PatchFunction(patchedBeginPaint), 2);
			APIChain.Patch("msenv.dll", "user32.dll",  "EndPaint", new PatchFunction(patchedBeginPaint), 2);
			APIChain.Patch("msenv.dll", "gdi32.dll",  "CreateCompatibleDC", new PatchFunction(patchedCreateCompatibleDC), 1);
			APIChain.Patch("msenv.dll", "gdi32.dll",  "DeleteDC", new PatchFunction(patchedDeleteDC), 1);

			if(!VisualAssist_detected)
				APIChain.Patch("usp10.dll", "gdi32.dll",  "ExtTextOutW", new PatchFunction(patchedExtTextOutW), 8);
			else
				APIChain.Patch(VAssistCompatibility.EdTer_dll, "gdi32.dll",  "ExtTextOutW", new PatchFunction(patchedExtTextOutW), 8);
		}

		/// <summary>
		/// Removes the same hooks; picks the ExtTextOutW module by re-reading
		/// VisualAssist_detected, so it relies on that giving the same answer as at connect.
		/// </summary>
		protected override void OnDisconnection(ext_DisconnectMode remove_mode)
		{
			APIChain.Unpatch("msenv.dll", "user32.dll", "CreateCaret", new PatchFunction(patchedCreateCaret));
			APIChain.Unpatch("msenv.dll", "user32.dll", "ShowCaret", new PatchFunction(patchedShowCaret));
			APIChain.Unpatch("msenv.dll", "user32.dll", "SetCaretPos", new PatchFunction(patchedSetCaretPos));
			APIChain.Unpatch("msenv.dll", "user32.dll", "BeginPaint", new PatchFunction(patchedBeginPaint));
			APIChain.Unpatch("msenv.dll", "user32.dll", "EndPaint", new PatchFunction(patchedBeginPaint));
			APIChain.Unpatch("msenv.dll", "gdi32.dll",  "CreateCompatibleDC", new PatchFunction(patchedCreateCompatibleDC));
			APIChain.Unpatch("msenv.dll", "gdi32.dll",  "DeleteDC", new PatchFunction(patchedDeleteDC));

			if(!VisualAssist_detected)
				APIChain.Unpatch("usp10.dll", "gdi32.dll",  "ExtTextOutW", new PatchFunction(patchedExtTextOutW));
			else
				APIChain.Unpatch(VAssistCompatibility.EdTer_dll, "gdi32.dll",  "ExtTextOutW", new PatchFunction(patchedExtTextOutW));
			
			// After aborting the thread, state is reset so a later connect starts with unknown
			// caret height and position and no HDC mappings.
			if(thread.IsAlive) thread.Abort();
			thread= null;
			last_pos= pos_unknown;
			positions.Clear();
			hdcs.Clear();
			hdcs2.Clear();
			caret_height= pos_unknown;
		}


		private VAssistCompatibility VisualAssist_detected_cache= null;
		
		/// <summary>
		/// Only a found extension is cached, so while none exists FindExtension runs on every read;
		/// IsVisualAssistDetected is asked each time.
		/// </summary>
		private bool VisualAssist_detected
		{
			get{if(VisualAssist_detected_cache==null) VisualAssist_detected_cache= SmartHelpExtension.FindExtension(typeof(VAssistCompatibility)) as VAssistCompatibility;
				return VisualAssist_detected_cache!=null && VisualAssist_detected_cache.IsVisualAssistDetected(this);}
		}


		private CurrentLineHighlighter(){}
		

		protected override SHCommand[] GetCommands()
		{
			return new SHCommand[]{new SHOnOffCommand("SHCurrentLineHighlighter","...CurrentLineHighlighter.bmp", "CurrentLineHighlighter", "Enable/disable highlighting of a current line")};
		}

		protected override Options[] GetOptions()
		{
			return new Options[]{new CurrentLineHighlighterPage(this)};
		}

		/// <summary>
		/// OptionsApplyAfter invalidates the whole VC window so it repaints in the new colours; the
		/// troubleshooter hint is returned only while enabled; other messages yield null.
		/// </summary>
		protected override object OnUserNotify(string name, SmartHelpExtension source, object param)
		{
			switch(name)
			{
				case "OptionsApplyAfter":
					MSDN msdn= new MSDN(true);
					Win32.InvalidateRect((int)msdn.GetVCWindow(), 0, false);
					break;
	 				
				case "MsgTroubleshooter_GetProblems":
					if(enabled)
						return "If you are experiencing bad text-editor refresh performance, try altering the 'performance' slider in the CurrentLineHighlighter's options page, or even consider turning it completely off.";
					break;

				case "Msg_VAssistCompatibility_GetDescription":
					return "-";
			}

			return null;
		}


		private Thread thread;

		/// <summary>
		/// Runs until aborted in OnDisconnection; any DTE or COM failure is swallowed so the next
		/// probe still happens.
		/// </summary>
		private void CurrentLineHighlighterThread()
		{
			while(true)
			{
				// first get sys colour
				try
				{
					FontsAndColorsItems c= (FontsAndColorsItems)((_DTE)Globals.app).get_Properties("FontsAndColors", "TextEditor").Item("FontsAndColorsItems").Object;
					uint ole_color= c.Item("Plain Text").Background;
					// Converts the OLE_COLOR, which may be a system-colour index, into a plain RGB
					// value.
					OleTranslateColor(ole_color, 0/*hpal*/, out ole_color);
					normal_text_background_color= (int)ole_color;
				}
				catch{}
				
				Thread.Sleep(probe_period);
			}
		}


		
		[DllImport("olepro32.dll")] private static extern int OleTranslateColor(uint ole_color, int hpal, out uint color);

		
		/// <summary>
		/// Y pixel of the last successful SetCaretPos, from any window.
		/// </summary>
		private int last_pos= pos_unknown;
		private Hashtable positions= new Hashtable(); // HWND -> Line
	
		/// <summary>
		/// Calls the real CreateCaret first and records nHeight (ring[3]) only if it succeeded and
		/// the window passes IsVSEditWindow.
		/// </summary>
		private int patchedCreateCaret(Ring ring)
		{
			int result= ring.CallNext();
			if(result==0 || !IsVSEditWindow(ring[0])) return result;

			// store information on a caret height
			caret_height= ring[3];

			return result;
		}
		
		/// <summary>
		/// ring[1] is the Y argument; failed calls leave last_pos unchanged.
		/// </summary>
		private int patchedSetCaretPos(Ring ring)
		{
			int result= ring.CallNext();
			if(result==0) return result;

			last_pos= ring[1];

			return result;
		}



		// HDCs
		private volatile int normal_text_background_color= 0; //RGB
		private int caret_height= pos_unknown; // pixels
		/// <summary>
		/// Keyed by the source HDC passed to CreateCompatibleDC; value is Tuple2(ticks, HWND).
		/// </summary>
		private Hashtable hdcs= new Hashtable(); // HDC -> Tuple2(Time,HWND) (by CreateCompatibleDC)
		private Hashtable hdcs2= new Hashtable(); // HDC -> Time,HWND (by ExtTextOutW)		
		private Hashtable line_color= new Hashtable();

		[SaveInRegistry] internal volatile int highlighted_color= Utils.RGB(255, 224, 224);
		[SaveInRegistry] internal volatile int highlighted_selected_color= Utils.RGB(064, 064, 192);

		[MapTarget()] private volatile int[] customcolors= new int[16];
		[MapTarget()] private volatile int performance= 1; // 0=fast ... 1=accurate


		/// <summary>
		/// Each hdcs entry is consumed once: it is removed whether or not it is fresh. If its time
		/// is within HDC_timeout, the new memory DC inherits its HWND with a fresh timestamp. For
		/// example, an entry stamped 1000 matched at tick 1400 (400 ≤ 500) is kept, but one matched
		/// at 1600 is dropped. If there is no entry, o stays null and nothing is recorded.
		/// </summary>
		private int patchedCreateCompatibleDC(Ring ring)
		{
			int result= ring.CallNext();

			// associate this HDC with its message
			object o; lock(hdcs){if(myHashtable.Get(hdcs, ring[0], out o)) hdcs.Remove(ring[0]);}
			Tuple2 t= o as Tuple2;
			if(t!=null && Utils.Ticks-(ulong)t.first<=HDC_timeout)
			{
				// remember
				lock(hdcs2) hdcs2[result]= new Tuple2(Utils.Ticks, t.second);
			}
			
			return result;
		}

		private int patchedDeleteDC(Ring ring)
		{
			// The mapping is dropped before the real delete, so a reused handle value cannot
			// inherit an old HWND.
			lock(hdcs2) hdcs2.Remove(ring[0]);
			return ring.CallNext();
		}


		#region IsVSEditWindow
		// Checks whether the given window is a VS editor window.
		// VC knows that by itself, but then it complicates the life of
		// all the other extensions with SetWindowEventHook
		// (by intercepting other extensions' hook-ups etc.)
		internal static bool IsVSEditWindow(int hwnd)
		{
			// Two tests: the window itself must match the editor class and its parent must match
			// the editor panel class.
			if(hwnd==0) return false;

			// must be VC editor
			if(! MSDN.Compare(hwnd, Globals.VC_TEXT_EDITOR))
				return false;

			// parent must be VC editor's panel
			hwnd= Win32.GetParent(hwnd);
			if(hwnd==0) return false;
			if(! MSDN.Compare(hwnd, Globals.VC_TEXT_EDITOR_PANEL))
				return false;

			return true;
		}
		#endregion
	}

	#region CurrentLineHighlighterPage
	[OptionsIcon("...CurrentLineHighlighter.bmp")]
	internal class CurrentLineHighlighterPage: Options
	{
		public CurrentLineHighlighterPage(SmartHelpExtension parent): base(parent)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		// Clean up any resources being used.
		protected override void Dispose(bool disposing)
		{
			if(disposing && components!=null) components.Dispose();
			base.Dispose(disposing);
		}

		private System.ComponentModel.Container components= null;

		/// <summary>
		/// Bound to the extension's customcolors; both colour dialogs share it, so custom swatches
		/// carry over between them.
		/// </summary>
		[MapTo("customcolors")] private int[] customcolors= null;

		/// <summary>
		/// The panels' BackColor holds the chosen colours while the page is open; PlantConfig
		/// copies them back.
		/// </summary>
		protected override void SuckConfig()
		{
			CurrentLineHighlighter m= (CurrentLineHighlighter)ext;
			highlighted.BackColor= Utils.ColorFromRGB(m.highlighted_color);
			selected_highlighted.BackColor= Utils.ColorFromRGB(m.highlighted_selected_color);
		}

		protected override void PlantConfig()
		{

			CurrentLineHighlighter m= (CurrentLineHighlighter)ext;
			m.highlighted_color= Utils.RGB(highlighted.BackColor);
			m.highlighted_selected_color= Utils.RGB(selected_highlighted.BackColor);
		}
		
		public override string ToString()
		{
			return "Current line highlighter";
		}

		/// <summary>
		/// The extension's colours change only later in PlantConfig; cancelling leaves panel and
		/// palette untouched.
		/// </summary>
		private void choose_highlighted_Click(object sender, EventArgs e)
		{
			using(ColorDialog cd= new ColorDialog())
			{
				cd.AnyColor= true;
				cd.Color= highlighted.BackColor;
				cd.CustomColors= customcolors;
				cd.FullOpen= true;
				if(cd.ShowDialog()==DialogResult.OK)
				{
					highlighted.BackColor= cd.Color;
					customcolors= cd.CustomColors;
					Modified();
				}
			}
		}

		#region Windows.Forms controls
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Panel highlighted;
		private System.Windows.Forms.Panel selected_highlighted;
		private System.Windows.Forms.Button choose_highlighted;
		private System.Windows.Forms.Button choose_selected_highlighted;

		/// <summary>Required method for Designer support.</summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.highlighted = new System.Windows.Forms.Panel();
			this.selected_highlighted = new System.Windows.Forms.Panel();
			this.choose_highlighted = new System.Windows.Forms.Button();
			this.choose_selected_highlighted = new System.Windows.Forms.Button();
			this.performance = new System.Windows.Forms.TrackBar();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.performance)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 4);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(76, 20);
			this.label1.TabIndex = 0;
			this.label1.Text = "Colour of:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 24);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 20);
			this.label2.TabIndex = 1;
			this.label2.Text = " - highlighted row";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 80);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(232, 20);
			this.label3.TabIndex = 4;
			this.label3.Text = " - selection within the highlighted row";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// highlighted
			// 
			this.highlighted.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.highlighted.Location = new System.Drawing.Point(44, 48);
			this.highlighted.Name = "highlighted";
			this.highlighted.Size = new System.Drawing.Size(84, 24);
			this.highlighted.TabIndex = 2;
			// 
			// selected_highlighted
			// 
			this.selected_highlighted.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.selected_highlighted.Location = new System.Drawing.Point(44, 104);
			this.selected_highlighted.Name = "selected_highlighted";
			this.selected_highlighted.Size = new System.Drawing.Size(84, 24);
			this.selected_highlighted.TabIndex = 5;
			// 
			// choose_highlighted
			// 
			this.choose_highlighted.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.choose_highlighted.Location = new System.Drawing.Point(136, 48);
			this.choose_highlighted.Name = "choose_highlighted";
			this.choose_highlighted.Size = new System.Drawing.Size(64, 23);
			this.choose_highlighted.TabIndex = 3;
			this.choose_highlighted.Text = "&Choose";
			this.choose_highlighted.Click += new System.EventHandler(this.choose_highlighted_Click);
			// 
			// choose_selected_highlighted
			// 
			this.choose_selected_highlighted.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.choose_selected_highlighted.Location = new System.Drawing.Point(136, 104);
			this.choose_selected_highlighted.Name = "choose_selected_highlighted";
			this.choose_selected_highlighted.Size = new System.Drawing.Size(64, 23);
			this.choose_selected_highlighted.TabIndex = 6;
			this.choose_selected_highlighted.Text = "C&hoose";
			this.choose_selected_highlighted.Click += new System.EventHandler(this.choose_selected_highlighted_Click);
			// 
			// performance
			// 
			this.performance.LargeChange = 1;
			this.performance.Location = new System.Drawing.Point(60, 160);
			this.performance.Maximum = 1;
			this.performance.Name = "performance";
			this.performance.Size = new System.Drawing.Size(120, 45);
			this.performance.TabIndex = 9;
			this.performance.Scroll += new System.EventHandler(this.performance_Scroll);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 140);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(96, 20);
			this.label4.TabIndex = 7;
			this.label4.Text = "Performance:";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(12, 160);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(48, 20);
			this.label5.TabIndex = 8;
			this.label5.Text = "faster";
			this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(180, 156);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(64, 32);
			this.label6.TabIndex = 10;
			this.label6.Text = "more accurate";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// CurrentLineHighlighterPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                   this.label6, performance, choose_highlighted, highlighted, label1, label2, label3, selected_highlighted, choose_selected_highlighted, label4, label5});
			this.Name = "CurrentLineHighlighterPage";
			this.Size = new System.Drawing.Size(252, 212);
			((System.ComponentModel.ISupportInitialize)(this.performance)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		private void choose_selected_highlighted_Click(object sender, EventArgs e)
		{
			using(ColorDialog cd= new ColorDialog())
			{
				cd.AnyColor= true;
				cd.Color= selected_highlighted.BackColor;
				cd.CustomColors= customcolors;
				cd.FullOpen= true;
				if(cd.ShowDialog()==DialogResult.OK)
				{
					selected_highlighted.BackColor= cd.Color;
					customcolors= cd.CustomColors;
					Modified();
				}
			}
		}

		/// <summary>
		/// Bound to the extension's performance field: 0 is fast, 1 is accurate.
		/// </summary>
		[MapTo("performance")] private System.Windows.Forms.TrackBar performance;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;

		/// <summary>
		/// Any slider move marks the page modified so the value is saved on apply.
		/// </summary>
		private void performance_Scroll(object sender, EventArgs e)
		{
			Modified();
		}
	}
	#endregion
}
