/*
 * Creates one adapter team through the IANet_TeamOfAdapters WMI class. The steps run in a fixed
 * order: resolve the member adapters, validate members and team mode, and validate the team name.
 * If a profile is given, it is validated on the first member. Only then is CreateTeam2Ex called,
 * and the new team is re-read from its returned path. Device-reported stop messages become
 * terminating exceptions, and other failures become one generic error record. The created team and
 * any warning from member validation are written in EndProcessing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;


namespace Intel.PowerShell.Network.Team {
    [Cmdlet(VerbsCommon.New, "IntelNetTeam", DefaultParameterSetName = "MemberName", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    internal class NewIntelNetTeam : PSCmdlet {

        /// <summary>
        /// Kept past ProcessRecord so EndProcessing can pull the warning text from the member
        /// validation result.
        /// </summary>
        private CimMethodResult ValidationMethodResult = null;
        /// <summary>
        /// Stays null when creation fails, and EndProcessing then writes no team.
        /// </summary>
        private CimInstance NewTeam = null;
        private List<CimInstance> NewTeamList = new List<CimInstance>();

        private IntelNetWMIQuery IntelNetQueryObject = null;


        //TeamMembers Parameter - only required Adapters to be inputted and NewTeamCreated
        //**********
        private String[] szInput_TeamMemberNames = null;
        private CimInstance[] Input_TeamMembers = null;
        private String szInput_TeamMode;
        private String szInput_TeamName;
        private String szInput_ProfileName;
        [Parameter(ParameterSetName = "MemberName", Mandatory = true, ValueFromPipeline = false)]
        public String[] TeamMemberNames {
            get { return szInput_TeamMemberNames; }
            set { szInput_TeamMemberNames = value; }
        }

        [Parameter(ParameterSetName = "Member", Mandatory = true, ValueFromPipeline = false)]
        public CimInstance[] TeamMembers {
            get { return Input_TeamMembers; }
            set { Input_TeamMembers = value; }
        }

        [Parameter(ParameterSetName = "MemberName", Mandatory = true, ValueFromPipeline = false)]
        [Parameter(ParameterSetName = "Member", Mandatory = true, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("AdapterFaultTolerance",
                     "AdaptiveLoadBalancing",
                     "StaticLinkAggregation",
                     "IEEE802_3adDynamicLinkAggregation",
                     "SwitchFaultTolerance",
                     "VirtualMachineLoadBalancing"
                    )]
        public string TeamMode
        {
            get { return szInput_TeamMode; }
            set { szInput_TeamMode = value; }
        }

        [Parameter(ParameterSetName = "MemberName", Mandatory = true, ValueFromPipeline = false)]
        [Parameter(ParameterSetName = "Member", Mandatory = true, ValueFromPipeline = false)]
        public string TeamName
        {
            get { return szInput_TeamName; }
            set { szInput_TeamName = value; }
        }

        [Parameter(ParameterSetName = "MemberName", Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        [Parameter(ParameterSetName = "Member", Mandatory = false, ValueFromPipeline = false)]
        [ValidateSet("StandardServer",
                        "WebServer",
                        "VirtualizationServer",
                        "StorageServer",
                        "Storage+VirtualizationServer",
                        "LowLatency"
                        )]
        public String ProfileName
        {
            get { return szInput_ProfileName; }
            set { szInput_ProfileName = value; }
        }

        protected override void BeginProcessing() {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord() {
            CimInstance StopMessage = null;

            try {
                //Valdiate New Teams
                List<CimInstance> TeamMembersList = new List<CimInstance>();
                // Only one of the name list and the instance array is set, because each belongs to
                // its own parameter set.
                TeamMembersList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_TeamMemberNames, Input_TeamMembers);

                // Every requested member must resolve to an adapter. For example, three names
                // matching only two adapters gives 2 != 3, so the else branch throws and the catch
                // writes FailedToCreateTeam.
                if (((szInput_TeamMemberNames == null) || (TeamMembersList.Count == szInput_TeamMemberNames.Length)) && ((Input_TeamMembers == null) || (TeamMembersList.Count == Input_TeamMembers.Length)))
                {
                    CimMethodParametersCollection InParams = new CimMethodParametersCollection();
                    // Adapters are passed as a reference array, so WMI receives their object
                    // paths.
                    InParams.Add(CimMethodParameter.Create("NewAdapters", TeamMembersList.ToArray(), CimType.ReferenceArray, CimFlags.In));
                    InParams.Add(CimMethodParameter.Create("NewTeamMode", szInput_TeamMode, CimFlags.In));
                    ValidationMethodResult = IntelNetQueryObject.InvokeMethod("IANet_TeamOfAdapters", "ValidateNewTeamMembersEx", InParams, -1);
                    //Check for Stop Message before proceeding
                    StopMessage = CommonCode.GetStopMessage(ValidationMethodResult);
                    if (StopMessage != null)
                    {
                        throw new System.Exception("");
                    }

                    //Check for TeamName collisions
                    InParams.Dispose();
                    InParams = new CimMethodParametersCollection();
                    InParams.Add(CimMethodParameter.Create("TeamName", szInput_TeamName, CimFlags.In));
                    CimMethodResult NameValidationMethodResult = IntelNetQueryObject.InvokeMethod("IANet_TeamOfAdapters", "ValidateTeamName", InParams, -1);
                    StopMessage = CommonCode.GetStopMessage(NameValidationMethodResult);
                    if (StopMessage != null)
                    {
                        throw new System.Exception("");
                    }

                    //Profile Logic
                    int iPerfProfileFilter = 0;
                    int iNewTeamProfileID = 0;

                    if (szInput_ProfileName != null)
                    {
                        // Removing "+" turns "Storage+VirtualizationServer" into
                        // "StorageVirtualizationServer" for the enum lookup, which also ignores
                        // case.
                        szInput_ProfileName = szInput_ProfileName.Replace("+", string.Empty);
                        iPerfProfileFilter = Convert.ToInt32(Enum.Parse(typeof(perfProfileFilter), szInput_ProfileName, true));

                    }
                    // Zero means no profile was requested, so the ID lookup and profile validation
                    // are skipped.
                    if (iPerfProfileFilter != 0)
                    {
                        iNewTeamProfileID = CommonCode.GetProfileId(iPerfProfileFilter);
                    }
                    // A zero profile ID also skips validation and leaves PerformanceProfile out of
                    // the create call.
                    if (iNewTeamProfileID != 0)
                    {
                        //Get one Team Adapter Object for validation calls
                        CimInstance PhysicalAdapterDefObj = IntelNetQueryObject.GetClassDefObj("IANet_PhysicalEthernetAdapter");
                        InParams.Dispose();
                        InParams = new CimMethodParametersCollection();
                        InParams.Add(CimMethodParameter.Create("Adapters", TeamMembersList.ToArray(), CimType.ReferenceArray, CimFlags.In));
                        InParams.Add(CimMethodParameter.Create("PerformanceProfile", iNewTeamProfileID, CimFlags.In));
                        // Profile validation is invoked on the first resolved member, with the
                        // whole member list passed as Adapters.
                        CimInstance PhysicalAdapter = CommonCode.First(TeamMembersList);
                        CimMethodResult PerfAdvValidationResult = IntelNetQueryObject.InvokeMethod(PhysicalAdapter, "ValidateSettingOnNewTeamEx", InParams, -1);
                        StopMessage = CommonCode.GetStopMessage(PerfAdvValidationResult);
                        if (StopMessage != null)
                        {
                            // This message becomes the exception text. Because StopMessage is set,
                            // the catch rethrows with the same text.
                            throw new System.Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString());
                        }
                    }

                    InParams.Dispose();
                    InParams = new CimMethodParametersCollection();
                    InParams.Add(CimMethodParameter.Create("Adapters", TeamMembersList.ToArray(), CimType.ReferenceArray, CimFlags.In));
                    InParams.Add(CimMethodParameter.Create("TeamMode", szInput_TeamMode, CimFlags.In));
                    InParams.Add(CimMethodParameter.Create("TeamName", szInput_TeamName, CimFlags.In));
                    if (iNewTeamProfileID != 0)
                    {
                        InParams.Add(CimMethodParameter.Create("PerformanceProfile", iNewTeamProfileID, CimFlags.In));
                    }
                    //Create New Team
                    CimMethodResult CreateTeamResult = IntelNetQueryObject.InvokeMethod("IANet_TeamOfAdapters", "CreateTeam2Ex", InParams, -1);
                    InParams.Dispose();

                    // The TeamPath out parameter is re-read through GetUpdatedObject before it is
                    // stored for output.
                    NewTeam = IntelNetQueryObject.GetUpdatedObject((CimInstance)CreateTeamResult.OutParameters["TeamPath"].Value);
                }
                else
                {
                    // A count mismatch reaches the catch with StopMessage still null, so it yields
                    // the generic error.
                    throw new Exception("");
                }

            }
            catch
            {
                // Any exception from the try block lands here. Only a device stop message is
                // turned into a terminating exception.
                if (StopMessage != null)
                {
                    throw new System.Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString());
                }
                // Other failures become one non-terminating error. Its target object is
                // Input_TeamMembers, which is null in the MemberName parameter set.
                WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToCreateTeam),
                        OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_TeamMembers));
            }
            finally
            {
                // Runs whether creation succeeded, failed, or rethrew.
                IntelNetQueryObject.CleanUp();
            }
        }

        //Write objects and warnings
        protected override void EndProcessing() {
            //WRITE OBJECTS
            if (NewTeam != null)
            {
                // Writing happens here rather than in ProcessRecord, so the team is emitted once
                // after all validation is done.
                WriteObject(NewTeam, true);
            }
            if (ValidationMethodResult != null)
            {
                // Warnings come only from member validation; the name and profile validation
                // results are not searched for warnings.
                string szWarning = CommonCode.GetWarningMessage(ValidationMethodResult, this);
                if (szWarning != null)
                {
                    WriteWarning(szWarning);
                }
            }
        }
    }//Cmdlet End
}
