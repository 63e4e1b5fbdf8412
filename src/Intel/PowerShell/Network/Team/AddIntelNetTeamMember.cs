/*
 * Adds network adapters to an existing adapter team through the root\intelncs2 CIM namespace.
 * BeginProcessing checks rights and the service and creates the query object. Each ProcessRecord
 * resolves the adapters from names or piped instances, finds the team by TeamName and then by
 * Team, and asks the team to validate the whole batch. It then creates one
 * IANet_TeamedMemberAdapter association per adapter. TeamDevice and MethodResult carry over from
 * ProcessRecord to EndProcessing, which writes the refreshed team and any warning from the last
 * validation call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.IO;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Team
{
    [Cmdlet(VerbsCommon.Add, "IntelNetTeamMember", DefaultParameterSetName = "AdapterName", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    internal class AddIntelNetTeamMember : PSCmdlet
    {
        /// <summary>
        /// Adapters resolved for the current record; replaced on every ProcessRecord call and never
        /// empty once SetCommonVariablesAndCheckForConflicts returns.
        /// </summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Team being extended; set in ProcessRecord, refreshed after each member is added, and
        /// written out by EndProcessing.
        /// </summary>
        private CimInstance TeamDevice = null;
        private IntelNetWMIQuery IntelNetQueryObject = null;
        /// <summary>
        /// Result of the last ValidateAddAdaptersEx call, kept so EndProcessing can pull warnings
        /// from it; stays null if validation never ran.
        /// </summary>
        private CimMethodResult MethodResult = null;

        #region "Cmdlet Properties"

        private CimInstance[] Input_Piped_Adapter;

        [ParameterAttribute(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Adapter")]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapter; }
            set { this.Input_Piped_Adapter = value; }

        } //Adapter Closing

        private string szInput_TeamName;

        [ParameterAttribute(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "AdapterName")]
        [ParameterAttribute(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "Adapter")]
        public string TeamName
        {
            get { return szInput_TeamName; }
            set { this.szInput_TeamName = value; }

        } //TeamName Closing

        private string[] szInput_AdapterName;
        [ParameterAttribute(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "AdapterName")]
        public string[] Name
        {
            get { return szInput_AdapterName; }
            set { this.szInput_AdapterName = value; }

        } //Name Closing

        #endregion //Cmdlet Properties End


        #region "Cmdlet Functionality"

        #region "Cmdlet Functionality: BeginProcessing"
        //BeginProcessing() called once at start of Cmdlet
        protected override void
            BeginProcessing()
        {
            //Check if user is admin
            CommonCode.AdminCheck();

            //Check if Intel ANS service is installed
            CommonCode.ANSInstallCheck();

            // Create query object from WMI Namespace in management scope
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");

        } //BeginProcessing Closing
        #endregion


        #region "Cmdlet Functionality: ProcessRecord"
        //ProcessRecord runs for every object piped in
        protected override void
            ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            #region Get Team: Start
            // The first lookup matches the TeamName property, and only if nothing is found does
            // the code retry against the Team property. A miss on both ends the cmdlet with a
            // terminating error naming TeamName.
            string szQuery = IntelNetQueryObject.WQLWhereFormat(new string[] { "TeamName" }, new string[] { szInput_TeamName }, new string[] { "=" });
            TeamDevice = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamofAdapters", szQuery));

            if (TeamDevice == null)
            {
                szQuery = IntelNetQueryObject.WQLWhereFormat(new string[] { "Team" }, new string[] { szInput_TeamName }, new string[] { "=" });
                TeamDevice = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_TeamofAdapters", szQuery));

                if (TeamDevice == null)
                {
                    ThrowTerminatingError(new ErrorRecord(
                        new Exception(String.Format(OutputMessages.InvalidString, "TeamName")),
                        OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szInput_TeamName));
                }
            }
            #endregion

            #region main cmdlet code
           CimInstance StopMessage = null;
            try
            {
                CimInstance AdapterMemberClass = IntelNetQueryObject.GetClassDefObj("IANet_TeamedMemberAdapter");
                CimMethodParametersCollection myParms = new CimMethodParametersCollection();
                // All adapters go to ValidateAddAdaptersEx in one reference array together with
                // the team's own TeamMode, so the batch is checked once before any association is
                // created; a stop message means no member is added.
                myParms.Add(CimMethodParameter.Create("Adapters", AdapterList.ToArray(), CimType.ReferenceArray, CimFlags.In));
                myParms.Add(CimMethodParameter.Create("TeamMode", TeamDevice.CimInstanceProperties["TeamMode"].Value, CimFlags.In));
                MethodResult = IntelNetQueryObject.InvokeMethod(TeamDevice, "ValidateAddAdaptersEx", myParms);
                StopMessage = CommonCode.GetStopMessage(MethodResult);

                if (StopMessage != null)
                {
                    // The empty exception only jumps to the catch block, which builds the error
                    // text from the stop message's MessageText.
                    throw new Exception("");
                }

                foreach (CimInstance Adapter in AdapterList)
                {
                    // Each membership is a new IANet_TeamedMemberAdapter association instance
                    // built from the class definition fetched above, linking the team as
                    // GroupComponent to the adapter as PartComponent.
                    CimInstance CreatedObject = new CimInstance(AdapterMemberClass);
                    CreatedObject.CimInstanceProperties["GroupComponent"].Value = TeamDevice;
                    CreatedObject.CimInstanceProperties["PartComponent"].Value = Adapter;
                    IntelNetQueryObject.CreateObject(CreatedObject);

                    // Refetching after each creation keeps the team reference current for the next
                    // association and for the output in EndProcessing.
                    TeamDevice = IntelNetQueryObject.GetUpdatedObject(TeamDevice);
                }
            }
            catch
            {
                // Any failure in the try block ends the cmdlet: the provider's message is used
                // when validation stopped, otherwise a generic add-member failure tied to the team
                // name.
                if (StopMessage != null)
                {
                     this.ThrowTerminatingError(new ErrorRecord(
                        new Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString()),
                        OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, AdapterList));
                }
                else
                {
                    this.ThrowTerminatingError(new ErrorRecord(
                        new Exception(OutputMessages.FailedToAddMember),
                        OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szInput_TeamName));
                }
            }
            finally
            {
                // Runs on success and also while the terminating error thrown in the catch block
                // propagates.
                IntelNetQueryObject.CleanUp();
            }
            #endregion
        } //ProcessRecord Closing
        #endregion


        #region "Cmdlet Functionality: EndProcessing"
        protected override void
            EndProcessing()
        {
            // Writes the team as refreshed by the last add; the warning check after it reads
            // MethodResult from the same ProcessRecord call, and a null warning writes nothing.
            WriteObject(TeamDevice, true);

            //Check for any meaningful warning messages sent by the indication providors
            String szWarningMessage = CommonCode.GetWarningMessage(MethodResult, this);

            if (szWarningMessage != null)
            {
                WriteWarning(szWarningMessage);
            }
            
       } //EndProcessing Closing
        #endregion
        #endregion //Cmdlet Functionality End


        #region Common Code

        #region "CheckForConflictingParameters"
        //Checks for any parameter that must not appear together.
        protected void CheckForConflictingParameters()
        {
            // The adapter sources (Name and piped Adapter) and the team name are each checked with
            // CommonCode.MutuallyExclusive; any failure is reported as an invalid parameter set.
            if(!CommonCode.MutuallyExclusive(true, szInput_AdapterName, Input_Piped_Adapter))
            {
                throw  new Exception(OutputMessages.InvalidParameterSet);
            }

            if (!CommonCode.MutuallyExclusive(true, szInput_TeamName))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

        } //CheckForConflictingParameters Closing
   #endregion //CheckForConflictingParameters Closing

        #region "SetCommonVariablesAndCheckForConflicts"
        //Begins the CheckForConflictingParameters()
        //Only runs for ProcessRecord, not BeginProcessing or EndProcessing 
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            // Turns names or piped instances into adapter objects; an empty result is treated as a
            // bad Name and stops the record with an exception before the team is looked up.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_AdapterName, Input_Piped_Adapter);

            if (AdapterList.Count == 0)
            {
                throw new Exception(String.Format(OutputMessages.InvalidString, "Name"));
            }
        } //SetCommonVariablesAndCheckForConflicts
        #endregion //SetCommonVariablesAndCheckForConflicts Closing

        #endregion
    }
}
