/*
 * Throws an exception with the InvalidPrivileges message unless the current Windows identity
 * belongs to the built-in Administrators role.
 */
using System;
using System.Security.Principal;

namespace Intel.PowerShell.Network
{
    class NetCoreUnsupportedCalls
    {
        public static void AdminCheck()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new Exception(OutputMessages.InvalidPrivileges);
            }
        }
    }
}
