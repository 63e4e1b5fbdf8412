using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.Team
{
    /// <summary>
    /// <para type="synopsis">Adds an multiple adapters to a driver based team.</para>
    /// <para type="description">Adds an multiple adapters to a driver based team. For this cmdlet to be usable ANS must be installed on the system.</para>
    /// <para type="link">about_Intel_PROSet_Cmdlets</para>
    /// <para type="link">Get-IntelNetAdapter</para>
    /// <para type="link">Add-IntelNetTeamMember</para>
    /// <para type="link">Remove-IntelNetTeamMember</para>
    /// <para type="link">Get-IntelNetTeam</para>
    /// <para type="link">New-IntelNetTeam</para>
    /// <para type="link">Remove-IntelNetTeam</para>
    /// <para type="link">Get-IntelNetVLAN</para>
    /// <para type="link">Add-IntelNetVLAN</para>
    /// <para type="link">Remove-IntelNetVLAN</para>
    /// <example>
    ///     <code>PS C:\> Get-IntelNetAdapter | Where-Object {$_.Name -eq "NIC 1" -OR $_.Name -eq "NIC 2"} | Add-IntelNetTeamMember -TeamName "Intel(R) Network Connections Team"</code>
    ///     <para>This example adds two devices "NIC1" and "NIC2" to the "Intel(R) Network Connections Team".</para>
    /// </example>
    /// <example>
    ///     <code>PS C:\> Add-IntelNetTeamMember -TeamName "Intel(R) Network Connections Team" -Adapter "NIC 1" -Name 2</code>
    ///     <para>This example adds two devices "NIC 1" and "NIC 2" to the "Intel(R) Network Connections Team".</para>
    /// </example>  
    /// </summary>
    /// 
    
    [Cmdlet(VerbsCommon.Add, "IntelNetTeamMember", ConfirmImpact = ConfirmImpact.None, DefaultParameterSetName = "AdapterName", SupportsShouldProcess = false)] 
    public class AddIntelNetTeamMember : System.Management.Automation.PSCmdlet
    {
        #region Input Properities
        /// <summary>
        /// Filled by parameter binding. Only one of the two adapter inputs may be given, as checked
        /// in CheckForConflictingParameters.
        /// </summary>
        private CimInstance[] Input_Piped_Adapter = null;
        private string szInput_TeamName = null;
        private string[] szInput_AdapterName = null;
        #endregion

        #region Cmdlet Parameters
        /// <summary>
        /// <para type="description">An array of adapter objects to be made team members. The adapter objects are provided by Get-IntelNetAdapter.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Adapter")]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapter; }
            set { Input_Piped_Adapter = value; }
        }


        /// <summary>
        /// <para type="description">The name of the team.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "Adapter")]
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "AdapterName")]
        public string TeamName
        {
            get { return szInput_TeamName; }
            set { szInput_TeamName = value; }
        }

        /// <summary>
        /// <para type="description">An array of adapter names to be made team members.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "AdapterName")]
        public string[] Name
        {
            get { return szInput_AdapterName; }
            set { szInput_AdapterName = value; }
        }
        #endregion

        #region PowerShell Cmdlet Overrides
        /// <summary>Validation that all conditions are met to query the adapters before any cmdlet execution</summary>
        protected override void BeginProcessing()
        {
            // An exception thrown in BeginProcessing stops the cmdlet before ProcessRecord runs,
            // so IntelNetQueryObject is set whenever records are processed.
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

        /// <summary>Adding the adapter object.</summary>
        protected override void ProcessRecord()
        {
            // Set the ArrayLists and associated variables
            SetCommonVariablesAndCheckForConflicts();

            // In form Name = "A", AND Name = "B", AND ...
            string szWhere = IntelNetQueryObject.WQLWhereFormat(new string[] { "TeamName" },
                                                                new string[] { szInput_TeamName },
                                                                new string[] { "=" });

            // The team is looked up by its TeamName property first. If nothing matches, it is
            // looked up again by its Team property, and the first match is taken.
            TeamDevice = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamofAdapters", szWhere));

            if (TeamDevice == null)
            {
                // In form Name = "A", AND Name = "B", AND ...
                szWhere = IntelNetQueryObject.WQLWhereFormat(new string[] { "Team" },
                                                             new string[] { szInput_TeamName },
                                                             new string[] { "=" });

                TeamDevice = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamofAdapters", szWhere));

                if (TeamDevice == null)
                {
                    // A team that matches neither lookup stops the whole pipeline, since there is
                    // nothing to add members to.
                    ThrowTerminatingError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidString, "TeamName"))
                        , OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szInput_TeamName));
                }
            }

            CimInstance MessageInstance = null;
            
            try
            {
                // All adapters are validated together against the team before any of them is
                // added. A stop message means none are added.
                MethodResult = IntelNetQueryObject.ValidateAddTeamMembers(TeamDevice, AdapterList.ToArray());

                // Stop messages should cause this to error
                MessageInstance = CommonCode.GetStopMessage(MethodResult);

                if (MessageInstance != null)
                {
                    throw new Exception();
                }

                foreach (CimInstance Adapter in AdapterList)
                {
                    // TeamDevice is replaced by each CreateTeamMember result, so EndProcessing
                    // outputs the instance returned for the last adapter. If a later adapter
                    // fails, the earlier ones stay added.
                    TeamDevice = IntelNetQueryObject.CreateTeamMember(TeamDevice, Adapter);
                }
            }
            catch
            {
                // Both branches are terminating, unlike Remove-IntelNetTeamMember, which reports
                // per adapter and continues.
                if (MessageInstance != null)
                {
                    ThrowTerminatingError(new ErrorRecord(new Exception(MessageInstance.CimInstanceProperties["MessageText"].Value.ToString())
                        , OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, AdapterList));
                }
                else
                {
                    ThrowTerminatingError(new ErrorRecord(new Exception(OutputMessages.FailedToAddMember)
                        , OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szInput_TeamName));
                }
            }
            finally
            {
                // Clean the query to open up any pending queries
                IntelNetQueryObject.CleanUp();
            }
        }

        /// <summary>Do cleanup here. If want to output objects do this in ProcessRecord and exit trucated objects.</summary>
        protected override void EndProcessing()
        {
            // TeamDevice and MethodResult hold only the values from the last ProcessRecord call.
            // With several pipeline records, only the last team and its warnings are written.
            WriteObject(TeamDevice, true); //team object

            string szWarning = CommonCode.GetWarningMessage(MethodResult);
            if (szWarning != null)
            {
                WriteWarning(szWarning);
            }
        }

        #endregion

        #region Private Member Functions
        /// <summary>If mutually exclusive parameters are passed in then throw an exception.</summary>
        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(true, szInput_AdapterName, Input_Piped_Adapter))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            if (!CommonCode.MutuallyExclusive(true, szInput_TeamName))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        /// <summary>Verifies parameters do not conflict and setups some common objects.</summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // Runs on every ProcessRecord call, so AdapterList is rebuilt for each pipeline
            // record.
            CheckForConflictingParameters();

            List<object> TempNonExistingList = new List<object>();
            List<object> TempDeviceInRecoveryList = new List<object>();

            // Inputs that cannot be resolved land in TempNonExistingList and are reported as
            // non-terminating errors.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(false, TempNonExistingList, szInput_AdapterName, Input_Piped_Adapter);

            // Add adapters to non-existing list
            foreach (object item in TempNonExistingList)
            {
                this.WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, item));
            }

            // Devices that CheckForRecoveryMode places in TempDeviceInRecoveryList are reported
            // the same way.
            CommonCode.CheckForRecoveryMode(IntelNetQueryObject, TempDeviceInRecoveryList, AdapterList);

            // Add devices in recovery mode to nonexisting list
            foreach (object item in TempDeviceInRecoveryList)
            {
                this.WriteError(new ErrorRecord(new Exception(OutputMessages.DeviceInRecoveryMode), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, item));
            }

            // If adapter list is empty then error
            if (AdapterList.Count == 0)
            {
                // If no usable adapter remains, the cmdlet terminates before any team lookup.
                throw new Exception(string.Format(OutputMessages.InvalidString, "Name"));
            }
        }
        #endregion

        #region Private Member Data
        /// <summary>The targeted adapter list used to itterate over many adapter objects.</summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();

        /// <summary>
        /// Carried from ProcessRecord to EndProcessing for output.
        /// </summary>
        private CimInstance TeamDevice = null;
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private CimMethodResult MethodResult = null;
        #endregion
    }

    /// <summary>
    /// <para type="synopsis">Removes one or more devices from the teams.</para>
    /// <para type="description">Removes one or more devices from the teams. For this cmdlet to be usable ANS must be installed on the system.</para>
    /// <para type="link">about_Intel_PROSet_Cmdlets</para>
    /// <para type="link">Get-IntelNetAdapter</para>
    /// <para type="link">Add-IntelNetTeamMember</para>
    /// <para type="link">Remove-IntelNetTeamMember</para>
    /// <para type="link">Get-IntelNetTeam</para>
    /// <para type="link">New-IntelNetTeam</para>
    /// <para type="link">Remove-IntelNetTeam</para>
    /// <para type="link">Get-IntelNetVLAN</para>
    /// <para type="link">Add-IntelNetVLAN</para>
    /// <para type="link">Remove-IntelNetVLAN</para>
    /// <example>
    ///     <code>C:\ &gt; Get-IntelNetTeam -Name "Intel(R) Network Connections Team" | Remove-IntelNetTeamMember -Name "Intel(R) 82566DM-2 Gigabit Network Connection"</code>
    ///     <para>This example removes "Intel(R) 82566DM-2 Gigabit Network Connection" from the "Intel(R) Network Connections Team", leaving "Intel(R) Network Connections Team" composed of "NIC2".</para>
    /// </example>
    /// </summary>

    [Cmdlet(VerbsCommon.Remove, "IntelNetTeamMember", ConfirmImpact = ConfirmImpact.None, DefaultParameterSetName = "AdapterName", SupportsShouldProcess = false)]
    public class RemoveIntelNetTeamMember : System.Management.Automation.PSCmdlet
    {
        #region Input Properities
        private CimInstance[] Input_Piped_Adapter = null;
        private string[] szInput_AdapterName = null;
        #endregion

        #region Cmdlet Parameters
        /// <summary>
        /// <para type="description">An array of adapter objects to remove from the team they are associated with. The adapter objects are provided by Get-IntelNetAdapter.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Adapter")]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapter; }
            set { Input_Piped_Adapter = value; }
        }

        /// <summary>
        /// <para type="description">An array of adapter names of which to remove from the team they are associated with.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "AdapterName")]
        public string[] Name
        {
            get { return szInput_AdapterName; }
            set { szInput_AdapterName = value; }
        }
        #endregion

        #region PowerShell Cmdlet Overrides
        /// <summary>Validation that all conditions are met to query the adapters before any cmdlet execution</summary>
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

        /// <summary>Processing the adapter object(s). Does the work for queries`</summary>
        protected override void ProcessRecord()
        {
            // Set the ArrayLists and associated variables
            SetCommonVariables();

            // Each adapter is removed on its own. One failure is reported and the remaining
            // adapters are still processed.
            foreach (CimInstance AdapterInstance in AdapterList)
            {

                try
                {
                    // A null result counts as a failure and is reported through the catch below.
                    CimInstance ModifiedInstance = IntelNetQueryObject.RemoveTeamMember(AdapterInstance);

                    if (ModifiedInstance != null)
                    {
                        // No de-duplication: removing two members of the same team outputs that
                        // team twice.
                        ModifiedTeamList.Add(ModifiedInstance);
                    }
                    else
                    {
                        throw new Exception();
                    }
                }

                catch
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveTeamMember)
                                               , OutputMessages.FailedToRemoveTeamMember, ErrorCategory.InvalidOperation, AdapterInstance));
                }
                finally
                {
                    // Clean the query to open up any pending queries
                    IntelNetQueryObject.CleanUp();
                }
            }
            
        }
        
        /// <summary>Do cleanup here. If want to output objects do this in ProcessRecord and exit trucated objects.</summary>
        protected override void EndProcessing()
        {
            // ModifiedTeamList is never reassigned, so teams from every pipeline record are
            // written here.
            foreach (CimInstance TeamInstance in ModifiedTeamList)
            {
                WriteObject(TeamInstance, true);
            }
        }

        #endregion

        #region Private Member Functions
        /// <summary>Verifies parameters and does the adapter processing.</summary>
        protected void SetCommonVariables()
        {
            List<object> TempNonExistingList = new List<object>();
            List<object> TempDeviceInRecoveryList = new List<object>();

            // Reassigned on each call, so only this record's adapters are removed.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(false, TempNonExistingList
                                                                , szInput_AdapterName, Input_Piped_Adapter);

            // Add adapters to non-existing list
            foreach (object item in TempNonExistingList)
            {
                this.WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter),
                                OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, item));
            }

            CommonCode.CheckForRecoveryMode(IntelNetQueryObject, TempDeviceInRecoveryList, AdapterList);

            // Add devices in recovery mode to nonexisting list
            foreach (object item in TempDeviceInRecoveryList)
            {
                this.WriteError(new ErrorRecord(new Exception(OutputMessages.DeviceInRecoveryMode),
                                OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, item));
            }

            // If adapter list is empty then error
            if (AdapterList.Count == 0)
            {
                // If no usable adapter remains, the cmdlet terminates before any removal.
                throw new Exception(string.Format(OutputMessages.InvalidString, "Name"));
            }
        }
        #endregion

        #region Private Member Data
        /// <summary>The targeted adapter list used to itterate over many adapter objects.</summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();

        /// <summary>The targeted adapter list used to itterate over many adapter objects.</summary>
        private List<CimInstance> ModifiedTeamList = new List<CimInstance>();

        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion
    }

    /// <summary>
    /// <para type="synopsis">Commits team settings that have been set. This cmdlet retrieves the nessecary data from the stack so the only thing you need to provide is the name of the setting to override. The commit call doesn't have a return type and the object sent to this cmdlet is the same object that that was passed in.</para>
    /// <para type="description">Commits team settings that have been set. This cmdlet retrieves the nessecary data from the stack so the only thing you need to provide is the name of the setting to override. The commit call doesn't have a return type and the object sent to this cmdlet is the same object that that was passed in. For this cmdlet to be usable ANS must be installed on the system.</para>
    /// <para type="link">about_Intel_PROSet_Cmdlets</para>
    /// <para type="link">Get-IntelNetTeamSetting</para>
    /// <para type="link">Set-IntelNetTeamSetting</para>
    /// <para type="link">Get-IntelNetAdapterSetting</para>
    /// <para type="link">Set-IntelNetAdapterSetting</para>    
    /// <example>
    ///     <code>PS C:\> Get-IntelNetTeam | Get-IntelNetTeamSetting | Where-Object {$_.RegistryKeyword -eq "Vlans"} | Set-IntelNetTeamSetting -Value "disabled" -Commit</code>
    ///     <para>This example disables VLANs on the teaming setting named "VLANs" which all teams should have.</para>
    /// </example>
    /// </summary>

    [Cmdlet(VerbsCommon.Set, "IntelNetTeamSetting", ConfirmImpact = ConfirmImpact.None, DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false)]
    public class SetIntelNetTeamSetting : System.Management.Automation.PSCmdlet
    {
        #region Input Properities
        /// <summary>
        /// Set from RegistryValue when given, otherwise from DisplayValue. It stays null under
        /// Reset.
        /// </summary>
        private object oNewSettingValue = null;
        /// <summary>
        /// Used only in error messages. It stays null when settings are piped in without a keyword
        /// or display name.
        /// </summary>
        private string szCurrentSetting = null;
        private List<CimInstance> TeamList = new List<CimInstance>();
        private List<CimInstance> ModifiedSettingList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private CimInstance[] Input_Piped_Settings = null;
        #endregion

        #region Cmdlet Parameters
        /// <summary>
        /// <para type="description">An array of team setting objects to commit to the system. These are the same objects spit out by Get-IntelNetTeamSetting and Set-IntelNetTeamSetting.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Setting
        {
            get { return Input_Piped_Settings; }
            set { Input_Piped_Settings = value; }
        }

        /// <summary>
        /// <para type="description">The registry display name of the setting as shown in the keyword tab of NIC properties.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string DisplayName
        {
            get { return szInput_DisplayName; }
            set { szInput_DisplayName = value; }
        }
        private string szInput_DisplayName = null;

        /// <summary>
        /// <para type="description">The registry keyword of the setting as shown in the keyword tab of NIC properties.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string RegistryKeyword
        {
            get { return szInput_RegistryKeyword; }
            set { szInput_RegistryKeyword = value; }
        }
        private string szInput_RegistryKeyword = null;

        /// <summary>
        /// <para type="description">The display name of a value as shown in the setting's properties dialog.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public object DisplayValue
        {
            get { return oInput_DisplayValue; }
            set { oInput_DisplayValue = value; }
        }
        private object oInput_DisplayValue = null;

        /// <summary>
        /// <para type="description">The registry value to be set by the setting.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public object RegistryValue
        {
            get { return oInput_CurrentValue; }
            set { oInput_CurrentValue = value; }
        }
        private object oInput_CurrentValue = null;

        /// <summary>
        /// <para type="description">The name of the team to which the command applies.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] TeamName
        {
            get { return szInput_TeamName; }
            set { szInput_TeamName = value; }
        }
        private string[] szInput_TeamName = null;

        /// <summary>
        /// <para type="description">Causes the system to reset the setting to its previous value. Does not apply to VLAN settings.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Reset
        {
            get { return bInput_Reset; }
            set { bInput_Reset = value; }
        }
        private SwitchParameter bInput_Reset = false;
        #endregion

        #region PowerShell Cmdlet Overrides
        /// <summary>Validation that all conditions are met to query the adapters before any cmdlet execution.</summary>
        protected override void BeginProcessing()
        {
            // Make sure the user is an admin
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

        /// <summary>Processing the setting object(s).</summary>
        protected override void ProcessRecord()
        {
            List<CimInstance> TempList = new List<CimInstance>();

            // Set the ArrayLists and associated variables
            SetCommonVariablesAndCheckForConflicts();

            // A non-empty TeamList means settings are looked up by team name. Otherwise the piped
            // setting objects are used directly.
            if (TeamList.Count != 0)
            {
                foreach (CimInstance TeamInstance in TeamList)
                {
                    string szWhere;
                    // RegistryKeyword takes precedence over DisplayName. Settings whose
                    // ExposeLevel equals HIDDEN_SETTING are excluded, so they cannot be selected
                    // by name.
                    if (szInput_RegistryKeyword != null)
                    {
                        // In form Name = "A", AND Name = "B", AND ...
                        szWhere = IntelNetQueryObject.WQLWhereFormat(
                                                new string[] { "ParentId", "RegistryKeyword", "ExposeLevel" },
                                                new string[] { TeamInstance.CimInstanceProperties["Name"].Value.ToString(), szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString() },
                                                new string[] { "=", "=", "!=" },
                                                new string[] { "AND", "AND" });
                    }
                    else
                    {
                        // In form Name = "A", AND Name = "B", AND ...
                        szWhere = IntelNetQueryObject.WQLWhereFormat(
                                                new string[] { "ParentId", "DisplayName", "ExposeLevel" },
                                                new string[] { TeamInstance.CimInstanceProperties["Name"].Value.ToString(), szInput_DisplayName, Constants.HIDDEN_SETTING.ToString() },
                                                new string[] { "=", "=", "!=" },
                                                new string[] { "AND", "AND" });
                    }

                    /* Should only ever be one instance associated with each team and each setting name
                     * If the while regularity does not allow for only 1 instance of the setting per team
                     * Change the list to list of lists and adjust the rest of the code accordingly.
                    */
                    CimInstance SettingInstance = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamSetting", szWhere));
                    // A team without the requested setting is reported, and the remaining teams
                    // are still processed.
                    if (SettingInstance != null)
                    {
                        TempList.Add(SettingInstance);
                    }
                    else
                    {
                        WriteError(new ErrorRecord(
                            new Exception(string.Format(OutputMessages.FailedToSetSetting,szCurrentSetting,TeamInstance.CimInstanceProperties["TeamName"].Value)),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Settings));
                    }
                }
            }
            else
            {
                foreach (CimInstance SettingInstance in Input_Piped_Settings)
                {
                    // Piped objects must derive from IANet_TeamSetting. Any other object is
                    // reported and skipped.
                    if (!CommonCode.ValidateSuperClass(SettingInstance, "IANet_TeamSetting"))
                    {
                        WriteError(new ErrorRecord(
                            new Exception(string.Format(OutputMessages.FailedToSetSetting, SettingInstance.CimInstanceProperties["Caption"].Value, SettingInstance.CimInstanceProperties["Name"].Value)),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Settings));
                    }
                    else
                        TempList.Add(SettingInstance);
                }
            }

            foreach (CimInstance SettingInstance in TempList)
            {
                // Both are reset for every setting so that a stop message from an earlier setting
                // is never reported against this one.
                CimMethodResult InvokeResult = null;
                CimInstance MessageInstance = null;
                try
                {
                    // The Reset path skips ModifySetting and validation and calls SetDefault
                    // directly.
                    if (!bInput_Reset)
                    {
                        // Let the helper function sort out how to deal with setting the setting
                        CommonCode.ModifySetting(SettingInstance, oNewSettingValue, true, (oInput_CurrentValue != null));

                        // Call commit
                        InvokeResult = IntelNetQueryObject.ValidateTeamSetting(SettingInstance, (oInput_CurrentValue != null), false);

                        // Stop messages should cause this to error
                        MessageInstance = CommonCode.GetStopMessage(InvokeResult);
                        // A stop message is thrown here and reported in the catch with the
                        // provider's MessageText.
                        if (MessageInstance != null)
                        {
                            throw new Exception();
                        }

                        // If Setting hasnt changed dont bother trying to set it
                        if (CommonCode.IsSettingUnchanged(InvokeResult))
                        {
                            // continue still runs the finally block but skips ModifiedSettingList,
                            // so unchanged settings are not written to the output.
                            continue;
                        }

                        // The setting is stored only after validation passed and reported a
                        // change.
                        IntelNetQueryObject.SetObject(SettingInstance);

                        // Warnings are passed through here
                        string szWarning = CommonCode.GetWarningMessage(InvokeResult);
                        if (!string.IsNullOrEmpty(szWarning))
                        {
                            WriteWarning(szWarning);
                        }
                    }
                    else
                    {
                        // Call Restore method
                        IntelNetQueryObject.InvokeMethod(SettingInstance, "SetDefault", null);
                    }

                    // Reached after either a successful set or a reset.
                    ModifiedSettingList.Add(SettingInstance);
                }

                catch
                {
                    // Each failure is non-terminating, so the remaining settings are still
                    // processed.
                    if (MessageInstance != null)
                    {
                        WriteError(new ErrorRecord(new Exception(MessageInstance.CimInstanceProperties["MessageText"].Value.ToString())
                                                   , OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.FailedToSetSetting, SettingInstance.CimInstanceProperties["Caption"].Value, SettingInstance.CimInstanceProperties["TeamName"].Value))
                                                   , OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                }
                finally
                {
                    // Clean the query to open up any pending queries
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        /// <summary>Do cleanup here. If want to output objects do this in ProcessRecord and exit trucated objects.</summary>
        protected override void EndProcessing()
        {
            foreach (CimInstance SettingInstance in ModifiedSettingList)
            {
                // Invoke won't update values here so have to do a get again
                CimInstance TempSettingInstance = IntelNetQueryObject.GetUpdatedObject(SettingInstance);
                WriteObject(TempSettingInstance, true);
            }
        }

        #endregion

        #region Private Member Functions
        /// <summary>If mutually exclusive parameters are passed in then throw an exception.</summary>
        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(true, szInput_TeamName, Input_Piped_Settings))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            if (szInput_TeamName != null)
            {
                if (!CommonCode.MutuallyExclusive(true, szInput_DisplayName, szInput_RegistryKeyword))
                {
                    throw new Exception(OutputMessages.InvalidParameterSet);
                }
            }

            // The switch is mapped to true or null so that MutuallyExclusive sees an unset Reset
            // as absent, alongside the two value parameters.
            object TempReset = true;
            if (!bInput_Reset)
            {
                TempReset = null;
            }

            if (!CommonCode.MutuallyExclusive(true, oInput_CurrentValue, oInput_DisplayValue, TempReset))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        /// <summary>Verifies parameters do not conflict and setups some common objects.</summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // Runs on every ProcessRecord call, so TeamList and oNewSettingValue are recomputed
            // for each pipeline record.
            CheckForConflictingParameters();

            // Setup soem common variables
            if (oInput_CurrentValue != null)
            {// Like VLAN ID
                // RegistryValue takes precedence over DisplayValue. This same presence test is
                // passed to ModifySetting and ValidateTeamSetting.
                oNewSettingValue = oInput_CurrentValue;
            }
            else
            {// Yes/No strings
                oNewSettingValue = oInput_DisplayValue;
            }

            // Figure out aproperate output string on what was attempted to be set
            if (szInput_RegistryKeyword != null)
            {
                // The keyword is preferred over the display name, matching the lookup order in
                // ProcessRecord.
                szCurrentSetting = szInput_RegistryKeyword;
            }
            else if (szInput_DisplayName != null)
            {// Localized incorrectly
                szCurrentSetting = szInput_DisplayName;
            }

            if (szInput_TeamName != null)
            {
                List<object> TempNonExistingList = new List<object>();

                // Only names are resolved here. Piped settings are handled directly in
                // ProcessRecord.
                TeamList = IntelNetQueryObject.GetTeamObjects(false, TempNonExistingList, szInput_TeamName, null, null);

                // If the list has an entry msg it
                foreach (object item in TempNonExistingList)
                {
                    WriteError(new ErrorRecord(
                        new Exception(string.Format(OutputMessages.InvalidObject,"Team")),
                        OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, item));
                }

                // If adapter list is empty then error
                if (TeamList.Count == 0)
                {
                    // If none of the given team names resolve, the cmdlet terminates before any
                    // setting is touched.
                    throw new Exception(string.Format(OutputMessages.InvalidString,"TeamName"));
                }
            }
        }
        #endregion
    }
}
