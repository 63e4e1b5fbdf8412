/*
 * Lists adapter teams from the root\intelncs2 WMI namespace, filtered by team name or by one
 * member adapter, and writes them sorted by TeamName. BeginProcessing runs the admin and install
 * checks and opens the query object once. Each ProcessRecord then checks the filters, fetches,
 * sorts and writes the teams, and calls CleanUp on the query object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Team {
    [Cmdlet(VerbsCommon.Get, "IntelNetTeam", DefaultParameterSetName="NameAndPass", SupportsShouldProcess=false,ConfirmImpact=ConfirmImpact.None)]
    internal class GetIntelNetTeam: PSCmdlet {
        private CimInstance Input_Adapters = null;
        private string[] szInput_TeamName = null;
        private IntelNetWMIQuery IntelNetQueryObject = null;

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance MemberOfTheTeam {
            get { return Input_Adapters; }
            set { Input_Adapters = value; }
        }
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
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
            List<CimInstance> TeamObjects = new List<CimInstance>();

            CheckForConflictingParameters();
            // At most one of the name list and the member adapter is non-null here, because the
            // conflict check above throws first.
            TeamObjects = IntelNetQueryObject.GetTeamObjects(this, true, szInput_TeamName, null, Input_Adapters);

            CimInstance[] SortedTeamObjects = CommonCode.Sort(TeamObjects.ToArray(), "TeamName");
            // Passing true enumerates the sorted array, so each team goes down the pipeline as its
            // own object.
            WriteObject(SortedTeamObjects, true);
            IntelNetQueryObject.CleanUp();
        }

        protected void CheckForConflictingParameters() {
            // A failed check throws a plain exception, which ends the command as a terminating
            // error instead of writing an error record.
            if (!CommonCode.MutuallyExclusive(false, szInput_TeamName, Input_Adapters)) {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }
        }
    }//Cmdlet End
}
