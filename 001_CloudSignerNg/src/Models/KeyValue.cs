/*
 * Plain pair of key and value strings, both empty by default.
 */
namespace CloudSignerNg.Models
{
	public class KeyValue
	{
		public string Key { get; set; } = string.Empty;
		public string Value { get; set; } = string.Empty;
	}
}
