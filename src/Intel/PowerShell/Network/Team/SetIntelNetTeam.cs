/*
 * Changes existing Intel ANS teams through the root\intelncs2 WMI namespace. Each team's new name
 * and mode are checked by the team's own WMI validation methods and then written back, while
 * adapter priority is checked and applied in one method call. Every ProcessRecord call first
 * checks the parameters and resolves the teams and adapters. It then handles each team in its own
 * try block, so one failure is reported as a non-terminating error and the loop moves on. Teams
 * that pass every requested step are collected and written out together in EndProcessing.
 */
using System;
using System.Collections.Generic; //for working w/lists
using System.Management.Automation; //Windows PowerShell namespace
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Team
{
    /// <summary>
    ///   This cmdlet is used to modify the name, mode and adapter priority of Intel ANS teams.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "IntelNetTeam", 
            DefaultParameterSetName = "NameAndPass", 
            SupportsShouldProcess = false, 
            ConfirmImpact = ConfirmImpact.None)]
    internal class SetIntelNetTeam : PSCmdlet
    {
        #region CMDLET Parameter

        #region PIPED PARAMETER
        /// <summary>
        /// Team objects bound directly or from the pipeline. They are checked against TeamName with
        /// CommonCode.MutuallyExclusive and passed with TeamName to GetTeamObjects to build
        /// TeamList.
        /// </summary>
        private CimInstance[] Input_Piped_Team = null;
        [Parameter(Mandatory = false,
                    ValueFromPipeline = true,
                    ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Team
        {
            get { return Input_Piped_Team; }
            set { Input_Piped_Team = value; }
        }
        #endregion

        #region NON-PIPED PARAMETER
        private string[] szInput_TeamName;
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] TeamName
        {
            get { return szInput_TeamName; }
            set { szInput_TeamName = value; }
        }

        private string szInput_NewTeamName;
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string NewTeamName 
        {
            get { return szInput_NewTeamName; }
            set { szInput_NewTeamName = value; }
        }
        
        /// <summary>
        /// Only the six listed modes pass parameter binding, and the chosen team can still reject
        /// one through ValidateTeamModeEx in ProcessRecord.
        /// </summary>
        private string szInput_NewTeamMode;
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateSet("AdapterFaultTolerance",
                    "AdaptiveLoadBalancing",
                    "StaticLinkAggregation",
                    "IEEE802_3adDynamicLinkAggregation",
                    "SwitchFaultTolerance",
                    "VirtualMachineLoadBalancing")]
        [ValidateNotNullOrEmpty]
        public string NewTeamMode
        {
            get { return szInput_NewTeamMode; }
            set { szInput_NewTeamMode = value; }
        }

        /// <summary>
        /// Matched against an adapter's Name or OriginalDisplayName. It is checked against
        /// PrimaryAdapter with CommonCode.MutuallyExclusive.
        /// </summary>
        private string szInput_PrimaryName;
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string PrimaryAdapterName
        {
            get { return szInput_PrimaryName; }
            set { szInput_PrimaryName = value; }
        }
        /// <summary>
        /// An adapter object that becomes the primary as given, once ValidateClass confirms it is
        /// an IANet_PhysicalEthernetAdapter.
        /// </summary>
        private CimInstance Input_Primary = null;
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance PrimaryAdapter
        {
            get { return Input_Primary; }
            set { Input_Primary = value; }
        }

        private string szInput_SecondaryName;
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string SecondaryAdapterName
        {
            get { return szInput_SecondaryName; }
            set { szInput_SecondaryName = value; }
        }
        private CimInstance Input_Secondary = null;
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance SecondaryAdapter
        {
            get { return Input_Secondary; }
            set { Input_Secondary = value; }
        }
        #endregion
        #endregion
        #region CLASS VARIABLES
        /// <summary>
        /// Resolved from either the name parameter or the object parameter. When neither form was
        /// given they stay null, and the priority step is skipped.
        /// </summary>
        private CimInstance Primary = null;
        private CimInstance Secondary = null;
        private List<CimInstance> TeamList = new List<CimInstance>();
        /// <summary>
        /// Teams whose requested changes all succeeded. A team that failed any step is never added,
        /// so it is left out of the output.
        /// </summary>
        private List<CimInstance> ModifiedTeamList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion

        #region OVERIDE FUNCTIONS
        protected override void BeginProcessing()
        {
            //Setup my variables and connections   
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            // Every later query, method call and save in this cmdlet goes through this one query
            // object.
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        // This method gets called once for each input record
        protected override void ProcessRecord()
        {
            // Conflicts and failed adapter lookups are thrown here, outside the per-team try
            // block, so they stop the record before any team is touched.
            SetCommonVariablesAndCheckForConflicts();
            foreach (CimInstance moTeam in TeamList)
            {
                CimInstance moResult = null;
                // A non-null stop message from any step is kept in moResult, and the empty
                // exception only jumps to the catch block, which reports that message's
                // MessageText against the team.
                try
                {
                    Boolean bModifiedTeam = false;//If set to true, save the team

                    // Name and mode are changed only on the local instance and saved together by
                    // SetObject below. For example, a valid new name with a rejected mode throws
                    // before SetObject, so the new name is not saved either.
                    if (szInput_NewTeamName != null)
                    {
                        CimMethodParametersCollection mopParams = new CimMethodParametersCollection();
                        mopParams.Add(CimMethodParameter.Create("TeamName", szInput_NewTeamName, CimFlags.In));
                        CimMethodResult mrResult = IntelNetQueryObject.InvokeMethod(moTeam, "ValidateTeamName", mopParams);
                        moResult = CommonCode.GetStopMessage(mrResult);
                        if (moResult != null)
                        {
                            throw new System.Exception("");
                        }
                        moTeam.CimInstanceProperties["Caption"].Value = szInput_NewTeamName;
                        bModifiedTeam = true;
                    }
                    if (szInput_NewTeamMode != null)
                    {
                        CimMethodParametersCollection mopParams = new CimMethodParametersCollection();
                        mopParams.Add(CimMethodParameter.Create("TeamMode", szInput_NewTeamMode, CimFlags.In));
                        CimMethodResult mrResult = IntelNetQueryObject.InvokeMethod(moTeam, "ValidateTeamModeEx", mopParams);
                        moResult = CommonCode.GetStopMessage(mrResult);
                        if (moResult != null)
                        {
                            throw new System.Exception("");
                        }
                        moTeam.CimInstanceProperties["TeamMode"].Value = szInput_NewTeamMode;
                        bModifiedTeam = true;
                    }

                    // Either adapter may be null and is still passed as a reference parameter.
                    // SetValuesOnNoError asks the method to apply the priority itself, so this
                    // step leaves bModifiedTeam unset.
                    if ((Primary != null) || (Secondary != null))
                    {
                        CimMethodParametersCollection mopParams = new CimMethodParametersCollection();
                        mopParams.Add(CimMethodParameter.Create("PrimaryAdapter", Primary, CimType.Reference, CimFlags.In));
                        mopParams.Add(CimMethodParameter.Create("SecondaryAdapter", Secondary , CimType.Reference, CimFlags.In));
                        mopParams.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));
                        CimMethodResult mrResult = IntelNetQueryObject.InvokeMethod(moTeam, "ValidateAndSetAdapterPriority", mopParams);
                        moResult = CommonCode.GetStopMessage(mrResult);
                        if (moResult!=null)
                        {
                            throw new System.Exception("");
                        }
                    }

                    // A priority-only change skips SetObject, but the team is still added to
                    // ModifiedTeamList below.
                    if (bModifiedTeam)
                    {
                        IntelNetQueryObject.SetObject(moTeam);
                    }

                    ModifiedTeamList.Add(moTeam);
                }
                catch
                {
                    if (moResult != null)
                    {
                        WriteError(new ErrorRecord(new System.Exception(moResult.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, moTeam));
                    }
                    else
                    {
                        // Reached when the exception did not come from a stop message, for example
                        // a failing InvokeMethod or SetObject call.
                        WriteError(new ErrorRecord(new System.Exception(OutputMessages.FailedToModifyTeam), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, moTeam));
                    }
                }
                finally 
                {
                    // Runs after every team, whether it succeeded or failed.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        // This method will be called once at the end of pipeline execution
        protected override void EndProcessing()
        {
            // Each collected team is passed through GetUpdatedObject, and its result is what gets
            // written, not the locally edited instance.
            foreach (CimInstance moModifiedTeam in ModifiedTeamList)
            {
                CimInstance moTeam =  IntelNetQueryObject.GetUpdatedObject(moModifiedTeam);
                WriteObject(moTeam, true);
            }
        }
        #endregion
        #region Data Checking Routines
        protected void CheckForConflictingParameters()
        {
            // The team pair is checked with true as the first argument and the adapter pairs with
            // false. Any pair that CommonCode.MutuallyExclusive rejects throws
            // InvalidParameterSet.
            if (!CommonCode.MutuallyExclusive(true, Input_Piped_Team, szInput_TeamName))
            {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }
            if (!CommonCode.MutuallyExclusive(false, szInput_PrimaryName, Input_Primary))
            {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }
            if (!CommonCode.MutuallyExclusive(false, szInput_SecondaryName, Input_Secondary))
            {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }

            // Requires at least one change. A team named with nothing to set fails here instead of
            // doing nothing.
            if ((szInput_NewTeamMode == null) && (szInput_NewTeamName==null) && (szInput_PrimaryName==null) && (szInput_SecondaryName==null) && (Input_Primary==null) && (Input_Secondary==null))
            {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }
        }
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // Replaces TeamList on every record, so teams from earlier pipeline records are not
            // processed again.
            TeamList = IntelNetQueryObject.GetTeamObjects(this, false, szInput_TeamName, Input_Piped_Team);

            if (szInput_PrimaryName != null)
            {
                // Builds a WHERE clause that matches Name or OriginalDisplayName to the given
                // string and takes the first matching physical adapter. If nothing matches, it
                // throws InvalidString naming the parameter.
                string szWQL = IntelNetQueryObject.WQLWhereFormat(new string[] { "Name", "OriginalDisplayName" }, new string[] { this.szInput_PrimaryName, this.szInput_PrimaryName }, new[] { "=", "=" }, new string[] {"OR"}); 
                Primary = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_PhysicalEthernetAdapter", szWQL));
                if (Primary == null)
                {
                    throw new System.Exception(string.Format(OutputMessages.InvalidString, "PrimaryAdapterName"));
                }
            }
            else
            {
                if (Input_Primary != null)
                {
                    // An object of another WMI class throws InvalidObject instead of being sent to
                    // ValidateAndSetAdapterPriority.
                    if (!(CommonCode.ValidateClass(this.Input_Primary, "IANet_PhysicalEthernetAdapter")))
                    {
                        throw new System.Exception(string.Format(OutputMessages.InvalidObject, "Primary", "Adapter[]"));
                    }
                    Primary = Input_Primary;
                }
            }

            // Same name lookup and class check as for the primary adapter, filling the secondary
            // slot.
            if (szInput_SecondaryName != null)
            {
                string szWQL = IntelNetQueryObject.WQLWhereFormat(new string[] { "Name", "OriginalDisplayName" }, new string[] { this.szInput_SecondaryName, this.szInput_SecondaryName }, new[] { "=", "=" }, new string[] {"OR"});
                Secondary = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_PhysicalEthernetAdapter", szWQL));
                if (Secondary == null)
                {
                    throw new System.Exception(string.Format(OutputMessages.InvalidString, "SecondaryAdapterName"));
                }
            }
            else
            {
                if (Input_Secondary != null)
                {
                    if (!(CommonCode.ValidateClass(this.Input_Secondary, "IANet_PhysicalEthernetAdapter")))
                    {
                        throw new System.Exception(string.Format(OutputMessages.InvalidObject, "Secondary", "Adapter[]"));
                    }
                    Secondary = Input_Secondary;
                }
            }
        }
        #endregion
    }
}
