/*
 * Two interfaces, each exposing an array of property names.
 */
namespace Profile
{
    public interface IPropertyIndex
    {
        string[] IndexedProperties { get; }
    }

    public interface IPropertyUniqueIndex
    {
        string[] UniqueProperties { get; }
    }
}
