/*
 * Declares a check that callers invoke to demand administrator rights.
 */
namespace BravaRex.Core.Server
{
    public interface ISecurityCheck
    {
        void AssertAdministrativePrivilege();
    }
}
