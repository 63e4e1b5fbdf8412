/*
 * Shared static helpers for the Intel network cmdlets. They filter, sort and class-check
 * CimInstance arrays from WMI queries, read the WarningMessages out-parameter of provider method
 * calls, check the registry for required components, enforce parameter exclusivity, detect the OS
 * and check per-adapter state. Get-IntelNetFcoeSetting calls AdminCheck and FCoEInstallCheck in
 * BeginProcessing, MutuallyExclusive while validating parameters, then IsCapabilityPresent for
 * each adapter. Each CimMethodResult helper reads the WarningMessages array on its own, so they
 * can be called in any order on one result. OS detection runs a new WMI query on every call, and
 * isTheiSCSIOS reaches it through IsServerOS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Win32;
using Microsoft.Management.Infrastructure;


namespace Intel.PowerShell.Network
{
    public class CommonCode
    {
        /// <summary>
        /// FCoE has the same value, 66, as IANet_Capability.FCoE and IaCaps2.FIP below, so any of
        /// the three gives the same result when passed to IsCapabilityPresent.
        /// </summary>
        public enum IntelNetAdapterCapability
        {
            FCoE = 66                   // SUPPORTS_FCOE
        }

        #region Filtering_Methods
        // this methos applies a filter to a CimInstance based on its properties
        public static CimInstance[] GetObjectsByPropertyNameAndValue(CimInstance[] Source, string Name, string Value)
        {
            // Matches by comparing the property's string form to Value ignoring case, so Value
            // "TRUE" matches a Boolean property that prints as "True". Source order is kept, and
            // an empty Source gives an empty array.
            List<CimInstance> filteredInstances = new List<CimInstance>();

            foreach (CimInstance obj in Source)
            {
                if (string.Compare(obj.CimInstanceProperties[Name].Value.ToString(), Value, true) == 0)
                {
                    filteredInstances.Add(obj);
                }
            }

            return filteredInstances.ToArray();
        }

        // the following is a helper method which sorts the elements based on a given property
        public static CimInstance[] Sort(CimInstance[] Source, string Property)
        {
            // SortedList orders by the property's string form with the default string comparer, so
            // numbers sort as text ("10" before "9"). Two instances with the same value make Add
            // throw ArgumentException.
            SortedList<string, CimInstance> Sorted = new SortedList<string, CimInstance>();

            string propertyName;

            foreach (CimInstance obj in Source)
            {
                propertyName = obj.CimInstanceProperties[Property].Value.ToString();

                Sorted.Add(propertyName, obj);
            }

            // The array is sized from the key count, which equals the number of instances added
            // because keys are unique.
            CimInstance[] OrderedDevices = new CimInstance[Sorted.Keys.Count];

            Sorted.Values.CopyTo(OrderedDevices, 0);

            return OrderedDevices;
        }

        // this guy gets the first element of a generic collection
        public static T First<T>(IEnumerable<T> items)
        {
            // Returns at the first MoveNext that succeeds, so at most one element is read. An
            // empty sequence gives default(T), which is null for CimInstance and lets IsLowPower
            // test for no result.
            IEnumerator<T> iEnumerator = items.GetEnumerator();

            while (iEnumerator.MoveNext())
            {
                return iEnumerator.Current;
            }
            return default(T);
        }
         #endregion

        #region Class_Verification_Methods
        // confirms whether the object is of the expected class (case insensitive)
        public static bool ValidateClass(CimInstance obj, string ClassName)
        {
            // Only the instance's own class name is compared, ignoring case, so a derived class
            // does not match its base class name.
            if (obj.CimSystemProperties.ClassName.Equals(ClassName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        // confirms whether the object is of the expected superclass (case insensitive)
        public static bool ValidateSuperClass(CimInstance obj, string SuperClassName)
        {
            // Only the direct parent class is checked, one level up, not classes further up the
            // hierarchy.
            if (obj.CimClass.CimSuperClassName.Equals(SuperClassName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
        #endregion
        // checks whether the list is null or empty
        public static bool ListIsNullOrEmpty<T>(IEnumerable<T> List)
        {
            // Reads at most one element, so lazy sequences are not fully enumerated. Null and a
            // sequence with no elements both give true.
            bool ItsNullOrEmpty = false;

            if (List != null)
            {
                IEnumerator<T> iEnumerator = List.GetEnumerator();

                if (!iEnumerator.MoveNext())
                {
                    ItsNullOrEmpty = true;
                }
            }
            else
            {
                ItsNullOrEmpty = true;
            }

            return ItsNullOrEmpty;
        }

        #region CimMethodResult_Methods
        /// <summary>
        /// Returns the first warning message whose MessageAction is ActionMessageType.Stop,
        /// compared as the string "1". Returns null when there are no warning messages or none asks
        /// to stop.
        /// </summary>
        public static CimInstance GetStopMessage(CimMethodResult MethodResult)
        {
            CimInstance returnStopMessage = null;

            // WarningMessages can be null when the provider sent none, and each helper in this
            // region guards against that before casting.
            Object ObjWarningMessages = MethodResult.OutParameters["WarningMessages"].Value;

            if (ObjWarningMessages != null)
            {
                CimInstance[] WarningMessages = (CimInstance[])ObjWarningMessages;

                foreach (CimInstance obj in WarningMessages)
                {
                    if (obj.CimInstanceProperties["MessageAction"].Value.ToString().Equals(((int)ActionMessageType.Stop).ToString())) // if we find a message that matches the pattern...
                    {
                        returnStopMessage = obj; // then transfer the CimInstance to our buffer
                        break;
                    }
                }
            }

            return returnStopMessage;
        }

        // takes the warningmessages from cmMethodResult and turns them into strings to be displayed as warnings inthe cmdlets
        public static string GetWarningMessage(CimMethodResult MethodResult, Cmdlet cmdlet)
        {
            // Builds one string from the messages whose ErrorCode is one of four accepted values,
            // keeping only the first part of each text and joining parts with a newline. It stays
            // null when nothing matches.
            string totalWarningMessage = null;

            Object ObjWarningMessages = MethodResult.OutParameters["WarningMessages"].Value;

            if (ObjWarningMessages != null)
            {
                CimInstance[] WarningMessages = (CimInstance[])ObjWarningMessages;
                int messageCount = 0;

                foreach (CimInstance obj in WarningMessages)
                {
                    string ErrorCode = obj.CimInstanceProperties["ErrorCode"].Value.ToString();

                    // ErrorCode is compared in its decimal string form, so each enum value is cast
                    // to int and printed the same way before comparing.
                    if ((ErrorCode.Equals("872415240")) ||
                        (ErrorCode.Equals(((int)InstanCodes.RebootRequired).ToString())) ||
                        (ErrorCode.Equals(((int)InstanCodes.PortsRestarting).ToString())) ||
                        (ErrorCode.Equals(((int)InstanCodes.ChangesPreserved).ToString())))
                    {
                        Object messageText = obj.CimInstanceProperties["MessageText"].Value;

                        if (messageText == null)
                        {
                            continue;
                        }
                        string individualWarningMessage = messageText.ToString();

                        // index of the newline for the description
                        int descriptionIndex = individualWarningMessage.IndexOf("\n\n");

                        // For these two codes the cut point is instead the first occurrence of
                        // "Do" anywhere in the text, which drops the trailing question.
                        if (ErrorCode.Equals(((int)InstanCodes.ChangesPreserved).ToString()) ||
                            ErrorCode.Equals(((int)InstanCodes.PortsRestarting).ToString()))
                            descriptionIndex = individualWarningMessage.IndexOf("Do"); // workaround for ForceMode error messages formatting

                        if (descriptionIndex != -1)
                        {
                            individualWarningMessage = individualWarningMessage.Remove(descriptionIndex, individualWarningMessage.Length - descriptionIndex);
                        }

                        // The separator is added only after a message has already been kept, so
                        // there is no leading newline. Two kept messages A and B give "A\nB".
                        if (!string.IsNullOrEmpty(totalWarningMessage))
                        {
                            totalWarningMessage += "\n";
                        }

                        totalWarningMessage += individualWarningMessage;
                    }
                }
            }

            return totalWarningMessage;
        }

        /// <summary>
        /// Returns true if any warning message carries the SettingUnchanged code, even when other
        /// codes are present too. No messages gives false.
        /// </summary>
        public static bool IsSettingUnchanged(CimMethodResult MethodResult)
        {
            bool isUnchanged = false;

            Object ObjWarningMessages = MethodResult.OutParameters["WarningMessages"].Value;

            if (ObjWarningMessages != null)
            {
                CimInstance[] WarningMessages = (CimInstance[])ObjWarningMessages;

                // go through the list of warning messages looking for if the only error we got was 'Setting Unchanged'
                foreach (CimInstance obj in WarningMessages)
                {
                    if (obj.CimInstanceProperties["ErrorCode"].Value.ToString().Equals(((int)InstanCodes.SettingUnchanged).ToString()))
                    {
                        isUnchanged = true;
                    }
                }
            }

            return isUnchanged;
        }

        /// <summary>
        /// Writes every non-null MessageText as a PowerShell warning, whatever its ErrorCode.
        /// Unlike GetWarningMessage, it does not filter by code or trim the text.
        /// </summary>
        public static void GetInformativeMessages(CimMethodResult MethodResult, Cmdlet cmdlet)
        {
            Object ObjWarningMessages = MethodResult.OutParameters["WarningMessages"].Value;

            if (ObjWarningMessages != null)
            {
                CimInstance[] WarningMessages = (CimInstance[])ObjWarningMessages;

                foreach (CimInstance obj in WarningMessages)
                {
                    Object messageText = obj.CimInstanceProperties["MessageText"].Value;
                    if (messageText != null)
                        cmdlet.WriteWarning(messageText.ToString());
                }
            }
        }
        #endregion CimMethodResult_Methods

        #region Requirement_Check_Methods
        /// <summary>
        /// Uknown is the first member and so the default value. GetOSVersion starts from it and
        /// falls back to it for any version it does not map.
        /// </summary>
        public enum OSVersion { Uknown, Win7, Win2k8r2, Win8, Win2k12, Win8_1, Win2k12r2, Win10, Win2k16 };

        // Admin Check for Vista and greater
        public static void AdminCheck()
        {
            // The admin check runs only when the .NET 4 registry value is present; otherwise the
            // method returns without checking anything.
            if (CommonCode.SupportsDotNetV4())
            {
                NetCoreUnsupportedCalls.AdminCheck();
            }
        }

        // checks to see if this machine is running .NET 4.0 or greater
        public static bool SupportsDotNetV4()
        {
            bool returnbool = false;
            try
            {
                // Registry.GetValue returns null both when the key is missing and, with null as
                // the default, when the Release value is missing, so either case gives false. Any
                // exception while reading is swallowed and also gives false.
                Object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release", null);
                if (value != null)
                {
                    returnbool = true;
                }
            }
            catch
            {
            }

            return returnbool;
        }

        public static void ANSInstallCheck()
        {
            bool InstalledANS = false;

            try
            {
                // The default 0 makes a missing value fail the "1" test. A missing key makes
                // GetValue return null, so ToString throws, the catch swallows it and the flag
                // stays false. Every failure path therefore ends in the same exception below.
                Object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Intel\\Network_Services\\DMIX", "InstalledDMIX_ANS", 0);

                if (value.ToString().Equals("1"))
                {
                    InstalledANS = true;
                }
            }
            catch
            {
            }


            if (!InstalledANS)
            {
                throw new Exception(OutputMessages.ANSRequired);
            }
        }

        /// <summary>
        /// Follows the same pattern as ANSInstallCheck, with the DCB registry value and the DCB
        /// message.
        /// </summary>
        public static void DCBInstallCheck()
        {
            bool InstalledDCB = false;

            try
            {
                Object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Intel\\Network_Services\\DMIX", "InstalledDMIX_DCB", 0);

                if (value.ToString().Equals("1"))
                {
                    InstalledDCB = true;
                }
            }
            catch
            {
            }


            if (!InstalledDCB)
            {
                throw new Exception(OutputMessages.DCBRequired);
            }
        }

        /// <summary>
        /// Follows the same pattern as ANSInstallCheck, with the FCoE registry value and the FCoE
        /// message.
        /// </summary>
        public static void FCoEInstallCheck()
        {
            bool InstalledFCoE = false;

            try
            {
                Object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Intel\\Network_Services\\DMIX", "InstalledDMIX_FCOE", 0);

                if (value.ToString().Equals("1"))
                {
                    InstalledFCoE = true;
                }
            }
            catch
            {
            }


            if (!InstalledFCoE)
            {
                throw new Exception(OutputMessages.FCoERequired);
            }
        }
        #endregion

        #region Parameter_Checking_Methods
        // brute force routine to check that at most one of the items is set (and one is set if required)
        public static bool MutuallyExclusive(bool bReqValue, params object[] items)
        {
            // Worked examples: (false, null, x) gives true; (false, x, y) gives false at the
            // second non-null item; (true, null, null) gives false; no items with bReqValue false
            // gives true.
            bool bOnlyOne = true;
            bool bFound = false;

            // Only null counts as unset, so an empty array or empty string passed as an item
            // counts as set. The loop stops at the second set item.
            foreach (object item in items)
            {
                if (item != null)
                {
                    if (bFound)
                    {
                        bOnlyOne = false;
                        break;
                    }
                    bFound = true;
                }
            }

            if (!bFound && bReqValue)
            {
                bOnlyOne = false;
            }

            return bOnlyOne;
        }
        #endregion

        #region Driver_Helpers
        // this part is for the ISCSI software feature check
        public static RegistryKey GetIscsiInitiatorKey(RegistryKey parentKey, bool bWritable)
        {
            // Depth-first search below parentKey for the first subkey named "Parameters", ignoring
            // case. That key is returned still open, so the caller owns it and must close it.
            // Every other subkey is closed after its branch has been searched.
            RegistryKey childKey = null;
            if (parentKey.SubKeyCount > 0)
            {
                string[] Subkeys = parentKey.GetSubKeyNames();
                foreach (string keyName in Subkeys)
                {
                    RegistryKey subKey = parentKey.OpenSubKey(keyName, bWritable);
                    if (keyName.Equals("Parameters", System.StringComparison.OrdinalIgnoreCase))
                        return subKey;
                    else
                    {
                        childKey = GetIscsiInitiatorKey(subKey, bWritable);
                        subKey.Close();
                        if (childKey != null)
                            return childKey;
                    }
                }
            }
            return childKey;

        }

        public static RegistryKey CheckISCSIInitiator(RegistryKey parentKey)
        {
            // Uses the same depth-first walk as GetIscsiInitiatorKey, but the match is a subkey
            // whose MatchingDeviceId value equals root\iscsiprt, ignoring case. The matching key
            // is returned open, and non-matching keys are closed after their branch is searched.
            RegistryKey childKey = null;
            if (parentKey.SubKeyCount > 0)
            {
                string[] Subkeys = parentKey.GetSubKeyNames();
                foreach (string keyName in Subkeys)
                {
                    RegistryKey subKey = parentKey.OpenSubKey(keyName);
                    Object id = subKey.GetValue("MatchingDeviceId");
                    if ((id != null) && id.ToString().Equals("root\\iscsiprt", StringComparison.OrdinalIgnoreCase))
                        return subKey;
                    else
                    {
                        childKey = CheckISCSIInitiator(subKey);
                        subKey.Close();
                        if (childKey != null)
                            return childKey;
                    }
                }
            }
            return childKey;
        }

        // check if we are in an iSCSI appropriate OS
        public static bool isTheiSCSIOS()
        {
            // The && short-circuits, so on IA64 neither IsServerOS nor its WMI query runs.
            bool TheiSCSIOS = false;

            // IA64 is excluded, otherwise a server OS has to be running
            if ((!Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").Equals("IA64"))
                &&
                IsServerOS())
            {
                TheiSCSIOS = true;
            }

            return TheiSCSIOS;
        }

        // helper method to decide if we are in a LowPowerMode
        public static bool IsLowPower(string ParentID, IntelNetWMIQuery IntelNetQueryObject)
        {
            try
            {
                // Selects the IANet_AdapterSetting whose ParentId is the adapter's ID and whose
                // Caption is LowPowerState. The arrays pair by position into two equality
                // conditions joined by one AND.
                IntelNetWMIQuery.WhereObject newWhereObject = new IntelNetWMIQuery.WhereObject()
                {
                    WhereProp = new[] { "ParentId", "Caption" },
                    WhereValue = new[] { ParentID, "LowPowerState" },
                    WhereOp = new[] { "=", "=" },
                    WhereComboOp = new[] { "AND" }
                };

                CimInstance retrievedAdapterSetting = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", IntelNetQueryObject.WQLWhereFormat(newWhereObject)));

                // Only a CurrentValue whose string form is exactly "1" means low power. No
                // matching setting makes First return null, which gives false.
                if ((retrievedAdapterSetting != null) &&
                    (retrievedAdapterSetting.CimInstanceProperties["CurrentValue"].Value.ToString() == "1"))
                {
                    return true;
                }
            }
            catch { } // only reason this would ever error is because it doesn't necessarily apply to that OS

            return false;
        }

        // get the current OS version
        public static OSVersion GetOSVersion()
        {
            OSVersion returnVersion = OSVersion.Uknown;
            // Each call opens a new query object on root\CIMV2 and reads the first
            // Win32_OperatingSystem instance.
            IntelNetWMIQuery IntelNetWMIQueryObject = new IntelNetWMIQuery("root\\CIMV2");
            CimInstance OSinfo = CommonCode.First(IntelNetWMIQueryObject.WQLSelectQuery("Win32_OperatingSystem", null, -1));

            // Version is a dotted string, and only its first two parts are used. Example:
            // "6.3.9600" maps to Win8_1 on a workstation and Win2k12r2 on a server; "10.0.x" maps
            // to Win10 or Win2k16.
            string OSversion = (string)OSinfo.CimInstanceProperties["Version"].Value;

            string[] splitVersion = OSversion.Split('.');

            bool bIsServerOS = false;

            // ProductType 1 means a workstation in Win32_OperatingSystem. Any other value, such as
            // a domain controller or server, is treated as a server OS.
            if ((uint)OSinfo.CimInstanceProperties["ProductType"].Value != 1)
            {
                bIsServerOS = true;
            }

            switch (splitVersion[0])
            {
                case "10":
                    if (!bIsServerOS)
                    {
                        returnVersion = OSVersion.Win10;
                    }
                    else
                    {
                        returnVersion = OSVersion.Win2k16;
                    }
                    break;

                case "6":
                    // Major version 6 is split by minor versions 1 to 3; any other minor version
                    // gives Uknown.
                    switch (splitVersion[1])
                    {
                        case "1":
                            if (!bIsServerOS)
                            {
                                returnVersion = OSVersion.Win7;
                            }
                            else
                            {
                                returnVersion = OSVersion.Win2k8r2;
                            }
                            break;
                        case "2":
                            if (!bIsServerOS)
                            {
                                returnVersion = OSVersion.Win8;
                            }
                            else
                            {
                                returnVersion = OSVersion.Win2k12;
                            }
                            break;

                        case "3":
                            if (!bIsServerOS)
                            {
                                returnVersion = OSVersion.Win8_1;
                            }
                            else
                            {
                                returnVersion = OSVersion.Win2k12r2;
                            }
                            break;
                        default:
                            returnVersion = OSVersion.Uknown;
                            break;
                    }
                    break;
                default:
                    returnVersion = OSVersion.Uknown;
                    break;
            }

            return returnVersion;
        }

        private static bool IsServerOS()
        {
            // Only the four server enum values count as a server. Client versions and Uknown give
            // false, including any version GetOSVersion cannot map.
            switch (CommonCode.GetOSVersion())
            {
                case OSVersion.Win2k8r2:
                    return true;

                case OSVersion.Win2k12:
                    return true;

                case OSVersion.Win2k12r2:
                    return true;

                case OSVersion.Win2k16:
                    return true;

                default:
                    return false;
            }
        }

        // gets the ID for the profile we want based on the filter
        public static int GetProfileId(int iProfileFilter)
        {
            // Translates a perfProfileFilter value into the matching ePERFORMANCE_PROFILE value by
            // comparing their int forms. A filter matching none of the six gives 0.
            int iProfileId = 0;

            if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StandardServer))
                iProfileId = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STD_SERVER);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.WebServer))
                iProfileId = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_WEB_SERVER);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StorageServer))
                iProfileId = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STORAGE);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.VirtualizationServer))
                iProfileId = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_HYPERV);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.LowLatency))
                iProfileId = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_LOWLATENCY);
            else if (iProfileFilter == Convert.ToInt32(perfProfileFilter.StorageVirtualizationServer))
                iProfileId = Convert.ToInt32(ePERFORMANCE_PROFILE.PROFILE_STORAGE_VIRTUALIZATION);

            return iProfileId;
        }
        #endregion

        #region Intel_Net_Helpers
        public static bool IsCapabilityPresent(CimInstance ciAdapter, int iCapability)
        {
            // Capabilities must hold a UInt16 array, and the capability number is cast to UInt16
            // before the lookup. Example: IaCaps2.FIP passes 66 and is found when 66 is in the
            // adapter's list.
            List<UInt16> capabilities = new List<UInt16>((UInt16[])ciAdapter.CimInstanceProperties["Capabilities"].Value);

            return capabilities.Contains((UInt16)iCapability);
        }

        public static bool IsDisabled(CimInstance ciAdapter)
        {
            // DeviceStatus is compared as a string with IaDeviceStatus.Disabled printed as an int,
            // so only "0" counts as disabled.
            if (ciAdapter.CimInstanceProperties["DeviceStatus"].Value.ToString() == ((int)IaDeviceStatus.Disabled).ToString())
            {
                return true;
            }

            return false;
        }

        public static void CheckForRecoveryMode(IntelNetWMIQuery IntelNetQueryObject, Cmdlet cmdlet, List<CimInstance> AdapterList)
        {
            try
            {
                // The IANet_NetService instance is fetched once and then used to call
                // GetAdapterState for every adapter. If fetching it throws, the outer catch leaves
                // AdapterList unchanged.
                CimInstance NetServiceObject = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null, -1));

                // AdapterList is the caller's own list and is changed in place, so adapters in
                // recovery are dropped for the rest of the caller's work.
                for (int i = 0; i < AdapterList.Count; i++)
                {
                    CimInstance obj = AdapterList[i];

                    try
                    {
                        // get the state of the adapter
                        CimMethodParametersCollection NA_Parameters = new CimMethodParametersCollection();
                        NA_Parameters.Add(CimMethodParameter.Create("Adapter", obj.CimInstanceProperties["DeviceID"].Value.ToString(), CimFlags.In));
                        CimMethodResult NA_MethodResult = IntelNetQueryObject.InvokeMethod(NetServiceObject, "GetAdapterState", NA_Parameters, -1);

                        // The State out-parameter is unboxed as long. An exception here or in the
                        // call is swallowed by the inner catch, and that adapter stays in the
                        // list.
                        long iStateValue = (long)NA_MethodResult.OutParameters["State"].Value;

                        // if we're in recovery
                        if (iStateValue == (long)IaAdapterStateValue.Recovery)
                        {
                            // WriteError reports the adapter without stopping the cmdlet, so the
                            // remaining adapters are still checked.
                            cmdlet.WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.DeviceInRecoveryMode, obj.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, obj));
                            // and remove it, no point in running a command on something that is not going to accept it.
                            AdapterList.Remove(obj);
                            // Stepping i back keeps the next adapter, which shifts into slot i,
                            // from being skipped. Example: with [A, B, C] and B in recovery at i =
                            // 1, B is removed, i becomes 0, the loop raises it to 1 and C is
                            // checked.
                            i--;
                        }
                    }
                    catch { }
                }
            }
            catch { } // if there is no driver installed it shouldn't really have a problem here
        }
        #endregion
    }

    // Values the provider returns, as Intel/Network/Constants.cs names them
    public enum ActionMessageType
    {
        /// <summary>
        /// GetStopMessage compares this with each message's MessageAction in decimal string form.
        /// </summary>
        Stop = 1                        // DMIX_MESSAGE_STOP
    }

    /// <summary>
    /// GetWarningMessage and IsSettingUnchanged match these codes against each message's ErrorCode
    /// in decimal string form.
    /// </summary>
    public enum InstanCodes
    {
        RebootRequired = 0x34000008,    // DMIX_MESSAGE_REBOOT_GENERIC
        PortsRestarting = 0x310000E0,   // message text ends in a "Do you ..." question
        ChangesPreserved = 0x340000DE,  // message text ends in a "Do you ..." question
        SettingUnchanged = 0x340000B1   // DMIX_MESSAGE_SETTING_UNCHANGED
    }

    public enum IaDeviceStatus
    {
        Disabled = 0
    }

    public enum IaAdapterStateValue
    {
        /// <summary>
        /// CheckForRecoveryMode compares this with the State out-parameter of GetAdapterState after
        /// casting to long.
        /// </summary>
        Recovery = 3                    // NCS_ADAPTER_STATE_RECOVERY_MODE
    }

    public enum IANet_Capability
    {
        /// <summary>
        /// These are capability numbers for IsCapabilityPresent, matched against the adapter's
        /// Capabilities array after a cast to UInt16.
        /// </summary>
        DCB = 65,                       // SUPPORTS_DCB
        FCoE = 66                       // SUPPORTS_FCOE
    }

    public enum IaCaps2
    {
        /// <summary>
        /// The FCoE settings cmdlet checks each adapter for this value and skips adapters that lack
        /// it. It writes an error only when adapters were named through Name or Adapter.
        /// </summary>
        FIP = 66                        // FCoE Initialization Protocol: SUPPORTS_FCOE
    }

    public enum ISExposureLevel
    {
        /// <summary>
        /// The FCoE settings cmdlet queries with ExposeLevel != this value, so settings at this
        /// level are left out of its output.
        /// </summary>
        Minimal = 3                     // HIDDEN_SETTING
    }
}
