/*
 * Plain pair of label and value strings, both empty by default.
 */
namespace CloudSignerNg.Models
{
	public class SoftwareComponent
	{
		public string Label { get; set; } = string.Empty;
		public string Value { get; set; } = string.Empty;
	}
}
