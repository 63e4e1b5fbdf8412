/*
 * Deletes adapter teams picked by name or by piped team objects. Each ProcessRecord resolves the
 * teams, then looks up each team's IANet_LogicalEthernetAdapter, whose DeviceID matches the team's
 * Name, and removes that object. A failure on one team writes an error and moves on to the next
 * team. CleanUp is called after every team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Team {
    [Cmdlet(VerbsCommon.Remove, "IntelNetTeam", DefaultParameterSetName = "TeamName", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    internal class RemoveIntelNetTeam : PSCmdlet {
        /// <summary>
        /// Bound per pipeline record in the Team parameter set; the TeamName set fills
        /// szInput_TeamName instead.
        /// </summary>
        private CimInstance[] Input_Piped_Teams;

        private List<CimInstance> TeamList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private String[] szInput_TeamName = null;

        [Parameter(Mandatory = true, ParameterSetName = "Team", ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Team {
            get { return Input_Piped_Teams; }
            set { Input_Piped_Teams = value; }
        }
        [Parameter(Mandatory = true, ParameterSetName = "TeamName", ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String[] TeamName {
            get { return szInput_TeamName; }
            set { szInput_TeamName = value; }
        }

        protected override void BeginProcessing() {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord() {
            // TeamList is rebuilt for each record, so only the current input's teams are removed.
            SetCommonVariables();
            foreach (CimInstance Team in TeamList) //Per Team Object
            {
                try
                {
                    //Find the logical adapter of the team and remove it
                    String szWhereCondition = IntelNetQueryObject.WQLWhereFormat(new string[] { "DeviceID" }, new string[] { Team.CimInstanceProperties["Name"].Value.ToString() }, new string[] { "=" }, null);
                    CimInstance TeamAdapter = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_LogicalEthernetAdapter", szWhereCondition, -1));
                    // Removing the logical adapter object is the only deletion step for the team.
                    IntelNetQueryObject.RemoveObject(TeamAdapter);
                }
                catch
                {
                    // Errors are non-terminating, so one failed team does not stop the loop. The
                    // whole TeamList is attached as the target object.
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToRemoveTeam)),
                            OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, TeamList));
                }
                finally
                {
                    // Runs after each team, whether the removal succeeded or not.
                    IntelNetQueryObject.CleanUp();
                }
            }//Per Team
        }

        protected void SetCommonVariables() {
            // The name list and the piped teams come from separate mandatory parameter sets, so
            // exactly one of them is set.
            TeamList = IntelNetQueryObject.GetTeamObjects(this, false, szInput_TeamName, Input_Piped_Teams, null);
        }
    }//Cmdlet End
}
