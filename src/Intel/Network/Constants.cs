using System;
using System.Linq;

namespace Intel.Network
{
    /// <summary>
    /// Plain numbers and strings kept by hand in step with the provider, driver and registry values
    /// they stand for. Nothing checks them, so a constant can be renamed freely, but a changed
    /// value silently breaks every comparison and every call that sends it.
    /// </summary>
    static class Constants
    {
        //Using defined constants instead of defines in the dll, this hardcoding is causing app restart
        public const int DMIX_MESSAGE_STOP = 1;
        public const int DMIX_MESSAGE_QUESTION = 2;
        public const int DMIX_MESSAGE_INFORMATIONAL = 3;
        public const int DMIX_MESSAGE_REBOOT_GENERIC = 0x34000008;
        public const int DMIX_MESSAGE_REBOOT_SRIOV = 0x340000DF;
        public const int DMIX_MESSAGE_SETTING_UNCHANGED = 0x340000B1;
        public const int DMIX_MESSAGE_PREFERRED_NUMA_NODE_SETTING = 0x340000DE;
        public const int DMIX_MESSAGE_TEAMING_IWARP_NOT_COMPATIBLE = 0x310000E0;
        public const int DMIX_MESSAGE_NETWORK_DIRECT_DISABLED = 0x340000E9;
        public const int DMIX_MESSAGE_SETTING_DUPLICATE_ENTRY = 0x240000F3;
        public const int DMIX_MESSAGE_MAXVF_UPDATED = 0x240000F5;
        public const int DMIX_MESSAGE_RDMA_PERFORMANCE_WARN = 0x240000F6;
        public const int DMIX_MESSAGE_SELECTIVE_SUSPEND_WARN = 0x240000F8;

        //SetFuctionsValidate
        public const int DMIX_DETAILID_NO_DEFAULT = 8;

        //IsSettingSavable and InvalidateSetting
        public const int STATUS_INFO_ENABLED = 3;

        //Product line

        public const int INTEL_ADAPTER = 47;
        /// <summary>
        /// Compared with a setting's ExposeLevel. The team and VLAN setting queries in
        /// IntelNetWMIQuery keep only settings whose ExposeLevel is not this value, so changing it
        /// changes which settings are listed.
        /// </summary>
        public const int HIDDEN_SETTING = 3;

        public const int HW_MISSING = 4;

        //SetFunctions Validate Only Bit
        public const uint SET_IGNORE_WARNINGS = 0x00000002;
        /// <summary>
        /// Zero has no bit set. Sent as SetValuesOnNoError, it asks the provider only to validate,
        /// while SET_IGNORE_WARNINGS (0x2) also applies the value. Because this is zero, a test
        /// such as (flags &amp; VALIDATE_ONLY) is always false, so compare with == instead.
        /// </summary>
        public const uint VALIDATE_ONLY = 0x00000000;

        // Support ID. From NCS2_SupportIDs.H
        public const int SUPPORTS_IDENTIFY_ADAPTER = 41;
        public const int SUPPORTS_DCB = 65; // Support for DCB in ANS.
        public const int SUPPORTS_FCOE = 66; // Support for FCoE in ANS.

        public const int SETTINGS_SPEED_DUPLEX_NPAR_MAX_RULES = 0x340000BF;
        public const int SETTINGS_SPEED_DUPLEX_NPAR_MIN_RULES = 0x340000D2;
        public const int SETTINGS_NPAR_MAX_BW_ADJUSTED = 0x340000C3;


        // iSCSI Statifc
        public const string NCS2_MICROSOFT_SCISI_CONTROLLERS = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E97B-E325-11CE-BFC1-08002BE10318}";
        public const string NCS2_MICROSOFT_ISCSI_PARAMETERS = "Parameters";
        public const string NCS2_MICROSOFT_ISCSI_CRASH_DUMP = "DumpMiniPort";
        public const string NCS2_MICROSOFT_ISCSI_DRIVER_DESC = "MatchingDeviceId";
        public const string NCS2_MICROSOFT_ISCSI_DRIVER_DESC_VALUE = @"root\iscsiprt";
        public const string NCS2_ISCSI_CRASH_DUMP_DRIVER = "iSCSDump.sys";

        //DCB
        public const string DCB_GROUP_ID = "8";
        public const string VIRTUALIZATION_GROUP_ID = "11";

        //iSCSI
        public const string MS_ISCSI_SERVICE_NAME = "MSiSCSI";
        public const int ISCSI_STATUS_PRIMARY = 2;
        public const int ISCSI_STATUS_SECONDARY = 3;


        // ANS Capability
        public const int NCS_ADAPTER_STATE_RECOVERY_MODE = 3;
        /// <summary>
        /// Single-bit masks that can be set together in one state value, so test them with &amp;.
        /// NCS_ADAPTER_STATE_RECOVERY_MODE above is a state number, not a mask, even though its
        /// value 3 equals RECOVERY_MODE_BIT | ROLLBACK_MODE_BIT (0x1 | 0x2).
        /// </summary>
        public const int NCS_ADAPTER_STATE_RECOVERY_MODE_BIT = 0x00000001;
        public const int NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT = 0x00000002;
        public const int NCS_ADAPTER_STATE_SAFE_MODE_BIT = 0x00000004;
       

        // Supports ID for creating a team.
        // Supports ANS teaming per the
        // HKLM\SYSTEM\CurrentControlSet\Control\Class\<class guid>\<device instance>\Ndi\supported\<support id>
        public const int NCS_ADAPTER_CAP_TEAM_SUPPORT = 36;

        // Network diagnostics support
        // HKLM\SYSTEM\CurrentControlSet\Control\Class\<class guid>\<device instance>\Ndi\supported\<support id>
        public const int NCS_ADAPTER_CAP_DIAGNOSTIC_SUPPORT = 43;

        // iSCSI Support.
        public const int NCS_ADAPTER_CAP_ISCSI = 63; // ISCSI Support.

        // DMIX Supports. 
        // HKLM\SYSTEM\CurrentControlSet\Control\Class\<class guid>\<device instance>\Ndi\supported\<support id>
        public const int NCS_ADAPTER_CAP_BASIC_DMIX_SUPPORT = 73; // Basic settings support.
        public const int NCS_ADAPTER_CAP_EXTENDED_DMIX_SUPPORT = 74; // Advanced settings suport.

        // ANS support
        public const int NCS_ADAPTER_CAP_ANS_SUPPORTED = 77; // ANS Support.

        // Kriss Kross.
        public const int NCS_ADAPTER_CAP_CYPRESS = 84; // IntelNET Cypress Support.

        // NPAR
        public const int NCS_ADAPTER_CAP_NPAR_ENABLED = 76; // NPAR enabled

        public const string HardwareCategory = "1";
        public const string CableCategory = "2";
        public const string ConnectionCategory = "4";

        // PROSet GUI Constants.
        public const int SC_CLOSE_PROSet = 0xF060;
        /// <summary>
        /// These hold the Win32 values of SC_CLOSE, MF_GRAYED, SW_RESTORE and MB_YESNO. They must
        /// stay equal to them to mean the same thing to the window and message box calls.
        /// </summary>
        public const int MF_GRAYED_PROSet = 0x01;
        public const int SW_RESTORE_PROSet = 9;
        public const int MB_YESNO = 0x04;

        // WMI Team Constants.
        public const int NCS_WMI_STATUS_TEAMED = 0x01;

        /// <summary>
        /// Bits ORed together into the Filter argument of IntelNetWMIQuery.GetAdapterWarnings,
        /// which sends it as uint. For example, HW_ALARMS | BOOT_INFO gives 0x3.
        /// </summary>
        public const int NCS_WMI_FILTER_WARNS_HW_ALARMS = 0x00000001;
        public const int NCS_WMI_FILTER_WARNS_BOOT_INFO = 0x00000002; // This filters boot info adapter warnings, but not miniport boot requirement warnings. 
        public const int NCS_WMI_FILTER_WARNS_HYPERV_INFO = 0x00000004;
        public const int NCS_WMI_FILTER_WARNS_LBFO_MEMBER = 0x00000008;
        public const int NCS_WMI_FILTER_WARNS_AMT = 0x00000010;
        public const int NCS_WMI_FILTER_TEAMING = 0x00000020; // This filters team requirement warnings that are on the adapter level.
        public const int NCS_WMI_FILTER_VIRTUAL_DEVICE = 0x00000040;
        public const int NCS_WMI_FILTER_DCB_HARDENING = 0x00000080;

        // Warning status codes for the Adapter WarningState
        public const int ADAPTER_WARN_FAN_STATUS_NOT_ACTIVE = 0x00000001;
        public const int ADAPTER_WARN_FAN_STATUS_ACTIVE = 0x00000002;
        public const int ADAPTER_WARN_OVERHEATED = 0x00000004;
        public const int ADAPTER_WARN_OVERHEATED_STOPPED = 0x00000010;
        public const int ADAPTER_WARN_BOUND_TO_HYPERV = 0x00000020;

        // The following conditions cause the hardware to be invalid.
        public const int ADAPTER_WARNING_DCB_OSCONTROLLED_NO_MS_DCB = 0x00000080;
        public const int ADAPTER_WARN_LBFO_MEMBER = 0x00000100;

       // These conditions cause a boot requirement error condition, but we should
        // be able to configure teaming (if the adapter supports it), either by disabling
        // the adapters in the team, or disabling boot.
        public const int ADAPTER_WARN_ISCSI_BOOT_ENABLED = 0x00000200;
        public const int ADAPTER_WARN_AMT_ENABLED = 0x00000400;

        // These conditions cause a LAN team requirement error condition, but
        // should not necessarily disable team eligibility.
        public const int ADAPTER_WARNING_DCB_OSCONTROLLED = 0x00000800;
        /// <summary>
        /// The literal has nine hex digits but is 0x1000 (4096), the bit after
        /// ADAPTER_WARNING_DCB_OSCONTROLLED (0x800). Each value in this set must stay a distinct
        /// single bit.
        /// </summary>
        public const int ADAPTER_PORT_MEMBER_OF_TEAM = 0x000001000;
        public const int ADAPTER_IS_A_VIRTUAL_DEVICE_VF       = 0x00002000;
        public const int ADAPTER_IS_A_VIRTUAL_DEVICE_LEGACY   = 0x00004000;
        public const int ADAPTER_IS_VIRTUAL_RO_LAA            = 0x00008000;
        public const int ADAPTER_WARN_DCB_SPEED_INCOMPATIBLE = 0x00010000;
        public const int ADAPTER_WARN_LLDP_AGENT_DISABLED = 0x00020000;

        // Registry Keys
        public const string SYSTEM_KEY = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

        // Team Member Statuses.
        public const string TEAM_MEMBER_STATUS_PHANTOM = "5";


        public const string INTEL_CLEAR = "Intel Clear";
        
        // Base Address Values
        public const int IPADDRESS_INDEX_0_MAX = 223;
        public const int IPADDRESS_INDEX_MAX = 255;
        /// <summary>
        /// The first octet of an address runs from 1 to 223 (IPADDRESS_INDEX_0_MIN to
        /// IPADDRESS_INDEX_0_MAX). The other octets are bounded above by IPADDRESS_INDEX_MAX, 255.
        /// </summary>
        public const int IPADDRESS_INDEX_0_MIN = 1;

        // Team Studio
        public const int WINDOWS10RS5   = 17682;
        public const int REGISTRY_DEBUGGING_ENABLED  = 0x1;

        // For messages with line breaks that are dealt with in warning callers
        public const uint WARNING_MESSAGE_CONNECTIVITY_LOSE_MOMENTARILY = 0x31000005;
        /// <summary>
        /// Replaces INDIVIDUAL_ADAPTER_VLAN_ID_TO_TEAM with line breaks
        /// </summary>
        public const uint WARNING_MESSAGE_ADAPTER_ALREADY_IN_TEAM = 0x31000011;
        /// <summary>
        /// Replaces NOT_ENOUGH_INDIVIDUAL_ADAPTER_TO_TEAM with line breaks
        /// </summary>
        public const uint WARNING_MESSAGE_ONE_ADAPTER_TEAM = 0x3100000D;
        /// <summary>
        /// Replaces WARNING_VLAN_IDENTICAL with line breaks
        /// </summary>
        public const uint WARNING_MESSAGE_ADAPTER_VLANS_TO_TEAM = 0x3300009D;
        /// <summary>
        /// Replaces the adapter VLAN ID warning with line breaks
        /// </summary>
        public const uint WARNING_MESSAGE_ADAPTER_CONTAINS_DISABLED_VLAN = 0x3300009F;
        /// <summary>
        /// Replaces ERROR_DUPLICATE_VLANS with line breaks
        /// </summary>
        public const uint WARNING_MESSAGE_ADAPTER_VLANS_TO_TEAM_DUPLICATE = 0x3300009C;
        // From Machead_spec
        /// <summary> Used in TeamMode </summary>
        public const uint TEAM_MODE_UNKNOWN = 0xff;
        /// <summary>
        /// 2 is the normal state while 0 and 1 both mean no temperature, so a check such as value
        /// &gt; 0 does not prove a temperature is available.
        /// </summary>
        public const uint ADAPTER_TEMPERATURE_NORMAL = 2;      ///< Temperature: Adapter is okay.@sa Machead_spec AdapterTemperatureStatusID
        public const uint ADAPTER_TEMPERATURE_NOT_SUPPORTED = 0;///< Temperature: Temperature is not supported on this device (not applicable).@sa Machead_spec AdapterTemperatureStatusID
        public const uint ADAPTER_TEMPERATURE_NOT_AVAILABLE = 1; ///< Temperature: Temperature is not available in this version of the driver.@sa Machead_spec AdapterTemperatureStatusID

        // Misc
        public const ulong ADAPTER_SPEED_NOT_AVAILABLE = 0;
        public const int TABS_FULL_HEIGHT = 44; // Height available for tabs.
        /// <summary>
        /// These sub-item constants and TEAM_MODE_ADAPTIVE_LOAD_BALANCING all equal 1 but belong to
        /// different lists, so one cannot stand in for another.
        /// </summary>
        public const int ADAPTER_NAME_SUB_ITEM = 0x1;
        public const int VLAN_ID_SUB_ITEM = 0x1;
        public const int IPADDRESS_SUB_ITEM = 0x1;
        public const int TEAM_MODE_ADAPTIVE_LOAD_BALANCING = 0x1;

        // Lower Button Sizing
        public const int BUTTON_PADDING = 10;

        // Spacing for Hardware/Cable/Connection (on Diagnostic Tab).
        public const int FIVE_SPACING = 5;

        // Software DCB running in the OS
        public const int DCB_ENABLED = 0x5;

        // Team Studio Custom Setting 
        public const long ADAPTER_SETTING_DCB_SWITCH_SETTINGS_REGISTRY_VALUE = 1;
        public const long ADAPTER_SETTING_LLI_PORT_BASED_REGISTRY_VALUE = 1;
        public const long ADAPTER_SETTING_VMQ_DISABLED_REGISTRY_VALUE = 0;
        public const long ADAPTER_SETTING_SRIOV_DISABLED_REGISTRY_VALUE = 0;
        // 1 - CUSTOM_SETTINGS -> This profile is untested
        public const long ADAPTER_SETTING_PROFILE_CUSTOM_SETTINGS = 1;
        //To determine seletion setting disabled Team Studio apply changes
        public const long ADAPTER_SETTING_PROFILE_USE_CUSTOM_SETTINGS = 99;
        public const long TEAM_SETTING_RLB_ENABLED_REGISTRY_VALUE = 1;
        // 6 : FW Update required for DCB component
        public const long DCB_FW_UPDATE_REQUIRED = 6;

        // 0 : Disabled value from registry setting
        public const long DISABLED_INT = 0;
        // 1 : Enabled value from registry setting
        public const long ENABLED_INT = 1;

        // The adapter passed the diagnostics test.
        public const int DIAG_PASSED = 0x1;

        //To check Application Type (OS_SERVER)
        public const int AZURE_STACK_HCI_PROD_TYPE = 406;
        public const int OS_ANYSERVER = 29;
        public const int WIN11_BUILD = 21364;
        public const int NDIS66 = 14393;
    }


    // For ImportedFunctions::LoadLibrary
    static class ImportedFunctions
    {
        // Specifies the flags used with the LoadLibraryEx function to unlock system32 path
        public const UInt32 LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

        /// <summary>
        /// With no CharSet given, the path is marshalled as ANSI. The returned handle is
        /// IntPtr.Zero when loading fails, and each successful load adds a reference that one
        /// FreeLibrary call releases.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        // Frees the loaded dynamic-link library (DLL) module and, 
        // if necessary, decrements its reference count.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        // Configures the search order for libraries
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern bool SetDefaultDllDirectories(UInt32 directoryFlags);
    }

    /// <summary>
    /// These numbers are sent to the provider as the uint PerformanceProfile (see
    /// IntelNetWMIQuery.ValidateTeamProfile and CreateTeam), so every member must keep its value.
    /// </summary>
    enum ePERFORMANCE_PROFILE
    {
        /// <summary>
        /// CreateTeam treats 0 as "no profile" and leaves the PerformanceProfile parameter out
        /// instead of sending it.
        /// </summary>
        PROFILE_UNSUPPORTED = 0, ///< Not supported
        PROFILE_CUSTOM = 1, ///< Custom Profile

        // Global Standard Profiles
        PROFILE_STD_SERVER = 2, ///< Standard Server
        PROFILE_WEB_SERVER = 3, ///< Web Server

        //Disabled. Used to be Hyper-V for NC Ports, but moved to VIRTUAL_ADAPTERS
        PROFILE_STORAGE = 4, ///< Storage Server

        // NC Port Exclusive Value Added Profiles
        PROFILE_HYPERV = 5, ///< Hyper-V
        PROFILE_LOWLATENCY = 6, ///< Low Latency

        //VA-Storage-Virtualization:
        PROFILE_STORAGE_VIRTUALIZATION = 7, ///< Storage + Virtualization

        // Disabled Profiles
        PROFILE_HYPER_V_REMOVED = 98,
        PROFILE_TEAM_CURRENT = 99, ///< For Teaming Only. Replaced PROFILE_STD_TEAM.
    };

    /// <summary>
    /// One bit per profile, combined with |. The bits are not the profile numbers: StandardServer
    /// is 0x800, PROFILE_STD_SERVER is 2. The enum has no [Flags] attribute, so a combined value
    /// such as StandardServer | WebServer prints as 6144 (0x1800) rather than by name.
    /// </summary>
    enum perfProfileFilter
    {
        StandardServer = 0x800, ///< Include PROFILE_STD_SERVER in the filter.
        WebServer = 0x1000, ///< Include PROFILE_WEB_SERVER in the filter.
        StorageServer = 0x2000, ///< Include PROFILE_STORAGE in the filter.
        VirtualizationServer = 0x4000, ///< Include PROFILE_HYPERV in the filter.
        LowLatency = 0x8000, ///< Include PROFILE_LOWLATENCY in the filter.
        StorageVirtualizationServer = 0x10000
    };
}
