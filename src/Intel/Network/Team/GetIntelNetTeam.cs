/*
 * Lists ANS teams as CIM instances, optionally narrowed by team name or by a member adapter.
 * BeginProcessing checks administrator rights and ANS installation before it opens the query
 * object. ProcessRecord then checks that the two filters don't conflict, resolves the teams,
 * reports each unmatched input as a non-terminating error, and writes the teams found, sorted by
 * TeamName.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.Team
{
    [Cmdlet(VerbsCommon.Get, "IntelNetTeam", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetTeam : PSCmdlet
    {
        /// <summary>
        /// Created in BeginProcessing against the root\intelncs2 namespace, so ProcessRecord relies
        /// on BeginProcessing having run first.
        /// </summary>
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private CimInstance Input_Adapters = null;
        private string[] szInput_TeamName = null;

        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance MemberOfTheTeam
        {
            set { Input_Adapters = value; }
            get { return Input_Adapters; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] TeamName
        {
            set { szInput_TeamName = value; }
            get { return szInput_TeamName; }
        }

        protected override void BeginProcessing()
        {
            // Both checks throw terminating exceptions, so when either fails no query object is
            // created and ProcessRecord never runs.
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
            List<CimInstance> TeamList = new List<CimInstance>();
            // Runs before the query, so a conflicting filter pair throws a terminating error and
            // nothing is written.
            CheckForConflictingParameters();
            List<object> NotFoundList = new List<object>();

            // GetTeamObjects puts inputs it could not match into NotFoundList, so the loop below
            // can report them while the teams that were found are still written.
            TeamList = IntelNetQueryObject.GetTeamObjects(true, NotFoundList, szInput_TeamName, null, Input_Adapters);

            foreach (object TheObject in NotFoundList)
            {
                WriteError(new System.Management.Automation.ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Team")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TheObject));
            }

            // sort the list
            CimInstance[] SortedTeamList = CommonCode.Sort(TeamList.ToArray(), "TeamName");

            //write the teams
            WriteObject(SortedTeamList, true);
        }

        protected void CheckForConflictingParameters()
        {
            //validate parameter set name is not passed with the Member parameter
            if (!CommonCode.MutuallyExclusive(false, szInput_TeamName, Input_Adapters))
            { throw new Exception(OutputMessages.InvalidParameterSet); }

        }
    }
}
