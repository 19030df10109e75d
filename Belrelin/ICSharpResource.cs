/*
 * A lookup contract for named string resources, with a name-presence check and a value read by
 * name.
 */
namespace Belrelin
{
    public interface ICSharpResource
    {
        bool contains_name(string name);
        string value(string name);
    }
}
