/*
 * Holds a name and version pair as a mutable value type with public fields.
 */
namespace CloudSignerNg.Util;

struct Component
{
    public string Name;
    public string Version;
}
