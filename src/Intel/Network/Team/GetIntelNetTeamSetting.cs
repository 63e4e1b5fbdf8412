/*
 * Writes the settings of ANS teams, chosen by name or by team instances from the pipeline, and can
 * narrow them to one setting by display name or registry keyword. BeginProcessing checks
 * administrator rights and ANS installation and opens the query object. Each ProcessRecord call
 * checks the two parameter pairs and resolves the teams into TeamList. It reports unmatched inputs
 * as non-terminating errors, then writes each team's settings one by one, with teams taken in
 * TeamName order.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.Team
{
    [Cmdlet(VerbsCommon.Get, "IntelNetTeamSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetTeamSetting : PSCmdlet
    {
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private string[] szInput_TeamName = null;
        private CimInstance[] Input_Piped_Teams;
        private string szInput_DisplayName = null;
        private string szInput_RegistryKeyword = null;
        /// <summary>
        /// Rebuilt on every ProcessRecord call, so teams from one pipeline record are not carried
        /// into the next.
        /// </summary>
        private List<CimInstance> TeamList = new List<CimInstance>();
        /// <summary>
        /// Set to the registry keyword when one was given, otherwise to the display name, which may
        /// itself be null.
        /// </summary>
        private string szSettingName = null;

        /// <summary>
        /// Accepts team instances piped directly or bound from a Team property of piped objects.
        /// Because ProcessRecord runs once per record, each piped team is resolved and written in
        /// its own call.
        /// </summary>
        [Parameter(Mandatory = false,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Team
        {
            set { Input_Piped_Teams = value; }
            get { return Input_Piped_Teams; }
        }


        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] TeamName
        {
            set { szInput_TeamName = value; }
            get { return szInput_TeamName; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string DisplayName
        {
            set { szInput_DisplayName = value; }
            get { return szInput_DisplayName; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string RegistryKeyword
        {
            set { szInput_RegistryKeyword = value; }
            get { return szInput_RegistryKeyword; }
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
            SetCommonVariablesAndCheckForConflicts();

            // sort the list
            CimInstance[] SortedTeamList = CommonCode.Sort(TeamList.ToArray(), "TeamName");

            foreach (CimInstance Team in SortedTeamList)
            {
                // Both filters go to GetTeamSettings unchanged; CheckForConflictingParameters has
                // already put this pair through the MutuallyExclusive check.
                CimInstance[] AllSettings = IntelNetQueryObject.GetTeamSettings(Team, szInput_RegistryKeyword, szInput_DisplayName);

                //write the settings
                WriteObject(AllSettings, true);
            }
        }

        /// <summary>
        /// Each pair goes through CommonCode.MutuallyExclusive. A failure on either pair throws
        /// InvalidParameterSet as a terminating error before any team is looked up.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(false, szInput_TeamName, Input_Piped_Teams))
            { throw new Exception(OutputMessages.InvalidParameterSet); }

            if (!CommonCode.MutuallyExclusive(false, szInput_DisplayName, szInput_RegistryKeyword))
            { throw new Exception(OutputMessages.InvalidParameterSet); }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            List<object> NotFoundList = new List<object>();
            // Passes null for the member filter, which this cmdlet does not offer.
            TeamList = IntelNetQueryObject.GetTeamObjects(true, NotFoundList, szInput_TeamName, Input_Piped_Teams, null);

            foreach (object TheObject in NotFoundList)
            {
                WriteError(new System.Management.Automation.ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Team")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidArgument, TheObject));
            }

            if (szInput_RegistryKeyword != null)
            {
                szSettingName = szInput_RegistryKeyword;
            }
            else
            {
                szSettingName = szInput_DisplayName;
            }

        }
    }
}
