using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.Win32;
using Xunit;
using devenv;
using eldanix;
using SmartHelp3;
using SmartHelp3.APIPatcher;
using SmartHelp3.CurrentLineHighlighterExtension;
using SmartHelp3.SmartOutlinerExtension;
using Globals = SmartHelp3.Globals;
using Thread = System.Threading.Thread;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the add-in in the host with no saved settings or folds, and types commands.
public class Tests: IDisposable
{
	/// <summary>
	/// Ide registers each named command as the add-in type's full name, a dot and the name, so this
	/// prefix plus a name matches what exec and QueryStatus need.
	/// </summary>
	private const string prog_id= "SmartHelp3.SmartHelp.";
	private StringWriter output= new StringWriter();
	private Ide ide;
	private string file= Path.Combine(Path.GetTempPath(), "Folds.cs");
	/// <summary>
	/// Line numbers used below: 2-10 is the class body, 4-6 the body of F and 7-9 the region.
	/// </summary>
	private static readonly string[] text= {"class A", "{", "	void F()", "	{", "		x();", "	}", "	#region R", "	int y;", "	#endregion", "}"};

	public Tests()
	{
		// With false, a missing key is not an error.
		Registry.CurrentUser.DeleteSubKeyTree(@"Software\SmartHelp3", false);
		File.Delete(SmartHelp.GetSaveFile());
		File.WriteAllLines(file, text);
		Start();
	}

	public void Dispose()
	{
		if(ide!=null) Quit();
	}

	private void Start()
	{
		ide= new Ide(output);
		ide.Load(typeof(SmartHelp).Assembly.Location);
		Thread.Sleep(200); // the highlighter's thread reads the Plain Text colour
	}

	private void Quit()
	{
		ide.Quit();
		ide= null;
	}

	private string Run(params string[] commands)
	{
		// Emptied first, so the result holds only what these commands printed; Ide.Run prints
		// errors as "error: ..." rather than throwing.
		output.GetStringBuilder().Length= 0;
		foreach(string command in commands) ide.Run(command.Replace("FILE", file));
		return output.ToString();
	}

	private static object Field(object o, string name)
	{
		// GetField with NonPublic finds private fields only when they are declared on the object's
		// own runtime type, not on a base class.
		return o.GetType().GetField(name, BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).GetValue(o);
	}

	private static void SetField(object o, string name, object value)
	{
		o.GetType().GetField(name, BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).SetValue(o, value);
	}

	/// <summary>
	/// The outliner's private nested chunk type, used as the key for its chunk in the save file.
	/// </summary>
	private static readonly Type outliner_chunk= typeof(SmartOutliner).GetNestedType("SaveFile_SmartOutlinerExtension", BindingFlags.NonPublic);

	// the active document's text editor window
	private static int Editor()
	{
		return (int)Globals.app.ActiveDocument.Windows.Item(1).HWnd;
	}

	private static SmartHelpExtension Ext(Type type)
	{
		return SmartHelpExtension.FindExtension(type);
	}

	private vsCommandStatus Status(string name)
	{
		vsCommandStatus status= 0;
		object text= null;
		((IDTCommandTarget)Field(ide, "addin")).QueryStatus(prog_id + name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
		return status;
	}

	private static bool Saved(string path)
	{
		// Opened with the flag that ReadOnly_SaveFile_writes_nothing shows writes nothing, so
		// checking does not create the file.
		using(SaveFile save= new SaveFile(SmartHelp.GetSaveFile(), true))
			return ((Hashtable)Field(save.GetChunk(outliner_chunk), "documents")).Contains(path);
	}

	[Fact]
	public void TickReciprocalPrinter_prints_its_value()
	{
		TextWriter console= Console.Out;
		Console.SetOut(output);
		try {Assembly.Load("TickReciprocalPrinter").GetType("TickReciprocalPrinter").GetMethod("Main", BindingFlags.Static|BindingFlags.NonPublic).Invoke(null, null);}
		finally {Console.SetOut(console);}
		Assert.Equal("5.82481480853592E-19", output.ToString().Trim());
	}

	[Fact]
	public void ReadOnly_SaveFile_writes_nothing()
	{
		string path= Path.Combine(Path.GetTempPath(), "readonly.sav");
		File.Delete(path);
		// Getting a chunk from a missing file opened this way leaves no file behind.
		using(SaveFile save= new SaveFile(path, true)) save.GetChunk(outliner_chunk);
		Assert.False(File.Exists(path));
	}

	[Fact]
	public void Start_connects_the_extensions_and_quit_disconnects_them()
	{
		Assert.Contains("3 #FFE0E0 	void F()", Run("open FILE", "caret 3", "paint"));
		Assert.Equal(vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled, Status("SHOptions"));
		Run("select 3 6", "hide", "close");
		Assert.True(Saved(file));

		// After disconnection the host still runs; the same commands now give neither a highlight
		// nor a save, and ide is cleared so Dispose does not quit twice.
		ide.Quit();
		File.Delete(SmartHelp.GetSaveFile());
		Assert.DoesNotContain("#FFE0E0", Run("open FILE", "caret 3", "select 3 6", "hide", "paint", "close"));
		Assert.False(Saved(file));
		ide= null;
	}

	[Fact]
	public void OnOff_commands_switch_their_extension_off_and_on()
	{
		// The highlighter starts on, so this first exec turns it off and its status lacks Latched;
		// the second exec turns it back on.
		Run("open FILE", "caret 3", "exec " + prog_id + "SHCurrentLineHighlighter");
		Assert.Equal(vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled, Status("SHCurrentLineHighlighter"));
		Assert.DoesNotContain("#FFE0E0", Run("caret 4", "paint"));
		Run("exec " + prog_id + "SHCurrentLineHighlighter");
		Assert.Equal(vsCommandStatus.vsCommandStatusSupported|vsCommandStatus.vsCommandStatusEnabled|vsCommandStatus.vsCommandStatusLatched, Status("SHCurrentLineHighlighter"));
		Assert.Contains("5 #FFE0E0", Run("caret 5", "paint"));

		// With the outliner switched off, hiding and closing saves nothing for the file.
		Run("exec " + prog_id + "SHSmartOutliner", "select 3 6", "hide", "close");
		Assert.False(Saved(file));
		Assert.False(Ext(typeof(SmartOutliner)).enabled);

		object variant_in= null, variant_out= null;
		// Starts true so the assertion shows Exec cleared it for a name it does not know.
		bool handled= true;
		((IDTCommandTarget)Field(ide, "addin")).Exec(prog_id + "Nope", vsCommandExecOption.vsCommandExecOptionDoDefault, ref variant_in, ref variant_out, ref handled);
		Assert.False(handled);
	}

	[Fact]
	public void Broadcast_returns_the_answers_of_the_extensions()
	{
		// Notify returns one element per extension that answers; default settings give one
		// problem, and outlining_mode 1 adds a second.
		Assert.Single(SmartHelpExtension.Notify("MsgTroubleshooter_GetProblems", null, null));
		SetField(Ext(typeof(SmartOutliner)), "outlining_mode", 1);
		Assert.Equal(2, SmartHelpExtension.Notify("MsgTroubleshooter_GetProblems", null, null).Length);
		Run("exec " + prog_id + "SHCurrentLineHighlighter");
		Assert.StartsWith("You are currently using", (string)SmartHelpExtension.Notify("MsgTroubleshooter_GetProblems", null, null)[0]);
		Assert.Equal(new object[]{"-"}, SmartHelpExtension.Notify("Msg_VAssistCompatibility_GetDescription", null, null));
		Assert.Empty(SmartHelpExtension.Notify("Nobody answers", null, null));
	}

	[Fact]
	public void Editor_windows_are_found_and_told_apart()
	{
		Run("open FILE");
		int editor= Editor();
		// Windows are matched by document name only; an empty or unknown name gives 0.
		Assert.Equal(editor, (int)SmartOutliner.FindNamedTextWindow("Folds.cs"));
		Assert.Equal(0, (int)SmartOutliner.FindNamedTextWindow(""));
		Assert.Equal(0, (int)SmartOutliner.FindNamedTextWindow("Other.cs"));
		Assert.True(CurrentLineHighlighter.IsVSEditWindow(editor));
		// The editor's parent is the VsSplitterRoot window, which must not count as an edit
		// window.
		Assert.False(CurrentLineHighlighter.IsVSEditWindow(Win32.GetParent(editor)));
		Assert.False(CurrentLineHighlighter.IsVSEditWindow(0));
	}

	[Fact]
	public void Manual_folds_and_caret_come_back_after_reopening()
	{
		string same_name= Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "other")).FullName, "Folds.cs");
		File.WriteAllLines(same_name, text);
		// same_name has the file's name in another folder; its empty folds show that saved folds
		// are kept by full path. The waits let the outliner's delayed restore run before folds are
		// read.
		Run("open FILE", "select 2 5", "hide", "select 7 9", "hide", "toggle", "caret 6", "close", "open " + same_name, "wait 2000");
		Assert.Equal("", Run("folds"));
		Run("close", "open FILE", "wait 2000");
		// The toggle after hiding 7-9 left that fold expanded, and the saved state keeps it so.
		Assert.Equal("2-5 collapsed\n7-9 expanded\n", Run("folds").Replace("\r", ""));
		Assert.Contains("6 #FFE0E0", Run("paint"));

		// a saved caret below the end of a file shortened outside the editor
		Run("caret 10", "close");
		File.WriteAllLines(file, new ArraySegment<string>(text, 0, 9));
		Assert.Equal("2-5 collapsed\n7-9 expanded\n", Run("open FILE", "wait 2000", "folds").Replace("\r", ""));
	}

	[Fact]
	public void Automatic_folds_come_back_after_reopening()
	{
		SetField(Ext(typeof(SmartOutliner)), "outlining_mode", 1);
		Run("outlining automatic", "open FILE", "caret 4", "toggle", "caret 7", "toggle", "close", "open FILE");
		// Right after reopening the host's own automatic folds show; only after the wait do the
		// saved states replace them.
		Assert.Equal("2-10 expanded\n4-6 expanded\n7-9 collapsed\n", Run("folds").Replace("\r", ""));
		Assert.Equal("2-10 expanded\n4-6 collapsed\n7-9 expanded\n", Run("wait 2000", "folds").Replace("\r", ""));
		Quit();
	}

	[Fact]
	public void Nothing_is_saved_without_folds_or_for_a_split_view()
	{
		string other= Path.Combine(Path.GetTempPath(), "Plain.cs");
		File.WriteAllLines(other, text);
		// Windows open in the order Plain.cs, FILE, FILE; the first close shuts the second view of
		// FILE, which must not save while another window shows it.
		Run("open " + other, "open FILE", "select 2 5", "hide", "open FILE", "close");
		Assert.False(Saved(file));
		Run("close", "close");
		// The last window on FILE saves its folds; Plain.cs, with none, is never saved.
		Assert.True(Saved(file));
		Assert.False(Saved(other));
	}

	[Fact]
	public void Clipboard_fold_data_of_the_wrong_length_gives_no_folds()
	{
		DataObject data= new DataObject();
		data.SetData("Hidden Text Banner Format", new MemoryStream(new byte[]{2,0,0,0, 0,0,0,0, 1,0,0,0, 0,0,0,0, 3,0,0,0, 0,0,0,0}));
		Clipboard.SetDataObject(data);
		// SnapshotManualLL is private and static, so it is called by reflection with no arguments.
		Assert.Empty((Array)typeof(SmartOutliner).GetMethod("SnapshotManualLL", BindingFlags.Static|BindingFlags.NonPublic).Invoke(null, null));
	}

	[Fact]
	public void Caret_moves_repaint_the_window_or_the_two_lines()
	{
		Run("open FILE", "caret 3", "paint", "caret 5");
		int editor= Editor();
		Win32.RECT rect;
		Assert.True(User32.GetUpdateRect(editor, out rect, false));
		// At the default performance a caret move invalidates the whole 800 by 16000 editor.
		Assert.Equal(new Win32.RECT(0, 0, 800, 16000), rect);

		SetField(Ext(typeof(CurrentLineHighlighter)), "performance", 0);
		Run("paint", "caret 3");
		User32.GetUpdateRect(editor, out rect, false);
		Assert.Equal(new Win32.RECT(0, 2*16, 800, 5*16), rect);
	}

	/// <summary>
	/// The test's own DC numbers start at 3000, apart from the host's counter, which starts at 0.
	/// </summary>
	private int next_dc= 3000, drawn_on;

	private int NewDC(Ring ring) {return ++next_dc;}

	private int Draw(Ring ring) {drawn_on= Win32.GetBkColor(ring[0]); return 1;}

	// ExtTextOutW on the caret's line of a memory DC made from dc, after a pause
	private int DrawnOn(int dc, int pause)
	{
		Thread.Sleep(pause);
		int memory_dc= APIChain.Call("msenv.dll", "gdi32.dll", "CreateCompatibleDC", new PatchFunction(NewDC), dc);
		Win32.SetBkColor(memory_dc, Ide.plain_text);
		APIChain.Call("usp10.dll", "gdi32.dll", "ExtTextOutW", new PatchFunction(Draw), memory_dc, 0, 2*16, 0, 0, 0, 1, 0);
		return drawn_on;
	}

	[Fact]
	public void Only_fresh_paint_DCs_of_an_editor_are_highlighted()
	{
		Run("open FILE", "caret 3");
		int editor= Editor();
		// A DC that never came from BeginPaint is not highlighted.
		Assert.Equal(Ide.plain_text, DrawnOn(next_dc++, 0));
		// A paint DC used 600 ms after BeginPaint is no longer fresh and stays plain.
		Assert.Equal(Ide.plain_text, DrawnOn(APIChain.Call("msenv.dll", "user32.dll", "BeginPaint", new PatchFunction(NewDC), editor, 0), 600));
		Assert.Equal(Utils.RGB(255, 224, 224), DrawnOn(APIChain.Call("msenv.dll", "user32.dll", "BeginPaint", new PatchFunction(NewDC), editor, 0), 0));
	}

	[Fact]
	public void Options_dialog_applies_the_pages_and_cancel_changes_nothing()
	{
		using(OptionsDialog dialog= new OptionsDialog())
		{
			dialog.Show();
			// The page order is not fixed, so the highlighter's index is found and the outliner's
			// is the other.
			int highlighter_page= dialog.pages.Items[0].ToString()=="Current line highlighter"? 0: 1;
			Assert.Equal("Smart outliner", dialog.pages.Items[1-highlighter_page].ToString());
			dialog.pages.SelectedIndex= highlighter_page;
			Options page= (Options)dialog.pages.Items[highlighter_page];
			((Panel)Field(page, "highlighted")).BackColor= Color.FromArgb(0, 255, 0);
			// OnScroll is raised by reflection, as a user's scroll of the performance track bar
			// would.
			typeof(TrackBar).GetMethod("OnScroll", BindingFlags.Instance|BindingFlags.NonPublic).Invoke(Field(page, "performance"), new object[]{EventArgs.Empty});
			dialog.pages.SelectedIndex= 1-highlighter_page;
			page= (Options)dialog.pages.Items[1-highlighter_page];
			((TrackBar)Field(page, "trackbar")).Value= 10;
			((ComboBox)Field(page, "outlining_mode")).SelectedIndex= 1;
			Assert.True(dialog.apply.Enabled);
			dialog.apply.PerformClick();

			SmartHelpExtension outliner= Ext(typeof(SmartOutliner));
			Assert.Equal(Utils.RGB(0, 255, 0), ((CurrentLineHighlighter)Ext(typeof(CurrentLineHighlighter))).highlighted_color);
			Assert.Equal(10, Field(outliner, "unfold_delay"));
			Assert.Equal(1, Field(outliner, "outlining_mode"));
			Win32.RECT rect;
			// Applying invalidates the IDE's main window.
			Assert.True(User32.GetUpdateRect((int)Globals.app.MainWindow.HWnd, out rect, false));

			((ComboBox)Field(page, "outlining_mode")).SelectedIndex= 0;
			// Cancel after a further change keeps the applied outlining_mode of 1.
			dialog.cancel.PerformClick();
			Assert.Equal(1, Field(outliner, "outlining_mode"));
		}
	}

	[Fact]
	public void Settings_survive_a_new_start()
	{
		Run("exec " + prog_id + "SHCurrentLineHighlighter");
		((CurrentLineHighlighter)Ext(typeof(CurrentLineHighlighter))).highlighted_color= Utils.RGB(1, 2, 3);
		Quit();
		Start();
		CurrentLineHighlighter highlighter= (CurrentLineHighlighter)Ext(typeof(CurrentLineHighlighter));
		// Both the off state set by exec and the colour outlive the restart, since only the
		// constructor clears the settings.
		Assert.False(highlighter.enabled);
		Assert.Equal(Utils.RGB(1, 2, 3), highlighter.highlighted_color);
	}
}
