using System;

namespace SmartHelp3
{
	/// <summary>
	/// The help page of an extension.
	/// </summary>
	public sealed class GuideAttribute: Attribute
	{
		public readonly string page;

		public GuideAttribute(string page) {this.page= page;}
	}

	/// <summary>
	/// The extension is finished.
	/// </summary>
	public sealed class DoneAttribute: Attribute {}

	public sealed class CommentAttribute: Attribute
	{
		public readonly string text;

		public CommentAttribute(string text) {this.text= text;}
	}

	/// <summary>
	/// The extension draws in the editor, so it changes its ways when Visual Assist draws the text.
	/// </summary>
	public sealed class SpecialVisualAssistHandlingAttribute: Attribute {}

	/// <summary>
	/// The extension's field is saved in the registry.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SaveInRegistryAttribute: Attribute {}

	/// <summary>
	/// An extension's field that its options page maps.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class MapTargetAttribute: Attribute {}

	/// <summary>
	/// An options page's field bound to the extension's field of that name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class MapToAttribute: Attribute
	{
		public readonly string field;

		public MapToAttribute(string field) {this.field= field;}
	}

	public sealed class OptionsIconAttribute: Attribute
	{
		public readonly string bitmap;

		public OptionsIconAttribute(string bitmap) {this.bitmap= bitmap;}
	}
}
