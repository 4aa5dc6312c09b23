using System;
using System.Text;
using EnvDTE;
using eldanix;

namespace SmartHelp3
{
	public sealed class Globals
	{
		/// <summary>
		/// The IDE, set when the add-in connects.
		/// </summary>
		public static DTE app;

		// The IDE's windows: wndclass_desked_gsk > MDIClient > DockingView (its text is the
		// document's name) > VsSplitterRoot (the editor's panel) > VsTextEditPane (the editor).
		public static readonly strings VC_TEXT_EDITOR= new strings("VsTextEditPane", null);
		public static readonly strings VC_TEXT_EDITOR_PANEL= new strings("VsSplitterRoot", null);
		public static readonly strings VC_MDI_CONTAINTER= new strings("MDIClient", null);
		public static readonly strings[] VC_DOCKING_VIEW= new strings[]{new strings("DockingView", null)};

		/// <summary>
		/// A window's class name and text; null matches any.
		/// </summary>
		public class strings: ICloneable
		{
			public string class_name, text;

			public strings(string class_name, string text) {this.class_name= class_name; this.text= text;}

			public object Clone() {return MemberwiseClone();}
		}
	}

	/// <summary>
	/// Finds the IDE's windows.
	/// </summary>
	public sealed class MSDN
	{
		// The windows are looked up from the IDE that Globals.app holds.
		public MSDN(bool connected) {}

		public HWND GetVCWindow()
		{
			return new HWND((int)Globals.app.MainWindow.HWnd);
		}

		public static bool Compare(int hwnd, Globals.strings pattern)
		{
			StringBuilder s= new StringBuilder(256);
			if(pattern.class_name!=null && (Win32.GetClassName(hwnd, s, s.Capacity)==0 || s.ToString()!=pattern.class_name))
				return false;
			if(pattern.text==null) return true;
			s.Length= 0;
			Win32.GetWindowText(hwnd, s, s.Capacity);
			return s.ToString()==pattern.text;
		}

		public static HWND FindChildWindow(HWND parent, Globals.strings pattern)
		{
			return FindChildWindow(parent, new Globals.strings[]{pattern});
		}

		// The first descendant that matches one of the patterns; HWND 0 when none does.
		public static HWND FindChildWindow(HWND parent, Globals.strings[] patterns)
		{
			if((int)parent==0) return parent;
			for(int child= Win32.FindWindowEx((int)parent, 0, null, null); child!=0; child= Win32.FindWindowEx((int)parent, child, null, null))
			{
				foreach(Globals.strings pattern in patterns)
					if(Compare(child, pattern)) return new HWND(child);
				HWND found= FindChildWindow(new HWND(child), patterns);
				if((int)found!=0) return found;
			}
			return new HWND(0);
		}
	}
}
