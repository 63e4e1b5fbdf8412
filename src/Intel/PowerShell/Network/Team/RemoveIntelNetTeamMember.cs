/*
 * Removes adapters from the team they belong to. Each ProcessRecord resolves adapters from names
 * or piped instances. For each adapter it finds its IANet_TeamedMemberAdapter association, deletes
 * it and records the refreshed team. EndProcessing writes all recorded teams. Failures are
 * reported per adapter as non-terminating errors, so one bad adapter does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Team
{
    [Cmdlet(VerbsCommon.Remove, "IntelNetTeamMember", DefaultParameterSetName = "AdapterName", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    internal class RemoveIntelNetTeamMember : PSCmdlet
    {
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Teams touched by a removal, collected across all records for output in EndProcessing; a
        /// team appears once per member removed from it.
        /// </summary>
        private List<CimInstance> ModifiedTeamList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;

        #region "Cmdlet Properties"

        private CimInstance[] Input_Piped_Adapter;
        [ParameterAttribute(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Adapter")]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapter; }
            set { this.Input_Piped_Adapter = value; }

        } //Adapter Closing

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
            SetCommonVariables();

            #region main cmdlet code
            // Each adapter gets its own try block and CleanUp call, so the loop continues after a
            // failed removal.
            foreach (CimInstance Adapter in AdapterList)
            {
                try
                {
                    CimInstance[] References = IntelNetQueryObject.ReferencesQuery(Adapter, "IANet_TeamedMemberAdapter");

                    // Exactly one association is expected. Zero means the adapter is not in a
                    // team, and more than one is ambiguous; both are reported as a failed removal
                    // without deleting anything.
                    if (References.Length == 1)
                    {
                        CimInstance Removal = CommonCode.First(References);
                        IntelNetQueryObject.RemoveObject(Removal);
                        // The local association instance still holds its GroupComponent after
                        // deletion, so the team can be refetched to show it without the removed
                        // member.
                        CimInstance TeamOBJ = IntelNetQueryObject.GetUpdatedObject((CimInstance)Removal.CimInstanceProperties["GroupComponent"].Value);
                        ModifiedTeamList.Add(TeamOBJ);
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveTeamMember), OutputMessages.FailedToRemoveTeamMember, ErrorCategory.InvalidOperation, Adapter));
                    }
                }
                catch
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveTeamMember), OutputMessages.FailedToRemoveTeamMember, ErrorCategory.InvalidOperation, Adapter));
                }
                finally
                {
                    IntelNetQueryObject.CleanUp();
                }
            }
            #endregion

        } //ProcessRecord Closing
        #endregion


        #region "Cmdlet Functionality: EndProcessing"
        protected override void
            EndProcessing()
        {
            // Emits teams only after all input has been processed, in the order their members were
            // removed.
            foreach (CimInstance TeamInstance in ModifiedTeamList)
            {
                WriteObject(TeamInstance, true);
            }

        } //EndProcessing Closing
        #endregion
        #endregion //Cmdlet Functionality End


        #region Common Code


        #region "SetCommonVariablesAndCheckForConflicts"
        //Only runs for ProcessRecord, not BeginProcessing or EndProcessing 
        protected void SetCommonVariables()
        {  
            // An empty adapter list is treated as a bad Name and throws, which ends the current
            // record before any removal.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_AdapterName, Input_Piped_Adapter);

            if(AdapterList.Count == 0)
            {
                throw new Exception(String.Format(OutputMessages.InvalidString, "Name"));
            }

        } //SetCommonVariablesAndCheckForConflicts
        #endregion //SetCommonVariablesAndCheckForConflicts Closing

        #endregion

    }
}
