/*
 * Reads a value by member name, returning it as object.
 */
namespace Common
{
    public interface IExpiredValue
    {
        object getValue(string member);
    }
}
