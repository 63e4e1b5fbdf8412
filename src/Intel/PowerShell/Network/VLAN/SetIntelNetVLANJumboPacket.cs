/*
 * Changes the jumbo packet setting of Intel VLANs, either to a value given as a registry number or
 * as display text, or back to its default with Reset. On each pipeline record the settings are
 * resolved first, either from the parents' VLANs or from piped IANet_VLANSettingEnum instances.
 * ProcessRecord then validates each new value through a method on the owning VLAN before saving
 * the setting. Settings that succeed are collected in ModifiedSettingList and re-read only in
 * EndProcessing, so output appears after all input has been handled. A failure on one setting
 * becomes a non-terminating error, and the loop moves on.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.VLAN
{
    [Cmdlet(VerbsCommon.Set, "IntelNetVLANJumboPacket", DefaultParameterSetName = "NameAndPass")]
    internal class SetIntelNetVLANJumboPacket : PSCmdlet
    {
        #region cmdlet Parameters
        /// <summary>
        /// Piped instances must be of class IANet_VLANSettingEnum; any others produce an error and
        /// are dropped.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true),
        ValidateNotNullOrEmpty()]
        public CimInstance[] Setting
        {
            get { return Input_Piped_VlanSettings; }
            set { Input_Piped_VlanSettings = value; }
        }
        private CimInstance[] Input_Piped_VlanSettings;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String[] ParentName
        {
            set { szInput_ParentName = value; }
            get { return szInput_ParentName; }
        }
        private String[] szInput_ParentName = null;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Parent
        {
            set { moInput_Parent = value; }
            get { return moInput_Parent; }
        }
        private CimInstance[] moInput_Parent = null;

        [Parameter(
           Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String[] VLANID
        {
            set { szInput_VLANIDs = value; }
            get { return szInput_VLANIDs; }
        }
        private String[] szInput_VLANIDs = null;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String DisplayValue
        {
            set { szInput_DisplayValue = value; }
            get { return szInput_DisplayValue; }
        }
        private String szInput_DisplayValue = null;

        /// <summary>
        /// Converted to a 64-bit integer before use, so the text "9014" works as well as the number
        /// 9014. Text that is not numeric fails the conversion and is reported with the generic
        /// failure message for that setting.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public Object RegistryValue
        {
            set { Input_CurrentValue = value; }
            get { return Input_CurrentValue; }
        }
        private Object Input_CurrentValue = null;

        /// <summary>
        /// Checked together with RegistryValue and DisplayValue in CheckForConflictingParameters.
        /// When set, ProcessRecord calls SetDefault instead of validating a new value.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        public SwitchParameter Reset
        {
            set { bInput_Reset = value; }
            get { return bInput_Reset; }
        }
        private SwitchParameter bInput_Reset = false;

        #endregion

        #region cmdlet Variables
        /// <summary>
        /// Holds the settings to change for the current pipeline record; it is cleared and rebuilt
        /// on every ProcessRecord call.
        /// </summary>
        private List<CimInstance> VlanJumboPacketList = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();
        /// <summary>
        /// Accumulates across all pipeline records, so EndProcessing can write every changed
        /// setting once.
        /// </summary>
        private List<CimInstance> ModifiedSettingList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance VLANSetting in VlanJumboPacketList)
            {
                // Stays null unless validation returns a stop message. This is how the catch block
                // tells a rejected value apart from any other exception.
                CimInstance Error_MI = null;
                try
                {
                    if (bInput_Reset == false)
                    {
                        // Finds the owning VLAN by matching its Name against the setting's
                        // ParentID, because the validation methods are invoked on the VLAN, not on
                        // the setting.
                        String WQLWhere = IntelNetQueryObject.WQLWhereFormat(
                                new String[] {   "Name" },
                                new String[] {
                                        VLANSetting.CimInstanceProperties["ParentID"].Value.ToString() },
                                new String[] { "=" });
                        
                        CimInstance Vlan_MI = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_VLAN", WQLWhere));            
                        CimMethodParametersCollection parameters = new CimMethodParametersCollection();
                        CimMethodResult result = null;

                        // All three value properties are cleared so that the instance sent to
                        // SetObject carries only the one value given in this call.
                        VLANSetting.CimInstanceProperties["DisplayValue"].Value = null;
                        VLANSetting.CimInstanceProperties["CurrentValue"].Value = null;
                        VLANSetting.CimInstanceProperties["RegistryValue"].Value = null;
                        // RegistryValue takes precedence when given, and ValidateSetting receives
                        // it as the numeric Value. Otherwise ValidateSettingEx receives the
                        // DisplayValue text.
                        if (Input_CurrentValue != null)
                        {
                            long TmpValue = Convert.ToInt64(Input_CurrentValue);
                            parameters.Add(CimMethodParameter.Create("SettingName", "*JumboPacket", CimFlags.In));
                            parameters.Add(CimMethodParameter.Create("Value", TmpValue, CimFlags.In));
                            result = IntelNetQueryObject.InvokeMethod(Vlan_MI, "ValidateSetting", parameters);
                            
                            VLANSetting.CimInstanceProperties["CurrentValue"].Value = TmpValue;
                        }
                        else
                        {
                            parameters.Add(CimMethodParameter.Create("SettingName", "*JumboPacket", CimFlags.In));
                            parameters.Add(CimMethodParameter.Create("DisplayValue", szInput_DisplayValue, CimFlags.In));
                            result = IntelNetQueryObject.InvokeMethod(Vlan_MI, "ValidateSettingEx", parameters);
                     
                            VLANSetting.CimInstanceProperties["DisplayValue"].Value = szInput_DisplayValue;
                        }
                        
                        Error_MI = CommonCode.GetStopMessage(result);
                        if (Error_MI != null)
                        {
                            // The empty exception only transfers control to the catch block, where
                            // the stop message's MessageText becomes the error text.
                            throw new Exception();
                        }
        
                        // Reached only after validation passes. Any exception skips both this save
                        // and the entry in ModifiedSettingList.
                        IntelNetQueryObject.SetObject(VLANSetting);
                    }
                    else 
                    {
                        // Reset skips the VLAN lookup and validation, and invokes SetDefault
                        // directly on the setting instance.
                        IntelNetQueryObject.InvokeMethod(VLANSetting, "SetDefault", null);
                    }
                    ModifiedSettingList.Add(VLANSetting);  
                }
                catch
                {
                    if (Error_MI != null)
                    {
                        WriteError(new ErrorRecord(new Exception(Error_MI.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.ObjectNotFound, VLANSetting));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToSetSettingForVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.ObjectNotFound, VLANSetting));
                    }
                }
                finally
                {
                    // Runs after every setting, whether it succeeded or failed.
                    IntelNetQueryObject.CleanUp();
                }
            }

        }

        protected override void EndProcessing()
        {
            foreach (CimInstance setting_mi in ModifiedSettingList)
            {
                // Each setting is re-read here rather than written as held, because the local copy
                // had its value properties cleared and changed before saving.
                WriteObject(IntelNetQueryObject.GetUpdatedObject(setting_mi), true);
            }
        }

        protected void CheckForConflictingParameters()
        {      
            // SwitchParameter is a struct, so once boxed it would never be null. Mapping an unset
            // Reset to null lets it be tested alongside the two reference-typed value parameters.
            Object bReset = true;
            if (!CommonCode.MutuallyExclusive(true, new object[] { 
                                                                    szInput_ParentName,
                                                                    moInput_Parent,
                                                                    Input_Piped_VlanSettings }))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            if (bInput_Reset == false)
            {
                bReset = null;
            }

            // Groups the three ways of saying what the setting becomes: RegistryValue,
            // DisplayValue and Reset.
            if (!CommonCode.MutuallyExclusive(true, new object[] { 
                                                                    Input_CurrentValue,
                                                                    szInput_DisplayValue,
                                                                    bReset }))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            } 
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            VlanJumboPacketList.Clear();
            ParentList.Clear();
            ParentList = IntelNetQueryObject.GetParentObject(this, false, szInput_ParentName, moInput_Parent);

            // Each VLAN found under the given parents contributes the first non-hidden
            // *JumboPacket setting, using the same filter that GetIntelNetVLANJumboPacket builds.
            if (szInput_ParentName != null || moInput_Parent != null)
            {
                List<CimInstance> TmpVlanList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);         
                
		        foreach (CimInstance tmpVlan_MI in TmpVlanList)
                {
                    String WQLWhere = IntelNetQueryObject.WQLWhereFormat(
                                    new String[] {   "ParentId",
                                                        "Caption",
                                                        "ExposeLevel"},
                                    new String[] {   
                                                        tmpVlan_MI.CimInstanceProperties["Name"].Value.ToString(),
                                                        "*JumboPacket",
                                                        Constants.HIDDEN_SETTING.ToString()},
                                    new String[] { 
                                                        "=",
                                                        "=",
                                                        "!="},
                                    new String[] { 
                                                        "AND",
                                                        "AND"});    

                    CimInstance TmpSetting = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_VLANSettingEnum", WQLWhere));
                    VlanJumboPacketList.Add(TmpSetting);  
                }                             
            }
            else
            {
                // Without parent input, the piped settings are used as given after a class check.
                foreach (CimInstance VlanSetting_MI in Input_Piped_VlanSettings)
                {
                    if (!CommonCode.ValidateClass(VlanSetting_MI, "IANet_VLANSettingEnum"))
                    { 
                        WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.ObjectNotFound, VlanSetting_MI));
                    }
                    else
                    {
                        VlanJumboPacketList.Add(VlanSetting_MI);
                    }
                }                
            } 
        }

    }
}
