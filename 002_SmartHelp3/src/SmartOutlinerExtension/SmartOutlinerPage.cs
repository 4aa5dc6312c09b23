/*
 * Options page that picks the outlining mode with a combo box and the restore delay with a
 * trackbar; both controls carry MapTo with the names of the outliner's fields, and changing either
 * one calls Modified.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SmartHelp3.SmartOutlinerExtension
{
	[OptionsIcon("...SmartOutliner.bmp")]
	class SmartOutlinerPage : Options
	{
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Ranges from 2 to 14 with a default of 4, the same as unfold_delay's default; 'Faster' is
		/// at the low end.
		/// </summary>
		[MapTo("unfold_delay")]
		private System.Windows.Forms.TrackBar trackbar;
		private System.Windows.Forms.Label trackbar_label;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label3;
		/// <summary>
		/// The items are listed manual then automatic, so the selected index equals the mode value
		/// 0 or 1.
		/// </summary>
		[MapTo("outlining_mode")]
		private System.Windows.Forms.ComboBox outlining_mode;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ToolTip tooltip;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public SmartOutlinerPage(SmartHelpExtension parent) : base(parent)
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		// ========================================================================================================================
		#region Code for option page

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.trackbar = new System.Windows.Forms.TrackBar();
			this.trackbar_label = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.outlining_mode = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.tooltip = new System.Windows.Forms.ToolTip(this.components);
			((System.ComponentModel.ISupportInitialize)(this.trackbar)).BeginInit();
			this.SuspendLayout();
			// 
			// trackbar
			// 
			this.trackbar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.trackbar.LargeChange = 3;
			this.trackbar.Location = new System.Drawing.Point(64, 64);
			this.trackbar.Maximum = 14;
			this.trackbar.Minimum = 2;
			this.trackbar.Name = "trackbar";
			this.trackbar.Size = new System.Drawing.Size(248, 45);
			this.trackbar.TabIndex = 5;
			this.trackbar.TickFrequency = 3;
			this.tooltip.SetToolTip(this.trackbar, "Restoring step in both cases require some nondeterministic pause, so you\'ll have t" +
				"o alter the period if your folds don\'t get restored. One thing you\'d have to be" +
				" careful about - after altering the period, be sure to disable the SmartOutlin" +
				"er extension before closing the document where folds haven\'t been regenerated, " +
				"and reenable it again before the document is reopened.");
			this.trackbar.Value = 4;
			this.trackbar.Scroll += new System.EventHandler(this.trackbar_Scroll);
			// 
			// trackbar_label
			// 
			this.trackbar_label.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.trackbar_label.Location = new System.Drawing.Point(312, 64);
			this.trackbar_label.Name = "trackbar_label";
			this.trackbar_label.Size = new System.Drawing.Size(108, 23);
			this.trackbar_label.TabIndex = 6;
			this.trackbar_label.Text = "More successful";
			this.trackbar_label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 40);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(300, 23);
			this.label2.TabIndex = 3;
			this.label2.Text = "Delay before the outline-state is restored:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 64);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(56, 23);
			this.label1.TabIndex = 4;
			this.label1.Text = "Faster";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 4);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(224, 23);
			this.label3.TabIndex = 0;
			this.label3.Text = "The Outlining feature is used in the";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// outlining_mode
			// 
			this.outlining_mode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.outlining_mode.Items.AddRange(new object[] {
																"manual",
																"automatic"});
			this.outlining_mode.Location = new System.Drawing.Point(232, 4);
			this.outlining_mode.Name = "outlining_mode";
			this.outlining_mode.Size = new System.Drawing.Size(121, 21);
			this.outlining_mode.TabIndex = 1;
			this.tooltip.SetToolTip(this.outlining_mode, "You\'ll have to manually set the way you use outlining mode.");
			this.outlining_mode.SelectedIndexChanged += new System.EventHandler(this.Modified);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(356, 4);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(56, 23);
			this.label4.TabIndex = 2;
			this.label4.Text = "mode.";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// SmartOutlinerPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.outlining_mode,
																		  this.label3,
																		  this.trackbar_label,
																		  this.label2,
																		  this.trackbar,
																		  this.label1,
																		  this.label4});
			this.Name = "SmartOutlinerPage";
			this.Size = new System.Drawing.Size(420, 116);
			((System.ComponentModel.ISupportInitialize)(this.trackbar)).EndInit();
			this.ResumeLayout(false);

		}

		public override string ToString()
		{
			return "Smart outliner";
		}
		#endregion

		// ========================================================================================================================
		#region Event handlers

		private void trackbar_Scroll(object sender, System.EventArgs e)
		{
			// The trackbar reports changes through Scroll, while the combo box wires
			// SelectedIndexChanged to Modified directly.
			Modified();
		}
		#endregion
	}
}
