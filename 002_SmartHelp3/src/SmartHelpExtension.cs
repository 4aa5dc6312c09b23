using System;
using System.Collections;
using System.Reflection;
using Microsoft.Win32;
using EnvDTE;
using Extensibility;

namespace SmartHelp3
{
	/// <summary>
	/// One feature of the add-in. The add-in creates every extension of its assembly, gives each
	/// its commands and options pages, and connects it while it is enabled.
	/// </summary>
	public abstract class SmartHelpExtension
	{
		internal static ArrayList extensions= new ArrayList();

		[SaveInRegistry] protected internal bool enabled= true;

		protected virtual void OnConnection(ext_ConnectMode connect_mode) {}

		protected virtual void OnDisconnection(ext_DisconnectMode remove_mode) {}

		protected virtual SHCommand[] GetCommands()
		{
			return new SHCommand[0];
		}

		protected virtual Options[] GetOptions()
		{
			return new Options[0];
		}

		protected virtual object OnUserNotify(string name, SmartHelpExtension source, object param)
		{
			return null;
		}

		public static SmartHelpExtension FindExtension(Type type)
		{
			foreach(SmartHelpExtension ext in extensions)
				if(ext.GetType()==type) return ext;
			return null;
		}

		/// <summary>
		/// Sends a message to every extension; returns the answers that are not null.
		/// </summary>
		public static object[] Notify(string name, SmartHelpExtension source, object param)
		{
			ArrayList answers= new ArrayList();
			foreach(SmartHelpExtension ext in extensions)
			{
				object answer= ext.OnUserNotify(name, source, param);
				if(answer!=null) answers.Add(answer);
			}
			return answers.ToArray();
		}

		// Extensions have private constructors: every one in the assembly is made here, with its saved settings.
		internal static void CreateAll()
		{
			extensions.Clear();
			foreach(Type type in typeof(SmartHelpExtension).Assembly.GetTypes())
				if(type.IsSubclassOf(typeof(SmartHelpExtension)) && !type.IsAbstract)
				{
					SmartHelpExtension ext= (SmartHelpExtension)Activator.CreateInstance(type, true);
					ext.Settings(false);
					extensions.Add(ext);
				}
		}

		internal SHCommand[] Commands()
		{
			SHCommand[] commands= GetCommands();
			foreach(SHCommand command in commands) command.ext= this;
			return commands;
		}

		internal Options[] Pages()
		{
			return GetOptions();
		}

		internal void Connect(ext_ConnectMode connect_mode)
		{
			OnConnection(connect_mode);
		}

		internal void Disconnect(ext_DisconnectMode remove_mode)
		{
			OnDisconnection(remove_mode);
		}

		// [SaveInRegistry] fields under HKCU\Software\SmartHelp3\<extension>: saved, or loaded when saved before.
		internal void Settings(bool save)
		{
			using(RegistryKey key= Registry.CurrentUser.CreateSubKey(@"Software\" + typeof(SmartHelpExtension).Namespace + @"\" + GetType().Name))
				foreach(FieldInfo field in GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic))
					if(field.IsDefined(typeof(SaveInRegistryAttribute), false))
					{
						if(save)
							key.SetValue(field.Name, field.GetValue(this));
						else if(key.GetValue(field.Name)!=null)
							field.SetValue(this, Convert.ChangeType(key.GetValue(field.Name), field.FieldType));
					}
		}
	}

	/// <summary>
	/// A named command of an extension, registered with the IDE.
	/// </summary>
	public abstract class SHCommand
	{
		public readonly string name, bitmap, button_text, tooltip;
		internal SmartHelpExtension ext;

		public SHCommand(string name, string bitmap, string button_text, string tooltip)
		{
			this.name= name;
			this.bitmap= bitmap;
			this.button_text= button_text;
			this.tooltip= tooltip;
		}

		internal abstract void Exec();

		internal virtual vsCommandStatus QueryStatus()
		{
			return vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
		}
	}

	/// <summary>
	/// Switches its extension on and off; latched while it is on.
	/// </summary>
	public class SHOnOffCommand: SHCommand
	{
		public SHOnOffCommand(string name, string bitmap, string button_text, string tooltip): base(name, bitmap, button_text, tooltip) {}

		internal override void Exec()
		{
			ext.enabled= !ext.enabled;
			if(ext.enabled)
				ext.Connect(ext_ConnectMode.ext_cm_AfterStartup);
			else
				ext.Disconnect(ext_DisconnectMode.ext_dm_UserClosed);
			ext.Settings(true);
		}

		internal override vsCommandStatus QueryStatus()
		{
			return ext.enabled? base.QueryStatus() | vsCommandStatus.vsCommandStatusLatched: base.QueryStatus();
		}
	}
}
