/*
 * Removes ANS VLANs in two phases. ProcessRecord collects the VLAN objects, either looked up from
 * parents and VLAN IDs or taken from piped IANet_VLAN objects. EndProcessing then removes them one
 * by one, each in its own try block, so a failed removal is written as a non-terminating error and
 * the remaining VLANs are still removed.
 */
using System;
using System.Collections.Generic; //for working w/lists
using System.Management.Automation; //Windows PowerShell namespace
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.VLAN
{
    /// <summary>
    ///   This cmdlet is used to remove VLANs from Intel adapters and ANS teams.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "IntelNetVLAN", 
            DefaultParameterSetName = "ParentName", 
            SupportsShouldProcess = false, 
            ConfirmImpact = ConfirmImpact.None)]
    internal class RemoveIntelNetVlan : PSCmdlet
    {
        #region CMDLET Parameters
        #region PIPED PARAMETER
        private CimInstance[] Input_Piped_Vlans = null;
        [Parameter(Mandatory = true,
                    ValueFromPipeline = true,
                    ValueFromPipelineByPropertyName = true,
                    ParameterSetName = "Vlan")]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Vlan
        {
            get { return Input_Piped_Vlans; }
            set { Input_Piped_Vlans = value; }
        }
        #endregion

        #region NON-PIPED PARAMETER

        [Parameter(Mandatory = true,
                    ValueFromPipeline = false,
                    ParameterSetName = "ParentName")]
        [ValidateNotNullOrEmpty]
        public String[] ParentName
        {
            get { return szInput_ParentName; }
            set { szInput_ParentName = value; }
        }

        [Parameter(Mandatory = true,
                    ValueFromPipeline = false,
                    ParameterSetName = "Parent")]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return moInput_Parent; }
            set { moInput_Parent = value; }
        }
        
        [Parameter(Mandatory = true,
                    ValueFromPipeline = false,
                    ParameterSetName = "ParentName")]
        [Parameter(Mandatory = true,
                    ValueFromPipeline = false,
                    ParameterSetName = "Parent")]
        [ValidateNotNullOrEmpty]
        public String[] VLANID
        {
            get { return szInput_VLANIDs; }
            set { szInput_VLANIDs=value; }
        }
        #endregion
        #endregion
        #region CLASS VARIABLES
        /// <summary>
        /// VLANs gathered during ProcessRecord and removed only in EndProcessing.
        /// </summary>
        private List<CimInstance> RemoveVlanArray = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private String[] szInput_ParentName = null;
        private CimInstance[] moInput_Parent = null;
        private string[] szInput_VLANIDs = null;
        #endregion

        #region OVERIDE FUNCTIONS
        // This method gets called once for each cmdlet in the pipeline when the pipeline starts executing
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        // This method gets called once for each input record
        protected override void ProcessRecord()
        {
            SetCommonVariables();
            // A parent was given in either form, so the Parent or ParentName set is in use and the
            // VLANs are looked up by ID under those parents.
            if (!((moInput_Parent == null) && (szInput_ParentName == null)))
            {
                // The assignment replaces the list with the lookup result instead of adding to it.
                RemoveVlanArray = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);
            }
            else
            {
                // Only the Vlan set reaches this branch. Its objects are appended, so VLANs piped
                // across several records are all kept for EndProcessing.
                foreach (CimInstance moVlan in Input_Piped_Vlans)
                {
                    if (CommonCode.ValidateClass(moVlan, "IANet_VLAN"))
                    {
                        RemoveVlanArray.Add(moVlan);
                    }
                    else
                    {
                        // An object of another class is reported and skipped, and the rest of the
                        // input is still collected.
                        WriteError(new ErrorRecord(new System.Exception(string.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                    }
                }
            }
        }

        // This method will be called once at the end of pipeline execution
        protected override void EndProcessing()
        {
            foreach (CimInstance moVlan in RemoveVlanArray)
            {
                try
                {
                    IntelNetQueryObject.RemoveObject(moVlan);
                }
                catch
                {
                    // The error target is the piped Vlan input, not the VLAN that failed to be
                    // removed.
                    WriteError(new ErrorRecord(new System.Exception(OutputMessages.FailedToRemoveVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                }
                finally
                { 
                    // Runs after every removal attempt, whether it succeeded or not.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }
        #endregion
        #region Data Checking Routines
        protected void SetCommonVariables()
        {
            ParentList.Clear();
            // Called in every parameter set. In the Vlan set both parent inputs are null when
            // GetParentObject runs.
            ParentList = IntelNetQueryObject.GetParentObject(this, false, szInput_ParentName, moInput_Parent);
        }
        #endregion
    }
}
