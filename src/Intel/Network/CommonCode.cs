using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Management.Infrastructure;  // Needed for definition of CimInstance
using Microsoft.Management.Infrastructure.Options;

using Microsoft.Win32;                      // needed for registry keys.

using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Principal;            // Needed for checking Windows roles

using Intel.PROSet.CommonInterface;

namespace Intel.Network
{
    /// <summary>
    /// Virtualization Statistics Class.  For more information, see 
    /// "Setup and Control of VMQ/VMMQ/VMQoS Stats for Hyper-V" TDD.
    /// </summary>
    public class VirtualizationStats
    {
        // Virtualization Stats: Public list to hold objects/values associated with stats.
        public object AdapterName;
        public object Type;
        public object VportID;
        public object CPUID;
        public object RxPackets;
        public object TxPackets;
    }

    /// <summary>
    /// Team Mode Helper Class.  Holds integer mode as well as user-friendly mode name for 
    /// a particular team adapter.
    /// </summary>
    public class TeamMode
    {
        public uint TeamModeInt = 0;
        public string TeamModeAltString = "";

        public TeamMode(uint TeamModeInt, string TeamModeAltString)
        {
            this.TeamModeInt = TeamModeInt;
            this.TeamModeAltString = TeamModeAltString;
        }
    }

    /// <summary>
    /// Common Code Class.  Performs common operations.
    /// </summary>
    public class CommonCode
    {
        /// <summary>
        /// Finds objects that share a property value.
        /// </summary>
        /// <param name="Source">Object list to search</param>
        /// <param name="Name">Object property/field name to check.</param>
        /// <param name="Value">Value to check when searching object.</param>
        /// <returns>Array of objects that match</returns>
        public static CimInstance[] GetObjectsByPropertyNameAndValue(CimInstance[] Source, string Name, string Value)
        {
            // Create a list to contain objects we find.  
            List<CimInstance> list = new List<CimInstance>();
            foreach (CimInstance obj in Source)
            {
                // The comparison ignores case. Every instance must have the property with a
                // non-null value, since that value is converted with ToString.
                if (string.Compare(obj.CimInstanceProperties[Name].Value.ToString(), Value, true) == 0)
                {
                    list.Add(obj);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Sort a list of objects by a specified property value.
        /// </summary>
        /// <param name="Source">Object list to sort</param>
        /// <param name="Property">Object property/field name to sort by.</param>
        /// <returns>Sorted array</returns>
        public static CimInstance[] Sort(CimInstance[] Source, string Property)
        {
            SortedList<string, CimInstance> sorted = new SortedList<String, CimInstance>();

            foreach (CimInstance obj in Source)
            {
                string val = obj.CimInstanceProperties[Property].Value.ToString();
                // SortedList.Add throws ArgumentException when two instances share a property
                // value, so the values must be unique. Keys sort as strings, so "10" comes before
                // "9".
                sorted.Add(val, obj);
            }

            CimInstance[] objects = new CimInstance[sorted.Keys.Count];
            sorted.Values.CopyTo(objects, 0);
            return objects;
        }

        /// <summary>
        /// Returns the first member of an enumerable, or null if none exists.
        /// 
        /// This is a c# implementation of Powershell's '[object]$var = [object]<expression>', which effectively
        /// performs 'First()' on the output of an expression.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items">Expression containing output/return enumeration.</param>
        /// <returns></returns>
        public static T First<T>(IEnumerable<T> items)
        {
            // Get a reference to the enumeration of elements 'items'
            IEnumerator<T> itemsEnumerator = items.GetEnumerator();

            // Try to move to the first
            while (itemsEnumerator.MoveNext())
            {
                // Return the current item, which is the first valid element we can 
                // find.  Returning this value effectively drops a reference to the object
                // and releases the enumerator.
                return itemsEnumerator.Current;
            }

            // Return null if there is no first object.
            return default(T);
        }

        /// <summary>
        /// Checks if an object is a certain class.
        /// </summary>
        /// <param name="obj">Object to check.</param>
        /// <param name="ClassName">Class name to check.</param>
        /// <returns>True or False of whether or not the object is a certain class.</returns>
        public static bool ValidateClass(CimInstance obj, string ClassName)
        {
            // obj must not be null. The class name comparison ignores case.
            if (obj.CimSystemProperties.ClassName.Equals(ClassName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether or not a particular object is a subclass of a class
        /// matching SuperClassName.
        /// </summary>
        /// <param name="obj">CimInstance object.</param>
        /// <param name="SuperClassName">Name of SuperClass to check against.</param>
        /// <returns>True or False of whether or not the object is a subclass.</returns>
        public static bool ValidateSuperClass(CimInstance obj, string SuperClassName)
        {
            // Each link is checked for null, so a null instance or a class without a superclass
            // returns false instead of throwing.
            if (obj != null && obj.CimClass != null && obj.CimClass.CimSuperClass != null && obj.CimClass.CimSuperClassName.Equals(SuperClassName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null and empty both count as empty. Only the first element is pulled, so a lazy sequence
        /// is not fully enumerated.
        /// </summary>
        public static Boolean ListIsNullOrEmpty<T>(IEnumerable<T> List)
        {
            Boolean bIsEmpty = false;

            if (List != null)
            {
                IEnumerator<T> enumerator = List.GetEnumerator();
                if (enumerator.MoveNext() == false)
                {
                    bIsEmpty = true;
                }
            }
            else
            {
                bIsEmpty = true;
            }

            return bIsEmpty;
        }

        /// <summary>
        /// Returns the first warning whose MessageAction equals Stop. Returns null when none
        /// matches or WarningMessages is null.
        /// </summary>
        public static CimInstance GetStopMessage(CimMethodResult MethodResult)
        {
            CimInstance Message = null;

            Object[] oMessages = (Object[])MethodResult.OutParameters["WarningMessages"].Value;

            if (oMessages == null)
            {
                return null;
            }

            // Each element is cast to CimInstance, so any other element type throws
            // InvalidCastException.
            foreach (CimInstance CurMessage in oMessages)
            {
                if (CurMessage.CimInstanceProperties["MessageAction"].Value.ToString().Equals(MessageActions.Stop.ToString()))
                {
                    Message = CurMessage;
                    break;
                }
            }

            return Message;
        }

        /// <summary>
        /// Returns an empty list, never null, when nothing matches.
        /// </summary>
        public static List<CimInstance> GetInformativeMessages(CimMethodResult MethodResult)
        {
            List<CimInstance> Messages = new List<CimInstance>();
            Object[] oMessages = (Object[])MethodResult.OutParameters["WarningMessages"].Value;

            if (oMessages == null)
            {
                return Messages;
            }

            foreach (CimInstance CurMessage in oMessages)
            {
                if (CurMessage.CimInstanceProperties["MessageAction"].Value.ToString().Equals(MessageActions.Inform.ToString()))
                {
                    Messages.Add(CurMessage);
                }
            }

            return Messages;
        }

        /// <summary>
        /// Same rules as GetInformativeMessages, selecting Question actions instead.
        /// </summary>
        public static List<CimInstance> GetQuestionMessages(CimMethodResult MethodResult)
        {
            List<CimInstance> Messages = new List<CimInstance>();
            Object[] oMessages = (Object[])MethodResult.OutParameters["WarningMessages"].Value;

            if (oMessages == null)
            {
                return Messages;
            }

            foreach (CimInstance CurMessage in oMessages)
            {
                if (CurMessage.CimInstanceProperties["MessageAction"].Value.ToString().Equals(MessageActions.Question.ToString()))
                {
                    Messages.Add(CurMessage);
                }
            }

            return Messages;
        }

        public static string GetWarningMessage(CimMethodResult MethodResult)
        {
            string SpecificMessage = null;

            Object[] oWarnings = (Object[])MethodResult.OutParameters["WarningMessages"].Value;

            if (oWarnings == null)
            {
                return null;
            }

            foreach (CimInstance CurMessage in oWarnings)
            {
                string ErrorCode = CurMessage.CimInstanceProperties["ErrorCode"].Value.ToString();
                // Only these codes contribute text; every other warning code is ignored. The
                // result stays null when no matching message has text.
                if (ErrorCode.Equals(Constants.DMIX_MESSAGE_REBOOT_GENERIC.ToString()) ||
                    ErrorCode.Equals(Constants.DMIX_MESSAGE_REBOOT_SRIOV.ToString()) ||
                    ErrorCode.Equals(Constants.DMIX_MESSAGE_TEAMING_IWARP_NOT_COMPATIBLE.ToString()) ||
                    ErrorCode.Equals(Constants.DMIX_MESSAGE_PREFERRED_NUMA_NODE_SETTING.ToString()) ||
                    ErrorCode.Equals(Constants.DMIX_MESSAGE_NETWORK_DIRECT_DISABLED.ToString()) ||
                    ErrorCode.Equals(Constants.DMIX_MESSAGE_SETTING_DUPLICATE_ENTRY.ToString()) ||
                    ErrorCode.Equals(Constants.DMIX_MESSAGE_RDMA_PERFORMANCE_WARN.ToString()) ||
                    ErrorCode.Equals(Constants.DMIX_MESSAGE_MAXVF_UPDATED.ToString()) ||
                    ErrorCode.Equals(Constants.DMIX_MESSAGE_SELECTIVE_SUSPEND_WARN.ToString()))
                {
                    string CurMessageText = CurMessage.CimInstanceProperties["MessageText"].Value?.ToString();

                    if (CurMessageText == null)
                    {
                        continue;
                    }

                    // Cleanup warning so the question portion isn't included.
                    int IndexOfCutoff = CurMessageText.IndexOf("\n\n");
                    // For these three codes the cut moves to the first "Do", or to "Would" when
                    // there is no "Do". This replaces the "\n\n" position. For other codes,
                    // "Reboot required.\n\nContinue?" becomes "Reboot required.".
                    if (ErrorCode.Equals(Constants.DMIX_MESSAGE_PREFERRED_NUMA_NODE_SETTING.ToString()) ||
                        ErrorCode.Equals(Constants.DMIX_MESSAGE_TEAMING_IWARP_NOT_COMPATIBLE.ToString()) ||
                        ErrorCode.Equals(Constants.DMIX_MESSAGE_MAXVF_UPDATED.ToString()))
                    {
                        // For these warnings the question starts with "Do" or "Would"
                        IndexOfCutoff = CurMessageText.IndexOf("Do") == -1 ? CurMessageText.IndexOf("Would") : CurMessageText.IndexOf("Do");
                    }
                    // When no cutoff marker is found, the full text is kept.
                    if (IndexOfCutoff != -1)
                    {
                        CurMessageText = CurMessageText.Remove(IndexOfCutoff, CurMessageText.Length - IndexOfCutoff);
                    }

                    // Matches are joined with single newlines: texts "A" and "B" give "A\nB".
                    if (!string.IsNullOrEmpty(SpecificMessage))
                    {
                        SpecificMessage += "\n";
                    }
                    SpecificMessage += CurMessageText;
                }
            }

            return SpecificMessage;
        }

        /// <summary>
        /// True when any warning carries the setting-unchanged code. False when WarningMessages is
        /// null.
        /// </summary>
        public static bool IsSettingUnchanged(CimMethodResult MethodResult)
        {
            bool settingUnchanged = false;

            Object[] oWarnings = (Object[])MethodResult.OutParameters["WarningMessages"].Value;

            if (oWarnings == null)
            {
                return false;
            }

            foreach (CimInstance CurMessage in oWarnings)
            {
                string ErrorCode = CurMessage.CimInstanceProperties["ErrorCode"].Value.ToString();
                if (ErrorCode.Equals(Constants.DMIX_MESSAGE_SETTING_UNCHANGED.ToString()))
                {
                    settingUnchanged = true;
                }
            }

            return settingUnchanged;
        }

        /// <summary>
        /// Reports whether debug output should be printed.  Always returns false.
        /// </summary>
        /// <param name="DebugName">Trace tracker name</param>
        /// <param name="DebugValue">Integer returned from setting the reg key</param>
        /// <returns>Boolean whether to print or not</returns>
        public static bool IsDebuggingEnabled(String DebugName, int DebugValue)
        {
            TraceObj trace = new TraceObj();
            return false;
        }

        /// <summary>
        /// Check to determine if the environment has admin privledges.
        /// </summary>
        /// <returns>Boolean value representing whether the environment has admin privledges.</returns>
        public static bool AdminCheck()
        {
            bool AdminRunning = true;

            // Based admin rights check on a thread with the current user's Windows account token.
            WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
            WindowsPrincipal windowsPrincipal = new WindowsPrincipal(windowsIdentity);

            // Tests the current process token. Under UAC a non-elevated token fails the
            // Administrator role check, even for a member of that group.
            if (!windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                return false;
            }

            return AdminRunning;
        }

        #region registryKeys

        /// <summary>
        /// Checks if the PC supports dot net Framework 4.
        /// Looks for the "Release" value under the NDP\v4\Full registry key.
        /// If the value exists it assumes the framework is installed.
        /// </summary>
        /// <returns></returns>
        public static bool SupportsDotNetV4()
        {
            bool bInstalled = false;
            try
            {
                //What i am checking here is that from windows 8 and above a Value by the name Release exists. 
                //if its not present then we have windows 7 or below and bInstalled stays false.
                Object registryValueObject = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null);
                if (registryValueObject != null)
                {
                    bInstalled = true;
                }
            }
            catch { }

            return bInstalled;
        }

        /// <summary>
        /// This function simply returns true or false based on whether the Intel ANS component has been installed on this machine
        /// </summary>
        /// <returns></returns>
        public static bool ANSInstallCheck()
        {
            bool bInstalled = false;
            try
            {
                // Only the value 1 counts. An absent value returns the default 0 and a missing key
                // returns null; both mean not installed.
                object registryValueObject = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Intel\Network_Services\DMIX", "InstalledDMIX_ANS", 0);
                if (registryValueObject != null && registryValueObject.ToString().Equals("1"))
                {
                    bInstalled = true;
                }
            }
            catch { }

            return bInstalled;
        }

        /// <summary>
        /// This function simply returns true or false based on whether the Intel DCB component has been installed on this machine
        /// </summary>
        /// <returns></returns>
        public static bool DCBInstallCheck()
        {
            bool bInstalled = false;
            try
            {
                // Same rule as ANSInstallCheck: only a stored value of 1 counts, and any exception
                // gives false.
                Object registryValueObject = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Intel\Network_Services\DMIX", "InstalledDMIX_DCB", 0);
                if (registryValueObject != null && registryValueObject.ToString().Equals("1"))
                {
                    bInstalled = true;
                }
            }
            catch { }

            return bInstalled;
        }

        /// <summary>
        /// This function simply returns true or false based on whether the Intel FCoE component has been installed on this machine
        /// </summary>
        /// <returns></returns>
        public static bool FCoEInstallCheck()
        {
            bool bInstalled = false;
            try
            {
                // Same rule as ANSInstallCheck: only a stored value of 1 counts, and any exception
                // gives false.
                object registryValueObject = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Intel\Network_Services\DMIX", "InstalledDMIX_FCOE", 0);
                if (registryValueObject != null && registryValueObject.ToString().Equals("1"))
                {
                    bInstalled = true;
                }
            }
            catch { }

            return bInstalled;
        }

        /// <summary>
        /// This function simply returns true or false whether the registry key for HideIdentifyAdapter
        /// exists.
        /// </summary>
        /// <returns></returns>
        public static bool HideIdentifyAdapterCheck()
        {
            bool bInstalled = false;
            try
            {
                // Same rule as ANSInstallCheck: only a stored value of 1 counts, and any exception
                // gives false.
                object registryValueObject = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Intel\Network_Services\DMIX", "HideIdentifyAdapter", 0);
                if (registryValueObject != null && registryValueObject.ToString().Equals("1"))
                {
                    bInstalled = true;
                }
            }
            catch { }

            return bInstalled;
        }

        /// <summary>
        /// Will verify that the number of values passed to bReqValue is mutually exclusive
        /// bReqValue is the "off" default value to check.
        /// </summary>
        /// <param name="bReqValue"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public static bool MutuallyExclusive(bool bReqValue, params object[] items)
        {
            // Passes when at most one item is non-null. When bReqValue is true, at least one item
            // must also be set. (false, null, null) and (false, "a", null) pass. (false, "a", x)
            // and (true, null, null) fail.
            bool bExclusive = true;
            bool bSetFound = false;

            foreach (object item in items)
            {
                if (item != null)
                {
                    if (bSetFound)
                    {
                        bExclusive = false;
                        break;
                    }
                    else
                    {
                        bSetFound = true;    // First setting defined in list
                    }
                }
            }

            if (!bSetFound && bReqValue)
            {
                bExclusive = false;          // Based on preset state variable, no values found.
            }

            return bExclusive;
        }

        /// <summary>
        /// Return back the true ISCSI Initiator registry key by iterating through all subkeys until it is found.
        /// </summary>
        /// <param name="parentKey"></param>
        /// <param name="bWritable"></param>
        /// <returns></returns>
        public static RegistryKey GetIscsiInitiatorKey(RegistryKey parentKey, bool bWritable)
        {
            RegistryKey key = null;

            // Depth-first search for the first subkey named Parameters, at any depth. That key is
            // returned open and the caller must close it. Every other subkey opened on the way is
            // closed. Null when no match exists.
            if (parentKey.SubKeyCount > 0)
            {
                foreach (String keyName in parentKey.GetSubKeyNames())
                {
                    RegistryKey subKey = parentKey.OpenSubKey(keyName, bWritable);

                    if (keyName.Equals("Parameters", StringComparison.OrdinalIgnoreCase)) { return subKey; }

                    key = GetIscsiInitiatorKey(subKey, bWritable);
                    subKey.Close();
                    if (key != null) { return key; }
                }
            }
            return key;
        }

        public static RegistryKey CheckISCSIInitiator(RegistryKey parentKey)
        {
            RegistryKey key = null ;

            // Same depth-first walk, matching a subkey whose MatchingDeviceId equals root\iscsiprt
            // ignoring case. The match is returned open for the caller to close.
            if (parentKey.SubKeyCount > 0)
            {
                foreach (string keyName in parentKey.GetSubKeyNames())
                {
                    RegistryKey subKey = parentKey.OpenSubKey(keyName);
                    Object registryValueObject = subKey.GetValue("MatchingDeviceId");
                    if (registryValueObject != null && registryValueObject.ToString().Equals(@"root\iscsiprt", StringComparison.OrdinalIgnoreCase)) { return subKey; }

                    key = CheckISCSIInitiator(subKey);
                    subKey.Close();
                    if (key != null) { return key; }
                }
            }

            return key;
        }

        public static bool isTheiSCSIOS()
        {
            bool bIsTheiSCSIOS = false;

            // True only on a non-IA64 server OS as classified by GetOSVersion, which queries WMI
            // on each call.
            if (!Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").Equals("IA64") && IsServerOS())
            {
                bIsTheiSCSIOS = true;
            }

            return bIsTheiSCSIOS;
        }
        #endregion

        #region Automation
        //////////////////////////////////////////////////////////////////////////////
        //*++
        //
        // IsLowPower()
        //
        // Description: The function simply returns true or false based on whether the
        // low power state setting of the adapter is enabled.
        //
        // Arguments:
        // ParentID, IntelNetQueryObject
        //
        // Return
        // True/False
        //
        //--*
        //////////////////////////////////////////////////////////////////////////////
        public static bool IsLowPower(string ParentID, IntelNetWMIQuery IntelNetQueryObject)
        {
            try
            {
                // Builds an instance holding only the key properties Caption, ParentId and
                // ParentType, so GetUpdatedObject can fetch the live setting. A CurrentValue of
                // "1" means low power is on. Any failure yields false.
                CimInstance adapterSetting = new CimInstance("IANet_AdapterSettingEnum", @"root\intelncs2");
                adapterSetting.CimInstanceProperties.Add(CimProperty.Create("Caption", "LowPowerState", CimFlags.Key));
                adapterSetting.CimInstanceProperties.Add(CimProperty.Create("ParentId", ParentID, CimFlags.Key));
                adapterSetting.CimInstanceProperties.Add(CimProperty.Create("ParentType", "NIC", CimFlags.Key));
                adapterSetting = IntelNetQueryObject.GetUpdatedObject(adapterSetting);

                if ((adapterSetting != null) && (adapterSetting.CimInstanceProperties["CurrentValue"].Value.ToString() == "1"))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }


        //////////////////////////////////////////////////////////////////////////////
        //*++
        //
        // IsDeviceOnlySupportsNativeDcb()
        //
        // Description: The function simply returns true or false based on whether the
        // nic only supports RTS DCB.
        //
        // Arguments:
        // ParentID, IntelNetQueryObject
        //
        // Return
        // True/False
        //
        //--*
        //////////////////////////////////////////////////////////////////////////////
        public static bool IsDeviceOnlySupportsNativeDcb(string ParentID, IntelNetWMIQuery IntelNetQueryObject)
        {
            // Let's not crash and burn if unable to obtain the setting.  
            try
            {
                // Same key-only lookup as IsLowPower, for a different caption.
                CimInstance adapterSetting = new CimInstance("IANet_AdapterSettingEnum", @"root\intelncs2");
                adapterSetting.CimInstanceProperties.Add(CimProperty.Create("Caption", "IsDeviceOnlySupportingNativeDcb", CimFlags.Key));
                adapterSetting.CimInstanceProperties.Add(CimProperty.Create("ParentId", ParentID, CimFlags.Key));
                adapterSetting.CimInstanceProperties.Add(CimProperty.Create("ParentType", "NIC", CimFlags.Key));
                adapterSetting = IntelNetQueryObject.GetUpdatedObject(adapterSetting);

                if ((adapterSetting != null) && (adapterSetting.CimInstanceProperties["CurrentValue"].Value.ToString() == "1"))
                {
                    return true;
                }
            }
            catch 
            {
                TraceObj trace = new TraceObj();
                trace.Error("Failed to get IsDeviceOnlySupportingNativeDcb");
            }
            finally
            {
                // CleanUp runs on the caller's query object on every path, including success.
                IntelNetQueryObject.CleanUp();
            }

            return false;
        }

        public enum OSVersion
        {
            Uknown      = 0,
            Win7        = 1,
            Win2k8r2    = 2,
            Win8        = 3,
            Win2k12     = 4,
            Win8_1      = 5,
            Win2k12r2   = 6,
            Win10       = 7,
            Win2k16     = 8,
        };
        /// <summary>
        /// Classifies the OS from the major and minor parts of Version plus ProductType. "6.1.7601"
        /// on a workstation gives Win7, "6.3.9600" on a server gives Win2k12r2, and any "10.x"
        /// server gives Win2k16. Unlisted versions give Uknown. An empty query result makes First
        /// return null, and the property read below then throws.
        /// </summary>
        public static OSVersion GetOSVersion()
        {
            OSVersion retVal;

            IntelNetWMIQuery IntelNetQueryObject = new IntelNetWMIQuery(@"root\CIMV2");
            CimInstance Win32_OperatingSystemObject = First<CimInstance>(
                IntelNetQueryObject.WQLSelectQuery("Win32_OperatingSystem", null, -1));
            string[] Version = ((string)(Win32_OperatingSystemObject.CimInstanceProperties["Version"].Value)).Split('.');

            // ProductType 1 is a workstation; anything else is treated as server.
            bool bIsServer = true;
            // The unboxing cast requires ProductType to be boxed as uint; any other numeric type
            // throws InvalidCastException.
            if ((uint)(Win32_OperatingSystemObject.CimInstanceProperties["ProductType"].Value) == 1u)
            {
                bIsServer = false;
            }

            switch (Version[0])
            {
                case "10":
                    if (bIsServer)
                    {
                        retVal = OSVersion.Win2k16;
                    }
                    else
                    {
                        retVal = OSVersion.Win10;
                    }
                    break;
                case "6":
                    switch (Version[1])
                    {
                        case "1":
                            if (bIsServer)
                            {
                                retVal = OSVersion.Win2k8r2;
                            }
                            else
                            {
                                retVal = OSVersion.Win7;
                            }
                            break;
                        case "2":
                            if (bIsServer)
                            {
                                retVal = OSVersion.Win2k12;
                            }
                            else
                            {
                                retVal = OSVersion.Win8;
                            }
                            break;
                        case "3":
                            if (bIsServer)
                            {
                                retVal = OSVersion.Win2k12r2;
                            }
                            else
                            {
                                retVal = OSVersion.Win8_1;
                            }
                            break;
                        default:
                            retVal = OSVersion.Uknown;
                            break;
                    }
                    break;
                default:
                    retVal = OSVersion.Uknown;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Returns a boolean indicating whether or not the current OS is server class or not.
        /// </summary>
        /// <returns></returns>
        private static bool IsServerOS()
        {
            // Win7, Win8, Win8_1, Win10 and Uknown all return false.
            switch (CommonCode.GetOSVersion())
            {
                case OSVersion.Win2k8r2:
                case OSVersion.Win2k12:
                case OSVersion.Win2k12r2:
                case OSVersion.Win2k16:
                    {
                        return true;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Convert from CimInstance filter, ie StandardServer to its associated ePERFORMANCE_PROFILE Id in the SDK, ie PROFILE_STD_SERVER.
        /// </summary>
        /// <param name="iProfileFilter">Performance profile filter.</param>
        /// <returns></returns>
        public static uint GetProfileId(int iProfileFilter)
        {
            uint iProfileID = 0;

            // An unmatched filter returns 0.
            if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StandardServer))
                iProfileID = Convert.ToUInt32(ePERFORMANCE_PROFILE.PROFILE_STD_SERVER);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.WebServer))
                iProfileID = Convert.ToUInt32(ePERFORMANCE_PROFILE.PROFILE_WEB_SERVER);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StorageServer))
                iProfileID = Convert.ToUInt32(ePERFORMANCE_PROFILE.PROFILE_STORAGE);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.VirtualizationServer))
                iProfileID = Convert.ToUInt32(ePERFORMANCE_PROFILE.PROFILE_HYPERV);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.LowLatency))
                iProfileID = Convert.ToUInt32(ePERFORMANCE_PROFILE.PROFILE_LOWLATENCY);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StorageVirtualizationServer))
                iProfileID = Convert.ToUInt32(ePERFORMANCE_PROFILE.PROFILE_STORAGE_VIRTUALIZATION);

            return iProfileID;
        }

        /// <summary>
        /// Convert from SDK Id (ePERFORMANCE_PROFILE.PROFILE_STD_SERVER) to CimInstance Filter (perfProfileFilter.StandardServer).
        /// </summary>
        /// <param name="iProfileID">Performance profile ID</param>
        /// <returns></returns>
        public static int GetProfileFilterId(int iProfileID)
        {
            // An unmatched ID returns -1. For the six listed profiles this mapping is the inverse
            // of GetProfileId.
            int iProfileFilter = -1;

            if (iProfileID == Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STD_SERVER))
            {
                iProfileFilter = Convert.ToInt32(perfProfileFilter.StandardServer);
            }
            else if (iProfileID == Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_WEB_SERVER))
            {
                iProfileFilter = Convert.ToInt32(perfProfileFilter.WebServer);
            }
            else if (iProfileID == Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STORAGE))
            {
                iProfileFilter = Convert.ToInt32(perfProfileFilter.StorageServer);
            }
            else if (iProfileID == Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_HYPERV))
            {
                iProfileFilter = Convert.ToInt32(perfProfileFilter.VirtualizationServer);
            }
            else if (iProfileID == Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_LOWLATENCY))
            {
                iProfileFilter = Convert.ToInt32(perfProfileFilter.LowLatency);
            }
            else if (iProfileID == Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STORAGE_VIRTUALIZATION))
            {
                iProfileFilter = Convert.ToInt32(perfProfileFilter.StorageVirtualizationServer);
            }

            return iProfileFilter;
        }

        public static bool IsCapabilityPresent(CimInstance ciAdapter, int iCapability)
        {
            if (ciAdapter != null)
            {
                // Capabilities must hold a ushort[]; a null value makes the List constructor throw
                // ArgumentNullException. iCapability is truncated to ushort before the search.
                List<ushort> capabilities = new List<ushort>((ushort[])ciAdapter.CimInstanceProperties["Capabilities"].Value);
                return capabilities.Contains((ushort)iCapability);
            }
            else
                return false;
        }

        public static bool IsDisabled(CimInstance ciAdapter)
        {
            if (ciAdapter != null)
            {
                // A DeviceStatus of "0" is read as disabled. A null adapter counts as not
                // disabled.
                if (ciAdapter.CimInstanceProperties["DeviceStatus"].Value.ToString() == "0")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                return false;
        }

        public static void CheckForRecoveryMode(IntelNetWMIQuery IntelNetQueryObject, List<Object> ErrorObjects, List<CimInstance> AdapterList)
        {
            try
            {
                CimInstance NetService = First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null, -1));
                for (int i = 0; i < AdapterList.Count; i++)
                {
                    CimInstance Adapter = AdapterList[i];
                    // A failure for one adapter is swallowed and that adapter stays in the list. A
                    // failure fetching the net service leaves the whole list untouched.
                    try
                    {
                        CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
                        methodParams.Add(CimMethodParameter.Create("Adapter", Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), CimFlags.In));
                        CimMethodResult GetAdapterStateResult = IntelNetQueryObject.InvokeMethod(NetService, "GetAdapterState", methodParams, -1);
                        long state = (long)GetAdapterStateResult.OutParameters["State"].Value;
                        // Matches only when the whole state equals the recovery value.
                        // GetAdapterStateBitmask results are instead tested bit by bit by callers.
                        if (state == Constants.NCS_ADAPTER_STATE_RECOVERY_MODE)
                        {
                            ErrorObjects.Add(Adapter);
                            // Removing an item shifts later items down one index, so --i makes the
                            // loop test the same index again and no adapter is skipped. With [A,
                            // B, C] and A in recovery, A is removed, B moves to index 0, and i
                            // returns to 0 to test B.
                            AdapterList.Remove(Adapter);
                            --i;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Any failure yields 0, so callers see no state bits set rather than an error.
        /// </summary>
        public static long GetAdapterStateBitmask(IntelNetWMIQuery IntelNetQueryObject, CimInstance Adapter)
        {
            long state = 0;
            try
            {
                CimInstance NetService = First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null, -1));
                CimMethodParametersCollection methodParams = new CimMethodParametersCollection();
                methodParams.Add(CimMethodParameter.Create("Adapter", Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), CimFlags.In));
                CimMethodResult GetAdapterStateBitmaskResult = IntelNetQueryObject.InvokeMethod(NetService, "GetAdapterStateBitmask", methodParams, -1);
                state = (long)GetAdapterStateBitmaskResult.OutParameters["State"].Value;
            }
            catch { }

            return state;
        }

        public static void RestartMachine()
        {
            NativeAPIs.RebootComputer();
        }

        public static void ModifySetting(CimInstance Setting, object oNewSettingValue, bool IsTeam, bool bSetCurrentValue = true)
        {
            Type type = null;
            if (oNewSettingValue != null)
            {
                type = oNewSettingValue.GetType();
            }

            // Team settings are matched against the team multi-string class instead of the adapter
            // one.
            String MultiStringClass = "IANet_AdapterSettingMultiString";
            if (IsTeam) { MultiStringClass = "IANet_TeamSettingMultiString"; }

            // When bSetCurrentValue is false, DisplayValue is written instead. For multi-string
            // settings the current value lives in CurrentValues rather than CurrentValue.
            if (bSetCurrentValue)
            {
                // Change the current value
                string CurrentDisplayValueString = "CurrentValue";
                if (ValidateClass(Setting, MultiStringClass))
                {
                    CurrentDisplayValueString = "CurrentValues";
                    // Multi-string properties hold arrays, so a single string, int or double is
                    // wrapped in a one-element array. Other types, including arrays and null, are
                    // stored as given.
                    if ((type != null) && (type.Equals(typeof(string)) || type.Equals(typeof(int)) || type.Equals(typeof(System.Double))))
                    {
                        object[] newValues = { oNewSettingValue };
                        Setting.CimInstanceProperties[CurrentDisplayValueString].Value = newValues;   // Note, MultiStrings are actually arrays
                    }
                    else
                    {
                        Setting.CimInstanceProperties[CurrentDisplayValueString].Value = oNewSettingValue;
                    }
                }
                else
                {
                    Setting.CimInstanceProperties[CurrentDisplayValueString].Value = oNewSettingValue;
                }
            }
            else
            {
                // Modify the display value that will be used next time we call ApplyAt
                if (ValidateClass(Setting, MultiStringClass))
                {
                    // Same wrapping rule as for the current value: single string, int or double
                    // values become one-element arrays.
                    if ((type != null) && (type.Equals(typeof(string)) || type.Equals(typeof(int)) || type.Equals(typeof(System.Double))))
                    {
                        object[] newValues = { oNewSettingValue };
                        Setting.CimInstanceProperties["DisplayValue"].Value = newValues;   // Note, MultiStrings are actually arrays
                    }
                    else
                    {
                        Setting.CimInstanceProperties["DisplayValue"].Value = oNewSettingValue;
                    }
                }
                else
                {
                    Setting.CimInstanceProperties["DisplayValue"].Value = oNewSettingValue;
                }
            }
        }
        #endregion
    }
}
