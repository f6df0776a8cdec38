/*
 * Verifies that the current thread's Windows user holds the built-in Administrators role, throwing
 * otherwise. Construction sets the principal policy that the check's cast relies on. Every failure
 * is logged and rethrown.
 */
namespace BravaRex.Core.Server
{
    public class SecurityCheck : ISecurityCheck
    {
        public SecurityCheck()
        {
            // Makes Thread.CurrentPrincipal a WindowsPrincipal, so the WindowsIdentity cast below
            // can succeed.
            System.AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);
        }

        public void AssertAdministrativePrivilege()
        {
            try
            {
                var principal = new System.Security.Principal.WindowsPrincipal((System.Security.Principal.WindowsIdentity)System.Threading.Thread.CurrentPrincipal.Identity);

                if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                {
                    throw new System.InvalidOperationException("Operation requires administrative permissions");
                }
            }
            catch (System.Exception e)
            {
                Common.Log.LogError(e, "Security Administrative Privilege Assertion Failed");
                // Rethrows the original exception, whether a failed cast or the role denial,
                // keeping its stack trace.
                throw;
            }
        }
    }
}
