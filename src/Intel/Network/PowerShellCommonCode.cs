using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network
{
    /// <summary>
    /// Sorts out the adapters that are not Intel's, and tells the user about them.
    /// </summary>
    public static class PowerShellCommonCode
    {
        /// <summary>
        /// Moves the adapters without the Intel adapter capability into ThirdPartyAdapters and returns the rest
        /// (teams are kept, null entries are dropped).
        /// </summary>
        public static List<CimInstance> RemoveAndGetThirdPartyAdapters(List<CimInstance> Adapters, List<CimInstance> ThirdPartyAdapters)
        {
            List<CimInstance> IntelAdapters = new List<CimInstance>();

            foreach (CimInstance Adapter in Adapters)
            {
                // Null entries are skipped before ValidateClass sees them, so they end up in
                // neither list.
                if (Adapter == null)
                {
                    continue;
                }
                // Only physical Ethernet adapters are tested for the Intel capability. Any other
                // class, teams included, stays in the returned list.
                if (CommonCode.ValidateClass(Adapter, "IANet_PhysicalEthernetAdapter") && !CommonCode.IsCapabilityPresent(Adapter, Constants.INTEL_ADAPTER))
                {
                    // The caller's list is appended to and never cleared, so repeated calls
                    // accumulate entries.
                    ThirdPartyAdapters.Add(Adapter);
                }
                else
                {
                    IntelAdapters.Add(Adapter);
                }
            }
            return IntelAdapters;
        }

        /// <summary>
        /// One message per third party adapter: a warning when InvokeOnFail is set (Get cmdlets), else an error.
        /// </summary>
        public static void DisplayThirdPartyMessage(List<CimInstance> ThirdPartyAdapters, Cmdlet cmdlet, bool InvokeOnFail)
        {
            foreach (CimInstance Adapter in ThirdPartyAdapters)
            {
                string Message = string.Format(OutputMessages.ThirdPartyAdapter, Adapter.CimInstanceProperties["Name"].Value);

                if (InvokeOnFail)
                {
                    cmdlet.WriteWarning(Message);
                }
                else
                {
                    // The adapter is the error's target object, so each record names the adapter
                    // it refers to.
                    cmdlet.WriteError(new ErrorRecord(new Exception(Message), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
                }
            }
        }
    }

    /// <summary>
    /// MessageAction values of the provider's messages (Constants DMIX_MESSAGE_*).
    /// </summary>
    public static class MessageActions
    {
        /// <summary>
        /// These are const, so assemblies built against them keep the values they were compiled
        /// with.
        /// </summary>
        public const int Stop = Constants.DMIX_MESSAGE_STOP;
        public const int Question = Constants.DMIX_MESSAGE_QUESTION;
        public const int Inform = Constants.DMIX_MESSAGE_INFORMATIONAL;
    }

    public static class NativeAPIs
    {
        /// <summary>
        /// Restarts the computer through the operating system's WMI object.
        /// </summary>
        public static void RebootComputer()
        {
            IntelNetWMIQuery IntelNetQueryObject = new IntelNetWMIQuery(@"root\CIMV2");
            CimInstance OperatingSystem = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("Win32_OperatingSystem"));

            // Reboot is invoked in the same session and namespace used for the query, and is given
            // no parameters.
            IntelNetQueryObject.Session.InvokeMethod(IntelNetQueryObject.NameSpace, OperatingSystem, "Reboot", null, null);
        }
    }
}
