/*
 * Name-to-string lookup: contains_name tests whether a name is present, and value returns its
 * string.
 */
namespace Belrelin.MPTool
{
    public interface ICSharpResource
    {
        bool contains_name(string name);
        string value(string name);
    }
}
