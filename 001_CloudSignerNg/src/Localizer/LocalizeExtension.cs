/*
 * Lets XAML show translated text by binding to the Localizer.Instance string indexer, so the text
 * updates when the language changes.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;
using System.Diagnostics.CodeAnalysis;

namespace CloudSignerNg.Localizer
{
	/// <summary>
	/// Pairs a language code with a display name; ToString returns the name, so lists show it.
	/// </summary>
	public class Language
	{
		public string Code { get; private set; } = "";
		public string Name { get; private set; } = "";

		public Language(string code, string name)
		{
			Code = code;
			Name = name;
		}

		public override string ToString()
		{
			return Name;
		}
	}

	public class LocalizeExtension : MarkupExtension
	{
		public string Key { get; set; } = "";
		public string Context { get; set; } = "";

		public LocalizeExtension(string key)
		{
			Key = key;
		}

		/// <summary>
		/// Keeps the public properties of Localizer from being trimmed, because the binding reaches
		/// the indexer by reflection.
		/// </summary>
		[DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(Localizer))]
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			string key = Key;
			// With Context set, the key becomes Context/Key: Context "Main" and Key "Title" give
			// "Main/Title". A blank Context leaves Key unchanged.
			if (!string.IsNullOrWhiteSpace(Context))
			{
				key = Context + "/" + Key;
			}

			// The path [key] targets the Localizer indexer. OneWay lets bound text pick up the
			// indexer change events that Localizer raises after a load.
			return new ReflectionBindingExtension($"[{key}]")
			{
				Mode = BindingMode.OneWay,
				Source = Localizer.Instance
			}.ProvideValue(serviceProvider);
		}
	}
}
