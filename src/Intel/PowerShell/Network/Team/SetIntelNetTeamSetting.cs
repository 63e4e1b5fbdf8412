/*
 * Changes or resets settings of adapter teams in the root\intelncs2 CIM namespace. Settings come
 * either from -TeamName plus a RegistryKeyword or DisplayName, looked up per team among non-hidden
 * IANet_TeamSetting instances, or from piped setting instances. Each ProcessRecord checks
 * parameter combinations, picks the new value and gathers the settings. It then sets each one
 * through ValidateAndSetSetting or restores it through SetDefault. Settings changed without error
 * are collected across records and refetched in EndProcessing, so the output shows the values as
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.IO;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Team
{
    [Cmdlet(VerbsCommon.Set, "IntelNetTeamSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    internal class SetIntelNetTeamSetting : PSCmdlet
    {
        /// <summary>
        /// Value to apply, taken from RegistryValue when given and otherwise from DisplayValue;
        /// null when only Reset is used.
        /// </summary>
        private object oNewSettingValue = null;
        /// <summary>
        /// Name of the setting used in error messages: the registry keyword when given, else the
        /// display name; stays null for piped settings without either.
        /// </summary>
        private string szCurrentSetting = null;
        /// <summary>
        /// Teams named by -TeamName; left empty when settings are piped, which is how ProcessRecord
        /// chooses between its two paths.
        /// </summary>
        private List<CimInstance> TeamList = new List<CimInstance>();
        /// <summary>
        /// Settings that were set or reset without error, kept across ProcessRecord calls until
        /// EndProcessing writes them.
        /// </summary>
        private List<CimInstance> ModifiedSettingList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;

        #region "Cmdlet Properties"
        private CimInstance[] Input_Piped_Settings = null;
        [ParameterAttribute(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Setting
        {
            get { return Input_Piped_Settings; }
            set { this.Input_Piped_Settings = value; }

        } //Setting Closing

        private string szInput_DisplayName = null;
        [ParameterAttribute(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string DisplayName
        {
            get { return szInput_DisplayName; }
            set { this.szInput_DisplayName = value; }

        } //DisplayName Closing

        private string szInput_RegistryKeyword = null;
        [ParameterAttribute(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string RegistryKeyword
        {
            get { return szInput_RegistryKeyword; }
            set { this.szInput_RegistryKeyword = value; }

        } //RegKeyword Closing

        private object oInput_DisplayValue = null;
        [ParameterAttribute(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public object DisplayValue
        {
            get { return oInput_DisplayValue; }
            set { this.oInput_DisplayValue = value; }

        } //DisplayValue Closing

        private object oInput_CurrentValue = null;
        [ParameterAttribute(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public object RegistryValue
        {
            get { return oInput_CurrentValue; }
            set { this.oInput_CurrentValue = value; }

        } //RegistryValue Closing

        private string[] szInput_TeamName = null;
        [ParameterAttribute(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] TeamName
        {
            get { return szInput_TeamName; }
            set { this.szInput_TeamName = value; }

        } //TeamName

        private SwitchParameter bInput_Reset = false;
        [ParameterAttribute(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Reset
        {
            get { return bInput_Reset; }
            set { this.bInput_Reset = value; }

        } //Reset Closing
        #endregion //Cmdlet Properties End


        #region "Cmdlet Functionality"

        #region "Cmdlet Functionality: BeginProcessing"
        //BeginProcessing() called once at start of Cmdlet
        protected override void
            BeginProcessing()
        {
            //Check if user is admin
            CommonCode.AdminCheck();

            //Check if Intel ANS service is installed
            CommonCode.ANSInstallCheck();

            // Create query object from WMI Namespace in management scope
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");

        } //BeginProcessing Closing
        #endregion

        #region "Cmdlet Functionality: ProcessRecord"
        //ProcessRecord runs for every object piped in
        protected override void
            ProcessRecord()
        {
            // ***********************************************************************************
            //Each setting can be referenced via the full name which is representive of it's
            //Registry keyword OR the display name like referenced in device manager.
            //Team adapters contain their own set of settings which is defined here:
            //HKey_Local_Machine\System\CurrentControlSet\Control\Network\{4d36e972-e325-11ce-bfc1-08002bE10318}\<Team Adapter Instance>\Ndi\params\<RegistryKeyword>
            // ***********************************************************************************

            List<CimInstance> SettingList = new List<CimInstance>();
            SetCommonVariablesAndCheckForConflicts();

            #region In the event of the -TeamName being specified instead of a piped in setting.
            // A non-empty TeamList means -TeamName was given, since
            // SetCommonVariablesAndCheckForConflicts throws when named teams are not found.
            if (TeamList.Count != 0)
            {
                foreach (CimInstance Team in TeamList)
                {
                    string szQuery = null;
                    // The filter joins three conditions with AND: ParentId equals the team's Name,
                    // the keyword or display name matches, and ExposeLevel differs from
                    // HIDDEN_SETTING, so hidden settings are never found. For a team named T and
                    // keyword K, only settings under T called K that are not hidden qualify. The
                    // registry keyword is used whenever it was given.
                    if (szInput_RegistryKeyword != null)
                    {
                        szQuery = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "RegistryKeyword", "ExposeLevel" },
                        new string[] { Team.CimInstanceProperties["Name"].Value.ToString(), szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString() },
                        new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    }
                    else
                    {
                        szQuery = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "DisplayName", "ExposeLevel" },
                        new string[] { Team.CimInstanceProperties["Name"].Value.ToString(), szInput_DisplayName, Constants.HIDDEN_SETTING.ToString() },
                        new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    }

                    // Only the first matching setting per team is used; a team without a match
                    // gets a non-terminating error and the other teams still proceed.
                    CimInstance Setting = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamSetting", szQuery));

                    if (Setting != null)
                    {
                        SettingList.Add(Setting);
                    }
                    else
                    {
                        WriteError(new ErrorRecord(
                            new Exception(String.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, Team.CimInstanceProperties["TeamName"].Value)),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Settings));
                    }
                }
            }
            #endregion 
            #region In the event of the settings being piped in
            else 
            {
                 // Piped objects are accepted only if ValidateSuperClass confirms them against
                 // IANet_TeamSetting; others are reported and skipped.
                 foreach (CimInstance Setting in Input_Piped_Settings)
                {
                    if (CommonCode.ValidateSuperClass(Setting, "IANet_TeamSetting") != true)
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetSetting,
                        Setting.CimInstanceProperties["TeamName"].Value, Setting.CimInstanceProperties["Name"].Value)),
                        OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Settings));
                    }
                    else
                        SettingList.Add(Setting);
                }
            }
            #endregion

            foreach (CimInstance Setting in SettingList)
            {
               // Reset for every setting so the catch block can tell a provider stop message from
               // any other failure.
               CimInstance StopMessage = null;
                #region main cmdlet code
                try
                {
                    // Without -Reset the new value is written into the local instance first and
                    // then passed to ValidateAndSetSetting.
                    if (bInput_Reset != true)
                    {
                        string szValueProperty = "CurrentValue";

                        // RegistryValue targets the raw value: multi-string settings keep it in
                        // CurrentValues and other settings in CurrentValue. szValueProperty
                        // follows that choice, so the method receives the property just written.
                        if (oInput_CurrentValue != null)
                        {
                            if (CommonCode.ValidateClass(Setting, "IANet_TeamSettingMultiString"))
                            {
                                Setting.CimInstanceProperties["CurrentValues"].Value = oNewSettingValue;
                                szValueProperty = "CurrentValues";
                            }
                            else
                            {
                                Setting.CimInstanceProperties["CurrentValue"].Value = oNewSettingValue;
                            }
                        }
                        else
                        {
                            // With DisplayValue only the display property changes, so the
                            // CurrentValue parameter below carries the raw value as it was read
                            // from the setting.
                            Setting.CimInstanceProperties["DisplayValue"].Value = oNewSettingValue;
                        }
                        CimMethodParametersCollection myParms = new CimMethodParametersCollection();
                        myParms.Add(CimMethodParameter.Create("CurrentValue", Setting.CimInstanceProperties[szValueProperty].Value, CimFlags.In));
                        myParms.Add(CimMethodParameter.Create("DisplayValue", Setting.CimInstanceProperties["DisplayValue"].Value, CimFlags.In));
                        // Both values are sent together, with SET_IGNORE_WARNINGS passed as
                        // SetValuesOnNoError.
                        myParms.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));

                        CimMethodResult MethodResult = IntelNetQueryObject.InvokeMethod(Setting, "ValidateAndSetSetting", myParms);
                        StopMessage = CommonCode.GetStopMessage(MethodResult);

                        if (StopMessage != null)
                        {
                            // The empty exception only routes control to the catch block, which
                            // reports the stop message text instead.
                            throw new Exception("");
                        }
                    }
                    else
                    {
                       // Reset restores the provider default; its result is not checked for a stop
                       // message.
                       IntelNetQueryObject.InvokeMethod(Setting, "SetDefault", null);
                    }

                    // Reached only when no exception was thrown, so failed settings are never
                    // written to the output.
                    ModifiedSettingList.Add(Setting);
                }
                catch
                {
                    // Errors here are non-terminating, so the remaining settings are still
                    // processed.
                    if (StopMessage != null)
                    {
                        this.WriteError(new ErrorRecord(
                            new Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString()),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                    else
                    {
                        this.WriteError(new ErrorRecord(
                            new Exception(String.Format(OutputMessages.FailedToSetSetting, 
                            Setting.CimInstanceProperties["Caption"].Value, Setting.CimInstanceProperties["TeamName"].Value)),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                }
                finally
                {
                    // CleanUp runs once per setting whether it succeeded or not.
                    IntelNetQueryObject.CleanUp();
                }
                #endregion
            }
        } //ProcessRecord Closing
        #endregion


        #region "Cmdlet Functionality: EndProcessing"
        protected override void
            EndProcessing()
        {
            foreach (CimInstance Setting in ModifiedSettingList)
            {
                // Refetching shows the values as the provider stored them rather than the local
                // copy edited in ProcessRecord.
                CimInstance UpdatedSetting = IntelNetQueryObject.GetUpdatedObject(Setting);
                WriteObject(UpdatedSetting, true);
            }
        } //EndProcessing Closing
        #endregion
        #endregion //Cmdlet Functionality End


        #region Common Code

        #region "CheckForConflictingParameters"
        //Checks for any parameter that must not appear together.
        protected void CheckForConflictingParameters()
        {
            // Named teams and piped settings are checked together with MutuallyExclusive. When
            // TeamName is given, the display name and registry keyword are checked the same way.
            if(!CommonCode.MutuallyExclusive(true, szInput_TeamName, Input_Piped_Settings))
            {
                throw new Exception( OutputMessages.InvalidParameterSet );
            }

            if (szInput_TeamName != null)
            {
                if(!CommonCode.MutuallyExclusive(true, szInput_DisplayName, szInput_RegistryKeyword))
                {
                    throw new Exception( OutputMessages.InvalidParameterSet );
                }
            }

            // The Reset switch is turned into true or null so it can be checked in the same call
            // as the two value parameters, which are null when omitted.
            object Reset = true;
            if (!bInput_Reset)
            {
                Reset = null;
            }

            if(!CommonCode.MutuallyExclusive(true, oInput_CurrentValue, oInput_DisplayValue, Reset))
            {
                throw new Exception( OutputMessages.InvalidParameterSet );
            }
        } //CheckForConflictingParameters Closing
   #endregion //CheckForConflictingParameters Closing

        #region "SetCommonVariablesAndCheckForConflicts"
        //Begins the CheckForConflictingParameters()
        //Only runs for ProcessRecord, not BeginProcessing or EndProcessing 
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            
            // Possible values for the New Setting
            if (oInput_CurrentValue != null)
            {
                // RegistryValue wins over DisplayValue when choosing oNewSettingValue.
                oNewSettingValue = oInput_CurrentValue;
            }
            else
            {
                oNewSettingValue = oInput_DisplayValue;
            }

            if (szInput_RegistryKeyword != null)
            {
                szCurrentSetting = szInput_RegistryKeyword;
            }
            else if (szInput_DisplayName != null)
            {
                szCurrentSetting = szInput_DisplayName;
            }

            // Teams are looked up only for -TeamName, and no match throws, which ends the record.
            if(szInput_TeamName != null)
            {
                TeamList = IntelNetQueryObject.GetTeamObjects(this, false, szInput_TeamName, null, null);

                if (TeamList.Count == 0)
                {
                    throw new Exception(String.Format(OutputMessages.InvalidString, "TeamName"));
                }
            }


        } //SetCommonVariablesAndCheckForConflicts
        #endregion //SetCommonVariablesAndCheckForConflicts Closing

        #endregion
    }
}
