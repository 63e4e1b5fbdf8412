using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;

using Microsoft.Management.Infrastructure;

using Intel.Network;
using System.Resources;

namespace Intel.Network.Team
{
    /// <summary>
    /// No parameter sets are declared. Which combinations are allowed is enforced in
    /// CheckForConflictingParameters at run time instead.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "IntelNetTeam",
    DefaultParameterSetName = "NameAndPass",
    SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    // This cmdlet sets the parameter for a team.
    // Outputs the modified teams.
    public class SetIntelNetTeam : PSCmdlet
    {
        // Where the adapter got piped in from the Pipeline.
        private Microsoft.Management.Infrastructure.CimInstance[] Input_Piped_Team;

        // These variables store the parameters as strings.
        private string[] szInput_TeamName;
        private string szInput_NewTeamName;
        private string szInput_NewTeamMode;
        private string szInput_PrimaryName;
        private Microsoft.Management.Infrastructure.CimInstance Input_Primary;
        private string szInput_SecondaryName;
        private Microsoft.Management.Infrastructure.CimInstance Input_Secondary;
        private SwitchParameter Input_RemovePrimary = false;
        private SwitchParameter Input_RemoveSecondary = false;

        // Common Team instances.
        private CimInstance Primary = null;
        private CimInstance Secondary = null;
        /// <summary>
        /// Reassigned on each ProcessRecord call. ModifiedTeamList is never reassigned, so it
        /// collects teams across all pipeline records.
        /// </summary>
        private List<CimInstance> TeamList = new List<CimInstance>();
        private List<CimInstance> ModifiedTeamList = new List<CimInstance>();

        // WMI Query Object.
        IntelNetWMIQuery IntelNetQueryObject = null;

        //This is the Parameter for piping in the team list
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public Microsoft.Management.Infrastructure.CimInstance[] Team
        {
            get { return Input_Piped_Team; }
            set { Input_Piped_Team = value; }
        }


        //This is the Parameter for inputting the team name that is to be configured
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] TeamName
        {
            get { return szInput_TeamName; }
            set { szInput_TeamName = value; }
        }

        //This is the Parameter to rename a team
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string NewTeamName
        {
            get { return szInput_NewTeamName; }
            set { szInput_NewTeamName = value; }
        }


        //This is the Parameter to change team setting
        [ValidateSet("AdapterFaultTolerance", "AdaptiveLoadBalancing", "StaticLinkAggregation", "IEEE802_3adDynamicLinkAggregation", "SwitchFaultTolerance", "VirtualMachineLoadBalancing")]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string NewTeamMode
        {
            get { return szInput_NewTeamMode; }
            set { szInput_NewTeamMode = value; }
        }


        //This is the Parameter for inputting the Primary Adapter in a team
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string PrimaryAdapterName
        {
            get { return szInput_PrimaryName; }
            set { szInput_PrimaryName = value; }
        }

        //This is the Parameter for inputting the Primary Adapter in a team
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public Microsoft.Management.Infrastructure.CimInstance PrimaryAdapter
        {
            get { return Input_Primary; }
            set { Input_Primary = value; }
        }


        //This is the Parameter for inputting the Secondary Adapter in a team
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string SecondaryAdapterName
        {
            get { return szInput_SecondaryName; }
            set { szInput_SecondaryName = value; }
        }

        //This is the Parameter for inputting the Secondary Adapter in a team
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public Microsoft.Management.Infrastructure.CimInstance SecondaryAdapter
        {
            get { return Input_Secondary; }
            set { Input_Secondary = value; }
        }


        //This is the Parameter for removing the Primary Adapter of a team
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter RemovePrimary
        {
            get { return Input_RemovePrimary; }
            set { Input_RemovePrimary = value; }
        }

        //This is the Parameter for removing the Secondary Adapter of a team
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter RemoveSecondary
        {
            get { return Input_RemoveSecondary; }
            set { Input_RemoveSecondary = value; }
        }


        // This function checks to the make sure the user is an Admin and throws an exception if not.
        // This function creates a Query Object to be used throughout the cmdlet
        protected override void BeginProcessing()
        {
            // Check for Invalid Privileges
            if (!CommonCode.AdminCheck())
            {
                throw (new Exception(OutputMessages.InvalidPrivileges)) ;
            }

            // Check for ANS.
            if (!CommonCode.ANSInstallCheck())
            {
                throw (new Exception(OutputMessages.ANSRequired));
            }

            // Create a Query Object.
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }



        // This function updates a team 
        protected override void ProcessRecord()
        {
            // Pull in all the common variable and error out if there are any issues.
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance Team in TeamList)
            {
                // Reset for every team so that the catch reports only a stop message raised for
                // this team.
                CimInstance returnStopCimInstance = null;
                // Created only when renaming. The finally block disposes it when set.
                CimMethodParametersCollection CommandParms = null;
                try
                {
                    // Change any variables that are getting changed.
                    bool bSaveTeam = false;

                    // The inner catch turns any failure into a non-terminating error for this team
                    // only. The outer try exists for the finally.
                    try
                    {
                        // Sets the new team name and does validation on it
                        if ( szInput_NewTeamName != null ) 
                        {
                                                 
                            CommandParms = new CimMethodParametersCollection();
                            CommandParms.Add(CimMethodParameter.Create("TeamName", szInput_NewTeamName, CimFlags.In));
                            // The proposed name is validated against this team before the local
                            // Caption is changed.
                            CimMethodResult NameResult = IntelNetQueryObject.InvokeMethod(Team, "ValidateTeamName", CommandParms, -1);

                            returnStopCimInstance = CommonCode.GetStopMessage(NameResult);
                            if ( returnStopCimInstance != null ) {
                                throw new Exception("");
                            }
                       
                            // This edits only the local instance. The change is written by
                            // SetObject further down, once every step has passed.
                            Team.CimInstanceProperties["Caption"].Value = szInput_NewTeamName;
                            bSaveTeam = true;
                        }


                        // Sets the new team mode and does validation on it
                        if ( szInput_NewTeamMode != null ) 
                        {
                          
                            // The mode is validated before it is assigned, so a rejected mode
                            // never reaches the local instance.
                            CimMethodResult ModeResult = IntelNetQueryObject.ValidateNewTeamMode(Team, szInput_NewTeamMode);
                            returnStopCimInstance = CommonCode.GetStopMessage(ModeResult);

                            if (returnStopCimInstance != null) {
                                throw new Exception("");
                            }
                                
                            Team.CimInstanceProperties["TeamMode"].Value = szInput_NewTeamMode;
                            bSaveTeam = true;
                        }


                        // Sets the primary/secondary of the team
                        if ((Primary != null) || (Secondary != null))
                        {
                            // Primary and Secondary were resolved once in
                            // SetCommonVariablesAndCheckForConflicts and are applied to every team
                            // in TeamList.
                            CimMethodResult PrimarySecondaryResult = IntelNetQueryObject.ValidateTeamPrimaries(Team, Primary, Secondary);

                            returnStopCimInstance = CommonCode.GetStopMessage(PrimarySecondaryResult);
                            if ( returnStopCimInstance != null ) {
                                throw new Exception("");
                            }

                            IntelNetQueryObject.SetTeamPrimaries(Team, Primary, Secondary);
                            // Don't save it because the set primaries will save it.

                        }

                        // Removes the Primary/Secondary of the team
                        if ((Input_RemovePrimary) || (Input_RemoveSecondary)) {

                        
                            // Removal is validated for both flags together before either priority
                            // is removed.
                            CimMethodResult RemoveResult = IntelNetQueryObject.ValidateRemovePriority(Team, Input_RemovePrimary, Input_RemoveSecondary);

                            returnStopCimInstance = CommonCode.GetStopMessage(RemoveResult);
                            if ( returnStopCimInstance != null ) {
                                throw new Exception("");
                            }

                            // The adapter to clear is found through the instance name held in the
                            // team's SecondaryAdapter or PrimaryAdapter property. The secondary is
                            // cleared before the primary.
                            if (Input_RemoveSecondary)
                            {
                                String szInstanceName = Team.CimInstanceProperties["SecondaryAdapter"].Value.ToString();
                                CimInstance Adapter = IntelNetQueryObject.GetAdapterObject(false, null, szInstanceName, null);
                                IntelNetQueryObject.RemovePriority(Adapter);
                            }
                            if (Input_RemovePrimary) 
                            {
                                String szInstanceName = Team.CimInstanceProperties["PrimaryAdapter"].Value.ToString();
                                CimInstance Adapter = IntelNetQueryObject.GetAdapterObject(false, null, szInstanceName, null);
                                IntelNetQueryObject.RemovePriority(Adapter);
                            }

                        }


                        // The steps run in order: rename, mode, primaries, priority removal, then
                        // save. If a later step fails, SetTeamPrimaries or RemovePriority may
                        // already be applied while the name and mode edits are never saved.
                        if ( bSaveTeam )
                        {
                            IntelNetQueryObject.SetObject(Team);
                        }

                        // Only teams whose steps all completed are collected for output.
                        ModifiedTeamList.Add(Team);

                    } 
                    catch 
                    {
                        // A stop message is reported with the provider's text. Any other exception
                        // is reported as FailedToModifyTeam, and in both cases the next team is
                        // still processed.
                        if (returnStopCimInstance != null)
                        {
                            WriteError(new ErrorRecord(new Exception(returnStopCimInstance.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Team));
                        }
                        else
                        {
                            WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToModifyTeam), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Team));
                        }
                    }

                }
                finally
                {
                    // CommandParms is non-null only when a rename was attempted for this team.
                    if (CommandParms != null) { CommandParms.Dispose(); }
                    IntelNetQueryObject.CleanUp();
                }

            }


        }


        // This function Outputs the changed object list.
        protected override void EndProcessing()
        {
            // Writes all the objects back out with a true flag.
            foreach (CimInstance NewTeam in ModifiedTeamList) {

                // The team is re-read so the output shows the stored state rather than the locally
                // edited instance.
                CimInstance CurrentTeam = IntelNetQueryObject.GetUpdatedObject(NewTeam);

                WriteObject(CurrentTeam, true);
            }
        }

        // Checks for bad parameter sets.

        protected void CheckForConflictingParameters()
        {
            // Make sure that only one of the TeamName inputs are selected.

            if ( !( CommonCode.MutuallyExclusive( true, new Object[] {  Input_Piped_Team, szInput_TeamName } ) ) ) {
                throw (new Exception(OutputMessages.InvalidParameterSet));
            }

            // The switch is mapped to true or null so that MutuallyExclusive sees an unset switch
            // the same way it sees an unset parameter.
            Object objPrimaryCheck = true;
            if (!Input_RemovePrimary)
            {
                objPrimaryCheck = null;
            }

            // Make sure only one of the Primary options is selected
            if (! ( CommonCode.MutuallyExclusive( false, new Object[] {  szInput_PrimaryName, Input_Primary, objPrimaryCheck } ) ) ) {
                throw (new Exception(OutputMessages.InvalidParameterSet));
            }

            // The same mapping is applied to RemoveSecondary.
            Object objSecondaryCheck = true;
            if (!Input_RemoveSecondary)
            {
                objSecondaryCheck = null;
            }

            // Make sure only one of the Secondary options is selected
            if (! ( CommonCode.MutuallyExclusive( false, new Object[] {  szInput_SecondaryName, Input_Secondary, objSecondaryCheck } ) ) ) {
                throw (new Exception(OutputMessages.InvalidParameterSet));
            }

            // Make sure that parameter set that would not allow for this, throwing an error.
            if (( szInput_NewTeamMode == null ) && ( szInput_NewTeamName == null ) && ( szInput_PrimaryName == null )
                && ( szInput_SecondaryName == null ) && (Input_Primary == null) && ( Input_Secondary == null) && (Input_RemovePrimary == false) && ( Input_RemoveSecondary == false))
            {
                // At least one change must be requested. Otherwise the cmdlet would only output
                // the teams unchanged.
                throw (new Exception(OutputMessages.InvalidParameterSet));
            }


        }

        // Turns the Passed input strings into objects and for verification. The common variables are then used in all function or a function calling another.
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // Make sure none of the parameters conflict with each other and validate against it.
            CheckForConflictingParameters();

            // Lists for storing bogus paramerters.
            List<Object> BogusParameterList = new List<Object>();

            // Get all the objects from the specified input, validates all the names and objects that the user specified.
            TeamList = IntelNetQueryObject.GetTeamObjects(false, BogusParameterList, szInput_TeamName, Input_Piped_Team, null);


            // These send bogus objects to the error stream.
            foreach (Object objData in BogusParameterList) {
                WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "Team")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, objData));
            }

            // Check for any Priorities that were passed it.
            if (szInput_PrimaryName != null )
            {
                // The adapter matches if either its Name or its OriginalDisplayName equals the
                // given string. Only the first result is used.
                string szQueryPrimary = IntelNetQueryObject.WQLWhereFormat(
                    new String[] { "Name", "OriginalDisplayName" },
                    new String[] { szInput_PrimaryName, szInput_PrimaryName },
                    new String[] { "=", "=" },
                    new String[] { "OR" } );

                Primary = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_PhysicalEthernetAdapter", szQueryPrimary, -1));
                if (Primary == null)
                {
                    // A primary name that cannot be found terminates the whole cmdlet, not just
                    // one team.
                    throw (new Exception(String.Format(OutputMessages.InvalidString, "PrimaryAdapterName")));
                }
            }
            else if (Input_Primary != null)
            {
                // Check to see if the cmdlet got passed an Adapter.
                if (!(CommonCode.ValidateClass(Input_Primary, "IANet_PhysicalEthernetAdapter")))
                {
                    // A passed-in object must be an IANet_PhysicalEthernetAdapter before it is
                    // used as the primary.
                    throw (new Exception(String.Format(OutputMessages.InvalidObject, "Primary", "Adapter[]")));
                }

                Primary = Input_Primary;
            }


            // Resolved by the same rules as the primary: name lookup first, otherwise the
            // passed-in object with a class check.
            if (szInput_SecondaryName != null)
            {
                string szQuerySecondary = IntelNetQueryObject.WQLWhereFormat(
                    new String[] { "Name", "OriginalDisplayName" },
                    new String[] { szInput_SecondaryName, szInput_SecondaryName },
                    new String[] { "=", "=" },
                    new String[] { "OR" } );

                Secondary = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_PhysicalEthernetAdapter", szQuerySecondary, -1));
                if (Secondary == null)
                {
                    throw (new Exception(String.Format(OutputMessages.InvalidString, "SecondaryAdapterName")));
                }
            }
            else if (Input_Secondary != null)
            {
                // Check to see if the cmdlet got passed an Adapter.
                if (!(CommonCode.ValidateClass(Input_Secondary, "IANet_PhysicalEthernetAdapter")))
                {
                    throw (new Exception(String.Format(OutputMessages.InvalidObject, "Secondary", "Adapter[]")));
                }

                Secondary = Input_Secondary;
            }

        }

    }
}
