/*
 * Creates one ANS team from adapters given by name or as CIM instances, in a chosen team mode and
 * with an optional performance profile. ProcessRecord resolves the adapters and reports any that
 * are missing or in recovery mode. It then runs a fixed chain of checks before calling CreateTeam:
 * member count, members and mode, team name, and the profile if one was given. A validation stop
 * message becomes a terminating error carrying its MessageText, while any other failure becomes a
 * non-terminating FailedToCreateTeam error. The created team and any warning from the member
 * validation are written later, in EndProcessing.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.Team
{
    [Cmdlet(VerbsCommon.New, "IntelNetTeam", DefaultParameterSetName = "MemberName", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class NewIntelNetTeam : PSCmdlet
    {
        /// <summary>
        /// Set only when CreateTeam returns; EndProcessing writes it only if it is non-null.
        /// </summary>
        private CimInstance NewTeam = null;
        private List<CimInstance> NewTeamList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;

        /// <summary>
        /// Kept as a field so that EndProcessing can read warnings from the member-and-mode
        /// validation after the team has been written.
        /// </summary>
        private CimMethodResult ValidationMethodResult = null;
        private string[] szInput_TeamMemberNames = null;
        private CimInstance[] Input_TeamMembers = null;
        private string szInput_TeamMode;
        private string szInput_TeamName = null;
        private string szInput_ProfileName;

        /// <summary>
        /// Names and instances belong to separate parameter sets, so only one of
        /// szInput_TeamMemberNames and Input_TeamMembers is bound and the other stays null.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipeline = false,
            ParameterSetName = "MemberName")]
        public string[] TeamMemberNames
        {
            set { szInput_TeamMemberNames = value; }
            get { return szInput_TeamMemberNames; }
        }


        [Parameter(Mandatory = true,
            ValueFromPipeline = false,
            ParameterSetName = "Member")]
        public Microsoft.Management.Infrastructure.CimInstance[] TeamMembers
        {
            set { Input_TeamMembers = value; }
            get { return Input_TeamMembers; }
        }

        [Parameter(Mandatory = true,
            ValueFromPipeline = false,
            ParameterSetName = "MemberName")]
        [Parameter(Mandatory = true,
            ValueFromPipeline = false,
            ParameterSetName = "Member")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("AdapterFaultTolerance", "AdaptiveLoadBalancing", "StaticLinkAggregation", "IEEE802_3adDynamicLinkAggregation", "SwitchFaultTolerance", "VirtualMachineLoadBalancing")]
        public string TeamMode
        {
            set { szInput_TeamMode = value; }
            get { return szInput_TeamMode; }
        }

        [Parameter(Mandatory = true,
           ValueFromPipeline = false,
           ParameterSetName = "MemberName")]
        [Parameter(Mandatory = true,
            ValueFromPipeline = false,
            ParameterSetName = "Member")]
        public string TeamName
        {
            set { szInput_TeamName = value; }
            get { return szInput_TeamName; }
        }

        /// <summary>
        /// ProcessRecord strips the '+' from 'Storage+VirtualizationServer' before it parses the
        /// name as a perfProfileFilter value.
        /// </summary>
        [Parameter(Mandatory = false,
           ValueFromPipeline = false,
           ParameterSetName = "MemberName")]
        [Parameter(Mandatory = false,
            ValueFromPipeline = false,
            ParameterSetName = "Member")]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("StandardServer", "WebServer", "VirtualizationServer", "StorageServer", "Storage+VirtualizationServer", "LowLatency")]
        public string ProfileName
        {
            set { szInput_ProfileName = value; }
            get { return szInput_ProfileName; }
        }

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

        protected override void ProcessRecord()
        {
            // Declared outside the try so the catch can tell a validation stop (non-null, with a
            // MessageText property) apart from any other failure (null).
            CimInstance StopOrError = null;

            try
            {
                List<object> NotFoundList = new List<object>();
                List<object> RecoveryModeList = new List<object>();

                List<CimInstance> FinalMembersAdapterObjectList = new List<CimInstance>();
                // Unresolved names or instances go into NotFoundList and are reported below; the
                // command carries on with the adapters that were found.
                FinalMembersAdapterObjectList = IntelNetQueryObject.GetAdapterObjects(false, NotFoundList, szInput_TeamMemberNames, Input_TeamMembers);

                foreach (object TheObject in NotFoundList)
                {
                    WriteError(new System.Management.Automation.ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TheObject));
                }

                // Adapters reported as being in recovery mode are collected in RecoveryModeList,
                // and each is written as a DeviceInRecoveryMode error.
                CommonCode.CheckForRecoveryMode(IntelNetQueryObject, RecoveryModeList, FinalMembersAdapterObjectList);

                foreach (object TheObject in RecoveryModeList)
                {
                    WriteError(new System.Management.Automation.ErrorRecord(new Exception(OutputMessages.DeviceInRecoveryMode), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TheObject));
                }

                //verify that every requested member was found
                if (!((szInput_TeamMemberNames == null) || (FinalMembersAdapterObjectList.Count == szInput_TeamMemberNames.Length)) || ((Input_TeamMembers != null) && (FinalMembersAdapterObjectList.Count != Input_TeamMembers.Length)))
                {
                    // An empty message is enough here, because StopOrError is still null and the
                    // catch writes FailedToCreateTeam. For example, three names with only two
                    // adapters found gives 2 != 3 and lands here; with instances, the found count
                    // must equal Input_TeamMembers.Length.
                    throw new Exception("");
                }

                //validate the new team members
                ValidationMethodResult = IntelNetQueryObject.ValidateMembersAndModeOnNewTeam(FinalMembersAdapterObjectList.ToArray(), szInput_TeamMode);

                // A non-null stop message aborts creation, and the catch rethrows its MessageText
                // as a terminating error. Warnings in the same result are left for EndProcessing.
                StopOrError = CommonCode.GetStopMessage(ValidationMethodResult);
                if (StopOrError != null)
                { throw new Exception(""); }

                //validate the team name, make sure it's not in use or blank
                CimMethodResult ValidateNewTeamMethodResult = IntelNetQueryObject.ValidateNewTeamName(szInput_TeamName);
                // The same stop check is applied to the result of the team name validation.
                StopOrError = CommonCode.GetStopMessage(ValidateNewTeamMethodResult);
                if (StopOrError != null)
                { throw new Exception(""); }

                int iProfileFilter = 0;
                uint iProfileId = 0;

                //validate the profile filter value
                if (szInput_ProfileName != null)
                {
                    // Removing '+' lets the ValidateSet value match a perfProfileFilter name. For
                    // example, 'Storage+VirtualizationServer' becomes
                    // 'StorageVirtualizationServer', and Enum.Parse, ignoring case, turns that
                    // into its numeric value.
                    szInput_ProfileName = szInput_ProfileName.Replace("+", string.Empty);
                    iProfileFilter = Convert.ToInt32(Enum.Parse(typeof(perfProfileFilter), szInput_ProfileName, true));
                }

                // With no profile given, iProfileFilter stays 0 and so does iProfileId. Profile
                // validation is then skipped and CreateTeam receives 0.
                if (iProfileFilter != 0)
                {
                    // CommonCode.GetProfileId maps the filter value to the id that
                    // ValidateTeamProfile and CreateTeam receive.
                    iProfileId = CommonCode.GetProfileId(iProfileFilter);
                }

                // validate the profile
                if (iProfileId != 0)
                {
                    ValidateNewTeamMethodResult = IntelNetQueryObject.ValidateTeamProfile(FinalMembersAdapterObjectList.ToArray(), iProfileId);
                    StopOrError = CommonCode.GetStopMessage(ValidateNewTeamMethodResult);
                    if (StopOrError != null)
                    { throw new Exception(StopOrError.CimInstanceProperties["MessageText"].Value.ToString()); }
                }

                //Create the team
                NewTeam = IntelNetQueryObject.CreateTeam(FinalMembersAdapterObjectList.ToArray(), szInput_TeamMode, szInput_TeamName, iProfileId);
            }

            catch
            {
                if (StopOrError != null)
                {
                    // Throwing from the catch makes the validation message a terminating error;
                    // the finally block still runs CleanUp as this exception leaves.
                    throw new Exception(StopOrError.CimInstanceProperties["MessageText"].Value.ToString());
                }

                // Any other exception, including one from Enum.Parse or CreateTeam, is reduced to
                // this non-terminating error, and its own message is not shown.
                WriteError(new System.Management.Automation.ErrorRecord(new Exception(OutputMessages.FailedToCreateTeam), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, Input_TeamMembers));
            }
            finally
            {
                // Runs after success, after a written error, and after the rethrow from the catch.
                IntelNetQueryObject.CleanUp();
            }
        }

        /// <summary>
        /// Runs once after all input, so the warning appears below the results.
        /// ValidationMethodResult is set whenever member validation ran, so its warning can appear
        /// even if a later step stopped creation.
        /// </summary>
        protected override void EndProcessing()
        {
            if (NewTeam != null)
            {
                WriteObject(NewTeam, true);
            }

            // display warning after results have been returned
            if (ValidationMethodResult != null)
            {
                String szWarning = CommonCode.GetWarningMessage(ValidationMethodResult);
                if (szWarning != null)
                {
                    WriteWarning(szWarning);
                }
            }

        }
    }
}
