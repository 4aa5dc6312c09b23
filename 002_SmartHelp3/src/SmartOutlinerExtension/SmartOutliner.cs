/*
 * Saves the outline state of a text document when its last text editor view closes, and replays
 * that state after the document is reopened. OnWindowClosing captures the folds in one of two
 * ways. In automatic mode Snapshot walks the editor; in manual mode SnapshotManual reads fold
 * records from the clipboard. It then stores them, with the selection, in the save file under the
 * document's full name. OnWindowCreated looks that entry up and queues it in pending_unfolds, and
 * a background thread polls the queue every polling_period milliseconds. The thread restores an
 * entry once its pause has run out and its document is active; every access to pending_unfolds,
 * from either side, locks the list itself.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using Thread = System.Threading.Thread;
using System.Drawing.Imaging;
using System.Windows.Forms;
using EnvDTE;
using Extensibility;
using eldanix;

namespace SmartHelp3.SmartOutlinerExtension
{
	[Guide("...SmartOutliner.html")]
	[Done]
	[Comment("Folds not saved if designer window is opened.")]
	sealed class SmartOutliner : SmartHelpExtension
	{
		private EnvDTE.WindowEvents window_events = null;
		private EnvDTE.SolutionEvents solution_events = null;
		
		/// <summary>
		/// ObjectKind of a text editor window; OnWindowCreated and OnWindowClosing ignore windows
		/// of any other kind.
		/// </summary>
		public const string VsTextBufferClass = "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}";
		/// <summary>
		/// Milliseconds the restoring thread sleeps between passes over pending_unfolds.
		/// </summary>
		private const int polling_period = 300;

		/// <summary>
		/// Ints per fold record in the clipboard data parsed by SnapshotManualLL: start offset,
		/// start line, end offset, end line and unfolded flag.
		/// </summary>
		private const int NUM_OF_FIELDS_IN_CHUNK = 5;

		private Thread thread = null;

		/// <summary>
		/// Number of polling passes a queued entry waits before it is restored; with the default 4
		/// and a 300 ms period that is about 1.2 s.
		/// </summary>
		[MapTarget]
		private int unfold_delay = 4;

		/// <summary>
		/// Value 0 means manual and 1 automatic; it decides both how folds are captured on close
		/// and how they are replayed.
		/// </summary>
		[MapTarget]
		private int outlining_mode = (int) OUTLINING_MODE.MANUAL;

		private enum OUTLINING_MODE
		{
			MANUAL = 0,
			AUTOMATIC,
		}

		/// <summary>
		/// Entries waiting to be restored, each with its tdoc and pause filled in; shared with the
		/// polling thread, so it is only touched under a lock on itself.
		/// </summary>
		private readonly ArrayList pending_unfolds = new ArrayList();

		[Serializable]
		private class SaveFile_SmartOutlinerExtension : Chunk
		{
			/// <summary>
			/// Maps a document's FullName to the UnfoldInfo saved when its last text window closed.
			/// </summary>
			public Hashtable documents = new myCIHashtable();
			public Hashtable folds = new myCIHashtable();

			private SaveFile_SmartOutlinerExtension() {}
		}

		private SmartOutliner() {}

		/// <summary>
		/// Saved state of one document: either folds (automatic mode, lines to toggle) or
		/// manual_folds (manual mode, fold ranges), plus the selection; each constructor sets
		/// exactly one of the two arrays.
		/// </summary>
		[Serializable]
		private sealed class UnfoldInfo
		{
			/// <summary>
			/// Runtime-only, like pause: set by OnWindowCreated when the entry is queued and not
			/// written to the save file.
			/// </summary>
			[NonSerialized]
			public TextDocument tdoc;

			public int[] folds = null;
			public Fold[] manual_folds = null;

			public double ver_scroll;
			public int hor_scroll;

			public int sel_start_line;
			public int sel_start_offset;
			public int sel_end_line;
			public int sel_end_offset;

			[NonSerialized]
			public int pause = 0;

			public UnfoldInfo(int[] folds, double ver_scroll, int hor_scroll,
								int sel_start_line, int sel_start_offset,
								int sel_end_line, int sel_end_offset)
			{
				Init(folds, null, ver_scroll, hor_scroll,
						sel_start_line, sel_start_offset,
						sel_end_line, sel_end_offset);
			}

			public UnfoldInfo(Fold[] manual_folds, double ver_scroll, int hor_scroll,
								int sel_start_line, int sel_start_offset,
								int sel_end_line, int sel_end_offset)
			{
				Init(null, manual_folds, ver_scroll, hor_scroll,
						sel_start_line, sel_start_offset,
						sel_end_line, sel_end_offset);
			}

			private void Init(int[] folds, Fold[] manual_folds, double ver_scroll, int hor_scroll,
								int sel_start_line, int sel_start_offset,
								int sel_end_line, int sel_end_offset)
			{
				tdoc = null;

				this.folds = folds;
				this.manual_folds = manual_folds;
				
				this.ver_scroll = ver_scroll;
				this.hor_scroll = hor_scroll;

				this.sel_start_line = sel_start_line;
				this.sel_start_offset = sel_start_offset;
				this.sel_end_line = sel_end_line;
				this.sel_end_offset = sel_end_offset;
			}
		}

		/// <summary>
		/// One fold range as parsed from the clipboard; values are kept as read, and ResumeManual
		/// adds one to each before moving the selection.
		/// </summary>
		[Serializable]
		sealed class Fold
		{
			public int ending_line;

			public bool unfolded;

			public int starting_line;

			public int starting_line_offset;

			public int ending_line_offset;

			public static readonly Fold[] empty = new Fold[0];
		}

		/// <summary>
		/// Hooks window creation, window closing and solution closing, then starts the polling
		/// thread that replays queued states.
		/// </summary>
		protected override void OnConnection(ext_ConnectMode connect_mode)
		{
			window_events = Globals.app.Events.get_WindowEvents(null);
			window_events.WindowCreated += new _dispWindowEvents_WindowCreatedEventHandler(OnWindowCreated);
			window_events.WindowClosing += new _dispWindowEvents_WindowClosingEventHandler(OnWindowClosing);
			solution_events = Globals.app.Events.SolutionEvents;
			solution_events.BeforeClosing += new _dispSolutionEvents_BeforeClosingEventHandler(OnSolutionBeforeClosing);

			// this thread restores the folds of reopened documents
			thread = new Thread(new ThreadStart(SmartOutlinerThread));
			thread.Name = "SmartHelpExtension_SmartOutliner";
			thread.Start();
		}

		/// <summary>
		/// Detaches the same handlers, stops the polling thread and drops queued entries, so
		/// nothing is replayed after disconnection.
		/// </summary>
		protected override void OnDisconnection(ext_DisconnectMode remove_mode)
		{
			window_events.WindowCreated -= new _dispWindowEvents_WindowCreatedEventHandler(OnWindowCreated);
			window_events.WindowClosing -= new _dispWindowEvents_WindowClosingEventHandler(OnWindowClosing);
			solution_events.BeforeClosing -= new _dispSolutionEvents_BeforeClosingEventHandler(OnSolutionBeforeClosing);
			window_events = null;
			solution_events = null;

			if (thread.IsAlive) thread.Abort();
			thread = null;
			lock (pending_unfolds) pending_unfolds.Clear();
		}

		protected override Options[] GetOptions()
		{
			return new Options[]{new SmartOutlinerPage(this)};
		}

		/// <summary>
		/// Returns advice for the troubleshooter request only when the extension is enabled in
		/// automatic mode; otherwise null.
		/// </summary>
		protected override object OnUserNotify(string name, SmartHelpExtension source, object param)
		{
			switch (name)
			{
				case "MsgTroubleshooter_GetProblems":
					if (enabled && IsOutliningAutomatic())
						return "You are currently using the Outlining feature in the automatic mode. I strongly advise you to consider switching to the manual mode where fold storing/restoring can be done on much cleaner and more effective way. To do this, toggle outlining mode in the SmartOutliner's options page and then go to the Tools menu, select 'Options...', then select 'Text Editor' and uncheck 'Enter outlining mode when files open' in languages of your choice. ";
					break;
			}
			return null;
		}

		protected override SHCommand[] GetCommands()
		{
			return new SHCommand[]{new SHOnOffCommand("SHSmartOutliner", "...SmartOutliner.bmp", "SmartOutliner", "Enable/disable the SmartOutliner feature")};
		}

		/// <summary>
		/// Each pass decrements the pause of waiting entries and restores and removes an entry
		/// whose pause is zero and whose document is active. With unfold_delay 4, an entry for the
		/// active document is restored on the fifth pass.
		/// </summary>
		private void SmartOutlinerThread()
		{
			while (true)
				try
				{
					lock (pending_unfolds)
						for (int i=0; i<pending_unfolds.Count; i++)
						{
							// Without an active document no entry can match, so the rest of this
							// pass is skipped.
							if (Globals.app.ActiveDocument == null)
								break;

							UnfoldInfo ui = (UnfoldInfo) pending_unfolds[i];

							if (ui.pause > 0)
								ui.pause--;
							else
								if (ui.tdoc.Parent == Globals.app.ActiveDocument)
								{
									try
									{
										ResumeUnfoldInfo(ui);
									}
									catch {}
									// restored once, even when it failed part way
									pending_unfolds.RemoveAt(i);
									// Step back so the element shifted into slot i by RemoveAt is
									// not skipped.
									i--;
								}
						}
				}
				catch {}
				finally
				{
					// Sleeping in finally keeps the interval even when a pass throws; the outer
					// catch keeps the loop running.
					Thread.Sleep(polling_period);
				}
		}

		/// <summary>
		/// In automatic mode activates every window holding a text document, walking the Windows
		/// collection backwards so the first one ends up activated last.
		/// </summary>
		private void OnSolutionBeforeClosing()
		{
			// Trick to prevent loosing folds of file under caret (which is being actively closed) after
			// solution closing. It seems Dev2003 set the flag forcing storing text-file UI state. As
			// VB5/VC6 doesn't support storing of text-file UI state, the fold descriptions are probably
			// freed before document itself gets closed.

			if (IsOutliningAutomatic())
			{
				ArrayList documents = new ArrayList();

				for (int i=1; i <= Globals.app.Windows.Count; i++)
				{
					Window window = Globals.app.Windows.Item(i);
					if (window.Document != null && window.Document.Object("TextDocument") != null)
						documents.Add(window);
				}
				
				documents.Reverse();

				foreach (Window window in documents)
					try {window.Activate();}	// sometimes, Activate() can fail
					catch {}
			}
		}

		/// <summary>
		/// Queues the saved state when a document's first text editor view opens. Non-text
		/// documents, other window kinds, further views and documents that still have a queued
		/// entry are ignored.
		/// </summary>
		private void OnWindowCreated(EnvDTE.Window window)
		{
			try
			{
				Document doc = window.Document;

				if (doc == null)
					return;

				// support only text documents
				TextDocument tdoc = doc.Object("TextDocument") as TextDocument;

				if (tdoc == null)
					return;

				if (window.ObjectKind != VsTextBufferClass)
					return;

				foreach (Window window2 in doc.Windows)
					if (window != window2 && window2.ObjectKind == VsTextBufferClass)
						return; // do nothing with non-split views

				lock (pending_unfolds)
				{
					foreach (UnfoldInfo ui in pending_unfolds)
						if (ui.tdoc.Parent == doc)
							return; // whoa? document got closed without notification?

					SaveFile s = new SaveFile(SmartHelp.GetSaveFile(), true);

					try
					{
						SaveFile_SmartOutlinerExtension save = s.GetChunk(typeof(SaveFile_SmartOutlinerExtension)) as SaveFile_SmartOutlinerExtension;

						object ui_o;

						// Only documents with a saved entry are queued; tdoc and pause are filled
						// in here because they are not serialized.
						if (myHashtable.Get(save.documents, doc.FullName, out ui_o))
						{
							UnfoldInfo ui = ui_o as UnfoldInfo;

							ui.tdoc = tdoc;
							ui.pause = unfold_delay;
							pending_unfolds.Add(ui);
						}
					}
					finally{s.Dispose();}
				}
			}
			catch {}
		}

		private void OnWindowClosing(EnvDTE.Window window)
		{
			try
			{
				// support only text documents
				if (window.ObjectKind != VsTextBufferClass)
					return;
				
				Document doc = window.Document;

				if (doc == null)
					return;

				TextDocument tdoc = doc.Object("TextDocument") as TextDocument;

				if (tdoc == null)
					return;

				foreach (Window window2 in doc.Windows)
					if (window != window2 && window2.ObjectKind == VsTextBufferClass)
						return; // do nothing with non-split/non-duplicated views
				
				// A still-queued entry was never replayed; removing it and returning keeps the
				// stored entry instead of overwriting it with the unrestored folds.
				lock (pending_unfolds)
					for (int i = 0; i < pending_unfolds.Count; i++)
						if ((pending_unfolds[i] as UnfoldInfo).tdoc.Parent.FullName == doc.FullName)
						{
							pending_unfolds.RemoveAt(i);
							return; // document got closed somewhow sucessfully, but no changes have been made
						}
      
				if (tdoc.Selection == null)
					return;

				double ver_scroll = 0;
				int hor_scroll = 0;

				// The anchor becomes sel_start and the active point sel_end, both as EnvDTE line
				// and character offset values.
				int sel_start_line = tdoc.Selection.AnchorPoint.CreateEditPoint().Line;
				int sel_start_offset = tdoc.Selection.AnchorPoint.CreateEditPoint().LineCharOffset;
				int sel_end_line = tdoc.Selection.ActivePoint.CreateEditPoint().Line;
				int sel_end_offset = tdoc.Selection.ActivePoint.CreateEditPoint().LineCharOffset;


				// In automatic mode only the active document's window is captured; other windows
				// leave their stored entry unchanged.
				if (window.Document != Globals.app.ActiveDocument && IsOutliningAutomatic())
					// don't switch from auto to manual mode; ignore this window
					return;

				using (new WaitingCursor())
				{
					ArrayList folds = null;

					Fold[] manual_folds = null;

					if (IsOutliningAutomatic())
					{
						folds = Snapshot(tdoc);

						if (folds == null)
							folds = new ArrayList();
					}
					else
					{
						manual_folds = SnapshotManual(tdoc);

						if (manual_folds == null)
							manual_folds = new Fold[0];
					}

					SaveFile s = new SaveFile(SmartHelp.GetSaveFile());

					try
					{
						SaveFile_SmartOutlinerExtension save = s.GetChunk(typeof(SaveFile_SmartOutlinerExtension)) as SaveFile_SmartOutlinerExtension;
					
						if (folds != null && folds.Count > 0)
							save.documents[doc.FullName] = new UnfoldInfo((int[]) folds.ToArray(typeof(int)),
																		ver_scroll, hor_scroll,
																		sel_start_line, sel_start_offset,
																		sel_end_line, sel_end_offset);
						else if (manual_folds != null && manual_folds.Length > 0)
							save.documents[doc.FullName] = new UnfoldInfo(manual_folds,
																		ver_scroll, hor_scroll,
																		sel_start_line, sel_start_offset,
																		sel_end_line, sel_end_offset);
						else
							save.documents.Remove(doc.FullName);
					}
					finally{s.Dispose();}
				}
			}
			catch {}
		}

		/// <summary>
		/// Returns HWND(0) for a null or empty name. Otherwise it goes to the
		/// Globals.VC_MDI_CONTAINTER child of the window given by GetVCWindow. From there it finds
		/// a child matching a Globals.VC_DOCKING_VIEW descriptor whose text is set to name, and
		/// returns that child's Globals.VC_TEXT_EDITOR child.
		/// </summary>
		public static HWND FindNamedTextWindow(string name)
		{
			if (name == null || name.Length == 0)
				return new HWND(0);

			HWND vchwnd = new MSDN(true).GetVCWindow();
			HWND upper = MSDN.FindChildWindow(vchwnd, Globals.VC_MDI_CONTAINTER);
			Globals.strings[] strings = new Globals.strings[Globals.VC_DOCKING_VIEW.Length];
			for (int i=0; i < Globals.VC_DOCKING_VIEW.Length; i++)
			{
				strings[i] = (Globals.strings) Globals.VC_DOCKING_VIEW[i].Clone();
				strings[i].text = name; // trick
			}
			HWND found = MSDN.FindChildWindow(upper, strings);
			return MSDN.FindChildWindow(found, Globals.VC_TEXT_EDITOR);
		}

		private ArrayList Snapshot(TextDocument tdoc)
		{
			if (tdoc == null)
				return null;

			TextSelection sel = tdoc.Selection;

			try
			{
				Globals.app.SuppressUI = true;

				ArrayList folds = new ArrayList();

				sel.GotoLine(1);

				int start_line = 1;
				int scan_no = fastest_scan;

				while (true)
				{
					// gradually set selection from the last line till at last line, going down if line was folded

					while (scan_no > 0)
					{
						int end_line = start_line + scan[scan_no](sel);

						// do we hit the bottom of the document or the folded section?
						if (sel.BottomPoint.Line != end_line)
						{
							CollapseSelectionToTop(sel);		// gradually go up
							scan_no--;
							continue;
						}
						
						CollapseSelectionToBottom(sel);	// RESTART SCAN
						start_line = end_line;
					}

					// OPTIMIZED SCAN
					scan[scan_no](sel);

					// do do we hit bottom of the document?
					if (sel.BottomPoint.Line <= start_line)
						break;

					// fold?
					if (sel.BottomPoint.Line > start_line + 1)
					{
						folds.Add(start_line);
						CollapseSelectionToTop(sel);
						Globals.app.ExecuteCommand("Edit.ToggleOutliningExpansion", "");
						scan_no = fastest_scan;
						sel.LineDown(false, 1);
						// After expanding, the walk restarts at the fastest step from the line
						// below the fold start.
						start_line = sel.AnchorPoint.CreateEditPoint().Line;
						continue;
					}

					// no fold
					CollapseSelectionToBottom(sel);
					// Without a fold the walk keeps one-line steps until the next fold resets
					// scan_no.
					start_line += 1;
				}

				// include '#region' since they isn't considered folds
				ArrayList rgfolds = new ArrayList();
				EditPoint ep = tdoc.StartPoint.CreateEditPoint(), epend = null;
				TextRanges ranges = null;

				// Each case-sensitive '#region' match flips membership: a region line already
				// recorded is dropped and any other is added. Example: folds {10, 30} with regions
				// at 30 and 50 give {10, 50}.
				while (ep.FindPattern("#region", (int) vsFindOptions.vsFindOptionsMatchCase, ref epend, ref ranges))
				{
					int idx = folds.BinarySearch(ep.Line);

					if (idx >= 0)
						folds.RemoveAt(idx);
					else
						rgfolds.Add(ep.Line);

					ep = epend;
					epend = null;
				}

				folds.AddRange(rgfolds);

				// Region lines were appended after the scan results, so the merged list is sorted
				// again.
				folds.Sort();

				return folds;
			}
			finally
			{
				Globals.app.SuppressUI = false;
				Win32.InvalidateRect((int) new MSDN(true).GetVCWindow(), 0, false);	// if app.SuppressUI hasn't done it job
			}
		}

		/// <summary>
		/// Extends the selection downward and returns the number of lines the move covers when no
		/// line is hidden.
		/// </summary>
		private delegate int Scan(TextSelection sel);

		/// <summary>
		/// Ordered from one line to six pages; fastest_scan indexes the last, and Snapshot lowers
		/// scan_no on a miss and resets it after each fold.
		/// </summary>
		private static readonly Scan[] scan = new Scan[] {NormalScan, VWScan, SkodaScan, AlfaRomeoScan};
		private static readonly int fastest_scan = scan.Length - 1;

		// returns # of lines skipped
		private static int NormalScan(TextSelection sel)
		{
			sel.LineDown(true, 1);
			return 1;
		}

		private static int VWScan(TextSelection sel)
		{
			sel.PageDown(true, 1);
			return sel.TextPane.Height;
		}

		private static int SkodaScan(TextSelection sel)
		{
			sel.PageDown(true, 3);
			return sel.TextPane.Height * 3;
		}

		private static int AlfaRomeoScan(TextSelection sel)
		{
			sel.PageDown(true, 6);
			return sel.TextPane.Height * 6;
		}

		/// <summary>
		/// Leaves a caret at the selection's upper end, swapping first when the active point is the
		/// greater one.
		/// </summary>
		private static void CollapseSelectionToTop(TextSelection sel)
		{
			if (sel.IsActiveEndGreater)
				sel.SwapAnchor();
			sel.Collapse();
		}

		private static void CollapseSelectionToBottom(TextSelection sel)
		{
			if (!sel.IsActiveEndGreater)
				sel.SwapAnchor();
			sel.Collapse();
		}

		/// <summary>
		/// Replays using the current mode, so an entry saved in the other mode has a null array and
		/// replays no folds. The saved range is then reselected, ending with the caret at
		/// sel_start.
		/// </summary>
		private void ResumeUnfoldInfo(UnfoldInfo ui)
		{
			if (IsOutliningAutomatic())
				Resume(ui.tdoc, ui.folds);
			else
				ResumeManual(ui.tdoc, ui.manual_folds);

			// Trick to not let document scrolling; put at the end since app.ExecuteCommand
			// may sometimes cause screen update and locking

			if (ui.tdoc.Selection != null)
			{
				ui.tdoc.Selection.MoveToLineAndOffset(ui.sel_end_line, ui.sel_end_offset, false);
				ui.tdoc.Selection.MoveToLineAndOffset(ui.sel_start_line, ui.sel_start_offset, true);
			}
		}

		private static void Resume(TextDocument tdoc, int[] folds)
		{
			if (tdoc == null || folds == null)
				return;

			TextSelection sel = tdoc.Selection;
			for (int i = folds.Length - 1; i >= 0; i--)
			{
				sel.MoveToLineAndOffset(folds[i], 1);
				Globals.app.ExecuteCommand("Edit.ToggleOutliningExpansion", "");
			}
		}

		private static void ResumeManual(TextDocument tdoc, Fold[] folds)
		{
			if (tdoc == null || folds == null)
				return;

			TextSelection sel = tdoc.Selection;

			foreach (Fold fold in folds)
				try
				{
					// Another OutlineSection() problem in the Dev2003 IDE: text after the end of
					// selection will not be folded.

					sel.MoveToLineAndOffset(fold.ending_line + 1, fold.ending_line_offset + 1, false);
					sel.MoveToLineAndOffset(fold.starting_line + 1, fold.starting_line_offset + 1, true);
					sel.OutlineSection();
					if (fold.unfolded)
						Globals.app.ExecuteCommand("Edit.ToggleOutliningExpansion", "");
				}
				catch{}
		}

		private bool IsOutliningAutomatic()
		{
			return outlining_mode == (int) OUTLINING_MODE.AUTOMATIC;
		}

		/// <summary>
		/// Copies the whole document so SnapshotManualLL can read the fold records, which replaces
		/// the clipboard contents. The selection is restored in finally, anchor first, so its
		/// direction is kept.
		/// </summary>
		private static Fold[] SnapshotManual(TextDocument tdoc)
		{
			if (tdoc == null)
				return null;

			TextSelection sel = tdoc.Selection;

			int active_line = sel.ActivePoint.Line;
			int active_offset = sel.ActivePoint.LineCharOffset;
			int anchor_line = sel.AnchorPoint.Line;
			int anchor_offset = sel.AnchorPoint.LineCharOffset;

			try
			{
				Globals.app.SuppressUI = true;
				
				// The Copy operation is lossless - '\r\n' is used in the Outlining feature (plain '\n'
				// is also copied in the clipboard, preceded with '\r'. I don't know how to set
				// NET _only_ '\n' line endings to the text document; anyway, these wasn't a real life
				// problem.

				sel.SelectAll();
				sel.Copy();
				
				return SnapshotManualLL();
			}
			finally
			{
				sel.MoveToLineAndOffset(anchor_line, anchor_offset);
				sel.MoveToLineAndOffset(active_line, active_offset, true);
				Globals.app.SuppressUI = false;
			}
		}

		private static unsafe Fold[] SnapshotManualLL()
		{
			try
			{
				IDataObject dobj = Clipboard.GetDataObject();

				// Trick: I dont't want to parse file replaced directly with WM_GETTEXT by someone.
				// Inf online help claims image source should be the same as destination, but
				// this appears to be too strict.

				if (dobj != null && dobj.GetDataPresent("Hidden Text Banner Format"))
					using (Stream s = dobj.GetData("Hidden Text Banner Format") as Stream)
						if (s.Length % 4 == 0)
						{
							// The bytes are read as ints in machine byte order. Example: 44 bytes
							// give 11 ints.
							byte[] bytes = new byte[s.Length];
							int[] ints = new int[s.Length / 4];
							s.Read(bytes, 0, (int) s.Length);

							fixed(byte *pb = &bytes[0])
							fixed(int *pi = &ints[0])
								for (int j = 0; j < s.Length / 4; j++)
									pi[j] = *(int *)(pb + 4 * j);
								
							if (ints.Length > 0)
							{
								// ints[0] is the record count. Example: a count of 2 needs 2 * 5 +
								// 1 = 11 ints, with records at 1..5 and 6..10.
								int num_of_ints = ints[0] * NUM_OF_FIELDS_IN_CHUNK + 1;

								if (ints.Length == num_of_ints)		// dummy check
								{
									ArrayList folds = new ArrayList();

									// 0                    number of chunks
									// 1..5, 6..10, 11..15  chunks of UnfoldInfo values, each with following fields
									// offset, line, offset, line, unfolded

									for (int i=1; i < num_of_ints; i += NUM_OF_FIELDS_IN_CHUNK)
									{
										Fold fold = new Fold();
										fold.starting_line_offset = ints[i];
										fold.starting_line = ints[i + 1];
										fold.ending_line_offset = ints[i + 2];
										fold.ending_line = ints[i + 3];
										fold.unfolded = ints[i + 4] != 0;

										folds.Add(fold);
									}

									return folds.ToArray(typeof(Fold)) as Fold[];
								}
							}
						}
			}
			catch {}

			// Reached when the format is absent, the length is not a multiple of four, the count
			// does not match or reading throws.
			return Fold.empty;

		}
	}
}
