using System;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.VLAN
{
    /// <summary>
    /// <para type="synopsis">Sets the jumbo packet setting of vlans in the miniport.</para>
    /// <para type="description">This cmdlet will set the JumboPacket Vlan setting by processing a list of parent adapters and select any vlans that are members of the supplied VlanIDs array or all of them if none are specified. You may also pipe in a list of Vlan settings. The updated settings will be returned.</para>
    /// </summary> 
    [Cmdlet(VerbsCommon.Set, "IntelNetVLANJumboPacket", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess=false, ConfirmImpact=ConfirmImpact.None)] 
    public class SetIntelNetVLANJumboPacket : PSCmdlet
    {
        /// <summary>
        /// <para type="description">Set settings for all the vlans specified by the Vlan settings enum.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Setting
        {
            get { return Input_Piped_VlanSettings; }
            set { Input_Piped_VlanSettings = value; }
        }
        /// <summary>
        /// <para type="description">Set settings for all the parents specified by a string array containing the arrays name and the arrays DeviceID property separated by a semicolon or just the arrays name. You may also specifiy any vlans separated by a comma. The DeviceID will make this module load faster by reducing the need to query for properties, so it is recommended that you include this. However, you can reduce the amount of typing required and more easily manage scripts by excluding the DeviceID; that is why the option is available. Cannot use wildcards, use Get-IntelNetAdapter to get valid input.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] ParentName
        {
            get { return szInput_ParentName; }
            set { szInput_ParentName = value; }
        }
        /// <summary>
        /// <para type="description">Set settings for all the parents specified by an object array of each parent. You may also specifiy any vlans separated by a comma. Use Get-IntelNetAdapter to get valid input.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return moInput_Parent; }
            set { moInput_Parent = value; }
        }
        /// <summary>
        /// <para type="description">Only set settings for vlans that belong to a parent when used with the Parent or ParentName parameter. Do not use with the Setting parameter. Only set settings for any combination of vlans that exist. Leaving this blank will set settings on all vlans created by this module that belong to the specified parent.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] VLANID
        {
            get { return szInput_VLANIDs; }
            set { szInput_VLANIDs = value; }
        }
        /// <summary>
        /// <para type="description">The value as displayed by the Vlan advanced properties page.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string DisplayValue
        {
            get { return szInput_DisplayValue; }
            set { szInput_DisplayValue = value; }
        }
        /// <summary>
        /// <para type="description">The registry value of the setting.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public object RegistryValue
        {
            set { Input_CurrentValue = value; }
            get { return Input_CurrentValue; }
        }
        /// <summary>
        /// <para type="description">Reset the setting to its default value.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Reset
        {
            set { bInput_Reset = value; }
            get { return bInput_Reset; }
        }

        /// <summary>
        /// Validate inputs and enviornment, this will throw an exception which is shown to the user if there is an error
        /// </summary> 
        protected override void BeginProcessing()
        {
            if (!CommonCode.AdminCheck())
            {
                throw new Exception(OutputMessages.InvalidPrivileges);
            }

            if (!CommonCode.ANSInstallCheck())
            {
                throw new Exception(OutputMessages.ANSRequired);
            }

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }
        /// <summary>
        /// Runs CIM queries to search for the settings and apply the new value or reset them
        /// </summary> 
        protected override void ProcessRecord()
        {
            // This runs once per pipeline record, so parameter checks and the setting lookup
            // repeat for each piped item.
            SetCommonVariablesAndCheckForConflicts();
            foreach(CimInstance VlanSetting in VlanJumboPacketList)
            {
                CimInstance StopMessage = null;
                try
                {

                if (!bInput_Reset)
                {
                    // All three value properties are cleared first. Only the value that
                    // ModifySetting fills in is then left on the instance when it is validated and
                    // set.
                    VlanSetting.CimInstanceProperties["DisplayValue"].Value = null;
                    VlanSetting.CimInstanceProperties["CurrentValue"].Value = null;
                    VlanSetting.CimInstanceProperties["RegistryValue"].Value = null;
                    // The last argument is true when RegistryValue was given and false when the
                    // value came from DisplayValue.
                    CommonCode.ModifySetting(VlanSetting, oNewSettingValue, false, (Input_CurrentValue != null));
                    CimMethodResult Result = IntelNetQueryObject.ValidateVlanSetting(VlanSetting, (Input_CurrentValue != null));
                    StopMessage = CommonCode.GetStopMessage(Result);

                    if (StopMessage != null)
                    {
                        // The empty exception only routes to the catch, which reports the stop
                        // message's MessageText.
                        throw new Exception("");
                    }

                    IntelNetQueryObject.SetObject(VlanSetting);
                }
                else
                {
                    // Reset skips ValidateVlanSetting and calls SetDefault on the setting instead.
                    IntelNetQueryObject.InvokeMethod(VlanSetting, "SetDefault", null, -1);
                }
                    // This is reached on both paths. EndProcessing re-reads each listed setting so
                    // the output shows the stored value.
                    ModifiedSettingList.Add(VlanSetting);
                }
                catch
                {
                    if (StopMessage != null)
                    {
                        WriteError(new ErrorRecord(new Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, VlanSetting));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToSetSettingForVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, VlanSetting));
                    }
                }
                finally
                {
                    // CleanUp runs after every setting, whether it was set, stopped or failed.
                    IntelNetQueryObject.CleanUp();
                }

            }
        }

        protected override void EndProcessing()
        {
            foreach(CimInstance ModifiedSetting in ModifiedSettingList)
            {
                WriteObject(IntelNetQueryObject.GetUpdatedObject(ModifiedSetting), true);
            }

            bool InvokeOnFail = false;
            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, InvokeOnFail);
        }

        protected void CheckForConflictingParameters()
        {
            // Parent, ParentName and Setting are the three selection inputs, checked together.
            if (!CommonCode.MutuallyExclusive(true, szInput_ParentName, moInput_Parent, Input_Piped_VlanSettings))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
            // The switch is turned into true or null so that MutuallyExclusive sees an unset Reset
            // as absent, like the other two value inputs.
            object ResetInput = true;

            if (!bInput_Reset)
            {
                ResetInput = null;
            }

            // RegistryValue, DisplayValue and Reset are checked as alternative ways of giving the
            // new value.
            if (!CommonCode.MutuallyExclusive(true, Input_CurrentValue, szInput_DisplayValue, ResetInput))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // RegistryValue takes precedence over DisplayValue. With Reset, both are null, so
            // oNewSettingValue is null and goes unused.
            if (Input_CurrentValue != null)
            {
                oNewSettingValue = Input_CurrentValue;
            }
            else
            {
                oNewSettingValue = szInput_DisplayValue;
            }
            // The list is cleared on each record. Without this, settings piped in earlier records
            // would be applied again.
            VlanJumboPacketList.Clear();
            ParentList.Clear();
            List<object> BadInput = new List<object>();
            List <object> BadRecoveryParents = new List<object>();
            ParentList = IntelNetQueryObject.GetParentObject(false, BadInput, szInput_ParentName, moInput_Parent);
            ParentList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(ParentList, ThirdPartyAdapterList);

            foreach(object Bad in BadInput)
            {
                WriteError(new ErrorRecord( new Exception(String.Format(OutputMessages.InvalidObject, "Parent")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Bad ));
            }

            CommonCode.CheckForRecoveryMode(IntelNetQueryObject, BadRecoveryParents, ParentList);

            foreach(object Bad in BadRecoveryParents)
            {
                WriteError(new ErrorRecord( new Exception(OutputMessages.DeviceInRecoveryMode), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Bad ));
            }

            if((szInput_ParentName != null) ||((moInput_Parent != null)))
            {
                List<CimInstance>VlanList = new List<CimInstance>();

                // When every parent was filtered out, VlanList stays empty and no setting is
                // queried.
                if (ParentList.Count != 0)
                {
                    VlanList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);
                }

                foreach(CimInstance Vlan in VlanList)
                {
                    // This selects the visible JumboPacket setting of this VLAN. ParentId must
                    // equal the VLAN's Name, Caption must equal "*JumboPacket", and ExposeLevel
                    // must be anything but HIDDEN_SETTING. With "=" the asterisk is part of the
                    // compared text, not a wildcard.
                    string Where = IntelNetQueryObject.WQLWhereFormat(new string[]{"ParentId", "Caption", "ExposeLevel"},
                                                                             new string[]{Vlan.CimInstanceProperties["Name"].Value.ToString(), "*JumboPacket", Constants.HIDDEN_SETTING.ToString()},
                                                                             new string[]{"=", "=", "!="},
                                                                             new string[]{"AND", "AND"});

                    // Only the first query result is kept, giving one setting per VLAN.
                    VlanJumboPacketList.Add(CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_VLANSettingEnum", Where)));
                }
            }
            else
            {
                foreach(CimInstance Setting in Input_Piped_VlanSettings)
                {
                    // Only IANet_VLANSettingEnum objects are accepted. Others are reported and
                    // skipped without stopping the rest.
                    if (!CommonCode.ValidateClass(Setting, "IANet_VLANSettingEnum"))
                    {
                        WriteError(new ErrorRecord( new Exception(String.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Setting ));
                    }
                    else
                        VlanJumboPacketList.Add(Setting);
                }
            }
        }
        private CimInstance[] Input_Piped_VlanSettings = null;
        private List<CimInstance> VlanJumboPacketList = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> ModifiedSettingList = new List<CimInstance>();
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private object oNewSettingValue = null;
        private string[] szInput_ParentName = null;
        private CimInstance[] moInput_Parent = null;
        private string[] szInput_VLANIDs = null;
        private string szInput_DisplayValue = null;
        private object Input_CurrentValue = null;
        private SwitchParameter bInput_Reset = false;
    }
}
