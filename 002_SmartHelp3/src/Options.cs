using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SmartHelp3
{
	/// <summary>
	/// An options page of an extension. Fields marked [MapTo] are bound to the extension's fields:
	/// a TrackBar by its Value, a ComboBox by its SelectedIndex, anything else by its own value.
	/// </summary>
	public class Options: UserControl
	{
		protected SmartHelpExtension ext;
		internal bool modified= false;

		public Options(SmartHelpExtension parent)
		{
			ext= parent;
		}

		// extension -> controls
		protected virtual void SuckConfig() {}

		// controls -> extension
		protected virtual void PlantConfig() {}

		// The page changed: Apply becomes possible.
		protected void Modified()
		{
			modified= true;
			OptionsDialog dialog= FindForm() as OptionsDialog;
			if(dialog!=null) dialog.apply.Enabled= true;
		}

		protected void Modified(object sender, EventArgs e)
		{
			Modified();
		}

		internal void LoadConfig()
		{
			Map(false);
			SuckConfig();
			modified= false;
		}

		internal void StoreConfig()
		{
			if(!modified) return;
			PlantConfig();
			Map(true);
			modified= false;
		}

		private void Map(bool store)
		{
			foreach(FieldInfo field in GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic))
				foreach(MapToAttribute map in field.GetCustomAttributes(typeof(MapToAttribute), false))
				{
					FieldInfo target= ext.GetType().GetField(map.field, BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
					object control= field.GetValue(this);
					if(control is TrackBar)
					{
						if(store) target.SetValue(ext, ((TrackBar)control).Value);
						else ((TrackBar)control).Value= (int)target.GetValue(ext);
					}
					else if(control is ComboBox)
					{
						if(store) target.SetValue(ext, ((ComboBox)control).SelectedIndex);
						else ((ComboBox)control).SelectedIndex= (int)target.GetValue(ext);
					}
					else if(store) target.SetValue(ext, control);
					else field.SetValue(this, target.GetValue(ext));
				}
		}
	}

	/// <summary>
	/// Lists every extension's options pages and shows the one chosen. Apply and OK store the
	/// changed pages, save the settings and tell the extensions; Cancel stores nothing.
	/// </summary>
	internal class OptionsDialog: Form
	{
		internal ListBox pages= new ListBox();
		private Panel page_panel= new Panel();
		internal Button ok= new Button(), cancel= new Button(), apply= new Button();

		public OptionsDialog()
		{
			Text= "SmartHelp options";
			ClientSize= new Size(600, 256);
			pages.SetBounds(8, 8, 150, 208);
			page_panel.SetBounds(166, 8, 426, 208);
			ok.SetBounds(356, 224, 75, 23);
			cancel.SetBounds(436, 224, 75, 23);
			apply.SetBounds(516, 224, 75, 23);
			ok.Text= "OK";
			cancel.Text= "Cancel";
			apply.Text= "&Apply";
			apply.Enabled= false;
			ok.DialogResult= DialogResult.OK;
			cancel.DialogResult= DialogResult.Cancel;
			AcceptButton= ok;
			CancelButton= cancel;
			ok.Click+= new EventHandler(apply_Click);
			apply.Click+= new EventHandler(apply_Click);
			pages.SelectedIndexChanged+= new EventHandler(pages_SelectedIndexChanged);
			Controls.AddRange(new Control[]{pages, page_panel, ok, cancel, apply});

			foreach(SmartHelpExtension ext in SmartHelpExtension.extensions)
				foreach(Options page in ext.Pages())
				{
					page.LoadConfig();
					pages.Items.Add(page);
				}
			if(pages.Items.Count>0) pages.SelectedIndex= 0;
		}

		private void pages_SelectedIndexChanged(object sender, EventArgs e)
		{
			page_panel.Controls.Clear();
			page_panel.Controls.Add((Control)pages.SelectedItem);
		}

		private void apply_Click(object sender, EventArgs e)
		{
			foreach(Options page in pages.Items) page.StoreConfig();
			foreach(SmartHelpExtension ext in SmartHelpExtension.extensions) ext.Settings(true);
			SmartHelpExtension.Notify("OptionsApplyAfter", null, null);
			apply.Enabled= false;
		}
	}

	/// <summary>
	/// SHOptions: opens the options dialog.
	/// </summary>
	internal class SHOptionsCommand: SHCommand
	{
		public SHOptionsCommand(): base("SHOptions", null, "SmartHelp options", "Options of the SmartHelp extensions") {}

		internal override void Exec()
		{
			using(OptionsDialog dialog= new OptionsDialog()) dialog.ShowDialog();
		}
	}
}
