/*
 * Runs the add-in's life cycle for the IDE. On connection it stores the IDE in Globals.app,
 * creates the extensions and registers the options command and each extension's commands by name.
 * It then connects the extensions that are enabled. The IDE later reaches QueryStatus and Exec
 * through the command table, keyed by ProgID and command name. On disconnection the enabled
 * extensions are disconnected and every extension's settings are saved.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using EnvDTE;
using Extensibility;

[assembly: InternalsVisibleTo("tests")]

namespace SmartHelp3
{
	/// <summary>
	/// The add-in that the IDE loads: it creates the extensions, registers their commands and
	/// connects those that are enabled.
	/// </summary>
	public class SmartHelp: IDTExtensibility2, IDTCommandTarget
	{
		/// <summary>
		/// A name missing here leaves the status untouched in QueryStatus and makes Exec report the
		/// command as unhandled.
		/// </summary>
		private Hashtable commands= new Hashtable(); // "<ProgID>.<name>" -> SHCommand

		public static string GetSaveFile()
		{
			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SmartHelp3"), "SmartHelp3.sav");
		}

		public void OnConnection(object application, ext_ConnectMode connect_mode, object add_in, ref Array custom)
		{
			Globals.app= (DTE)application;
			AddIn addin= (AddIn)add_in;
			// Fills the extension list that both loops below read, so it has to come first.
			SmartHelpExtension.CreateAll();

			// Cleared so that a repeated connection replaces the entries instead of keeping old
			// ones.
			commands.Clear();
			ArrayList all= new ArrayList();
			all.Add(new SHOptionsCommand());
			foreach(SmartHelpExtension ext in SmartHelpExtension.extensions) all.AddRange(ext.Commands());
			foreach(SHCommand command in all)
			{
				object[] contexts= new object[0];
				// The command's current status is given as its starting state, so an on/off
				// command that is on starts latched.
				Globals.app.Commands.AddNamedCommand(addin, command.name, command.button_text, command.tooltip, true, 0, ref contexts, (int)command.QueryStatus());
				commands[addin.ProgID + "." + command.name]= command;
			}

			foreach(SmartHelpExtension ext in SmartHelpExtension.extensions)
				if(ext.enabled) ext.Connect(connect_mode);
		}

		public void OnDisconnection(ext_DisconnectMode remove_mode, ref Array custom)
		{
			foreach(SmartHelpExtension ext in SmartHelpExtension.extensions)
			{
				if(ext.enabled) ext.Disconnect(remove_mode);
				// Saved even when the extension is disabled, since the enabled flag is itself a
				// saved field.
				ext.Settings(true);
			}
		}

		public void OnAddInsUpdate(ref Array custom) {}

		public void OnStartupComplete(ref Array custom) {}

		public void OnBeginShutdown(ref Array custom) {}

		public void QueryStatus(string name, vsCommandStatusTextWanted text_wanted, ref vsCommandStatus status, ref object text)
		{
			SHCommand command= commands[name] as SHCommand;
			if(command!=null) status= command.QueryStatus();
		}

		public void Exec(string name, vsCommandExecOption option, ref object variant_in, ref object variant_out, ref bool handled)
		{
			SHCommand command= commands[name] as SHCommand;
			handled= command!=null;
			if(handled) command.Exec();
		}
	}
}
