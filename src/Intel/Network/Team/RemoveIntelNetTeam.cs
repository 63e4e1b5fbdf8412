/*
 * Deletes ANS teams chosen by name or by team instances, which may be piped in. For each pipeline
 * record the teams are resolved and unmatched inputs are reported. Each team is then validated for
 * removal before RemoveTeam is called. A stop message or any exception becomes a non-terminating
 * error for that team only, so the remaining teams are still processed, and CleanUp runs after
 * every team.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.Team
{
    [Cmdlet(VerbsCommon.Remove, "IntelNetTeam", DefaultParameterSetName = "TeamName", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class RemoveIntelNetTeam : PSCmdlet
    {
        private List<CimInstance> TeamList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;

        private string[] szInput_TeamName = null;
        private CimInstance[] Input_Piped_Teams;

        /// <summary>
        /// Team and TeamName are each mandatory in their own parameter set, so one of
        /// Input_Piped_Teams and szInput_TeamName stays null.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true,
            ParameterSetName = "Team")]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Team
        {
            set { Input_Piped_Teams = value; }
            get { return Input_Piped_Teams; }
        }

        [Parameter(Mandatory = true,
            ValueFromPipeline = false,
            ParameterSetName = "TeamName")]
        [ValidateNotNullOrEmpty()]
        public string[] TeamName
        {
            set { szInput_TeamName = value; }
            get { return szInput_TeamName; }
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
            SetCommonVariables();

            foreach (CimInstance Team in TeamList)
            {
                CimInstance StopOrError = null;
                try
                {
                    // Validation runs first, so a stop message prevents RemoveTeam from being
                    // called for this team.
                    CimMethodResult RemoveTeamMethodResult = IntelNetQueryObject.ValidateRemoveTeam(Team);
                    StopOrError = CommonCode.GetStopMessage(RemoveTeamMethodResult);
                    if (StopOrError != null)
                    { throw new Exception(""); }

                    IntelNetQueryObject.RemoveTeam(Team);
                }
                catch
                {
                    // A non-null StopOrError means validation refused the removal, and its
                    // MessageText becomes the error text. Any other exception gets the generic
                    // FailedToRemoveTeam text.
                    if (StopOrError != null)
                    {
                        WriteError(new System.Management.Automation.ErrorRecord(new Exception(String.Format(StopOrError.CimInstanceProperties["MessageText"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TeamList));
                    }
                    else
                    {
                        WriteError(new System.Management.Automation.ErrorRecord(new Exception(String.Format(OutputMessages.FailedToRemoveTeam)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TeamList));
                    }
                }
                finally
                {
                    IntelNetQueryObject.CleanUp();
                }
            }

        }

        /// <summary>
        /// Reassigns TeamList on each ProcessRecord call, so teams from an earlier pipeline record
        /// are not removed a second time.
        /// </summary>
        protected void SetCommonVariables()
        {
            List<object> NotFoundList = new List<object>();
            TeamList = IntelNetQueryObject.GetTeamObjects(false, NotFoundList, szInput_TeamName, Input_Piped_Teams, null);

            foreach (object TheObject in NotFoundList)
            {
                WriteError(new System.Management.Automation.ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Team")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TheObject));
            }
        }
    }
}
