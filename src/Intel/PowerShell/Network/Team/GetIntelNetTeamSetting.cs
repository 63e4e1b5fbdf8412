/*
 * Writes the non-hidden IANet_TeamSetting objects of selected teams, optionally narrowed to one
 * registry keyword or one display name. Teams come from names or from pipeline input. Each
 * ProcessRecord validates the filters, resolves the team list and sorts it by TeamName. It then
 * builds one WQL WHERE clause per team and writes that team's matching settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Team {
    [Cmdlet(VerbsCommon.Get, "IntelNetTeamSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    internal class GetIntelNetTeamSetting : PSCmdlet {
        /// <summary>
        /// Filled per pipeline record through ValueFromPipeline or ByPropertyName, so each
        /// ProcessRecord sees only the current input's teams.
        /// </summary>
        private CimInstance[] Input_Piped_Teams;

        private IntelNetWMIQuery IntelNetQueryObject = null;
        /// <summary>
        /// Replaced on every record by SetCommonVariablesAndCheckForConflicts, so teams from
        /// earlier pipeline records are not carried over.
        /// </summary>
        private List<CimInstance> TeamList = new List<CimInstance>();
        
        //Filters
        private String szSettingName = null;
        private String[] szInput_TeamName = null;
        private string szInput_DisplayName = null;
        private string szInput_RegistryKeyword = null;

        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public CimInstance[] Team {
            get { return Input_Piped_Teams; }
            set { Input_Piped_Teams = value; }
        }
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String[] TeamName {
            get { return szInput_TeamName; }
            set { szInput_TeamName = value; }
        }
        //Input Filter
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string DisplayName {
            get { return szInput_DisplayName; }
            set { szInput_DisplayName = value; }
        }
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string RegistryKeyword {
            get { return szInput_RegistryKeyword; }
            set { szInput_RegistryKeyword = value; }
        }

        protected override void BeginProcessing() {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord() {
            //set and check common stuff - only unique WMI settings valid
            SetCommonVariablesAndCheckForConflicts();
            // Teams are sorted before querying, so settings come out grouped by team in TeamName
            // order.
            CimInstance[] SortedTeamList = CommonCode.Sort(TeamList.ToArray(), "TeamName");

            foreach (CimInstance Team in SortedTeamList) //Per Team Object
            {
                //Create Where condition based on the name of the team
                String szWhereCondition = null;
                // The conflict check allows only one of keyword and display name, so at most one
                // of these branches adds a filter.
                if (szInput_RegistryKeyword != null)
                {
                    // For a team named T and keyword K, the three columns and operators are joined
                    // with AND: ParentId = T, RegistryKeyword = K, and ExposeLevel !=
                    // HIDDEN_SETTING. Hidden settings are therefore never returned.
                    szWhereCondition = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "RegistryKeyword", "ExposeLevel" }, new string[] { Team.CimInstanceProperties["Name"].Value.ToString(), szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                }
                else if (szInput_DisplayName != null)
                {
                    szWhereCondition = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "DisplayName", "ExposeLevel" }, new string[] { Team.CimInstanceProperties["Name"].Value.ToString(), szInput_DisplayName, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                }
                else
                {
                    // With no setting filter, every non-hidden setting whose ParentId equals the
                    // team's Name is selected.
                    szWhereCondition = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "ExposeLevel" }, new string[] { Team.CimInstanceProperties["Name"].Value.ToString(), Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "!=" }, new string[] { "AND" });
                }
                // One query runs per team, and each result array is enumerated into separate
                // output objects.
                CimInstance[] SettingObjects = IntelNetQueryObject.WQLSelectQuery("IANet_TeamSetting", szWhereCondition, -1);
                //Write Output
                WriteObject(SettingObjects, true);
            }//Per Team
            IntelNetQueryObject.CleanUp();
        }

        protected void CheckForConflictingParameters() {
            // Team names and piped team objects are alternative ways to pick teams, so they cannot
            // be given together.
            if (!CommonCode.MutuallyExclusive(false, szInput_TeamName, Input_Piped_Teams)) {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }

            // The two setting filters are likewise exclusive, and either failure throws
            // InvalidParameterSet.
            if (!CommonCode.MutuallyExclusive(false, szInput_DisplayName, szInput_RegistryKeyword)) {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts() {
            CheckForConflictingParameters();
            // The conflict check must run first, so GetTeamObjects never receives both a name list
            // and piped teams.
            TeamList = IntelNetQueryObject.GetTeamObjects(this, true, szInput_TeamName, Input_Piped_Teams, null);

            // The registry keyword takes priority when recording the active setting filter;
            // otherwise the display name, possibly null, is used.
            if (szInput_RegistryKeyword != null) {
                szSettingName = szInput_RegistryKeyword;
            }
            else {
                szSettingName = szInput_DisplayName;
            }
        }//SetAndCheckCommonVar End
    }//Cmdlet End
}
