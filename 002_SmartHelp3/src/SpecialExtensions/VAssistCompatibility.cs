using System;
using System.Diagnostics;

namespace SmartHelp3.SpecialExtensions.VAssistCompatibilityExtension
{
	/// <summary>
	/// Tells the extensions that draw in the editor whether Visual Assist, which draws the
	/// editor's text itself, is loaded.
	/// </summary>
	internal sealed class VAssistCompatibility: SmartHelpExtension
	{
		/// <summary>
		/// The Visual Assist module that draws the editor's text.
		/// </summary>
		public const string EdTer_dll= "VA_X.dll";

		private VAssistCompatibility() {}

		public bool IsVisualAssistDetected(SmartHelpExtension asker)
		{
			if(!enabled || !asker.GetType().IsDefined(typeof(SpecialVisualAssistHandlingAttribute), false))
				return false;
			foreach(ProcessModule module in Process.GetCurrentProcess().Modules)
				if(string.Compare(module.ModuleName, EdTer_dll, true)==0) return true;
			return false;
		}
	}
}
