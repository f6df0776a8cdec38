/*
 * An empty interface and an empty class that implements it.
 */
namespace BravaRex.Common.Privileges
{
    public interface IPrivilege
    {
    }

    public class Privilege : IPrivilege
    {
    }
}
