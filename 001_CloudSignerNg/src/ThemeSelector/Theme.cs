/*
 * Names a theme by one of the id constants plus a localized display name; ToString returns the
 * localized name for lists.
 */
namespace CloudSignerNg.ThemeSelector
{
	public class Theme
	{
		public Theme(string name, string localizedName)
		{
			Name = name;
			LocalizedName = localizedName;
		}

		public string Name { get; set; }
		public string LocalizedName { get; set; }
		public const string Default = "default";
		public const string Light = "light";
		public const string Dark = "dark";

		public override string ToString()
		{
			return LocalizedName;
		}
	}
}
