/*
 * Lists ANS VLANs, optionally limited to given parents and VLAN IDs. It writes them during each
 * ProcessRecord call instead of holding them until EndProcessing. Parents come from names or piped
 * objects, and those two forms are checked against each other first.
 */
using System;
using System.Collections.Generic; //for working w/lists
using System.Management.Automation; //Windows PowerShell namespace
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.VLAN
{
    /// <summary>
    ///   This cmdlet is used for get information about Intel ANS VLANs.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetVLAN", 
            DefaultParameterSetName = "NameAndPass", 
            SupportsShouldProcess = false, 
            ConfirmImpact = ConfirmImpact.None)]
    internal class GetIntelNetVlan : PSCmdlet
    {
        #region CMDLET Parameters
        #region NON-PIPED PARAMETER
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public String[] ParentName
        {
            get { return szInput_ParentName; }
            set { szInput_ParentName = value; }
        }

        [Parameter(Mandatory = false,
                    ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return Input_Parent; }
            set { Input_Parent = value; }
        }
        
        [Parameter(Mandatory = false,
                    ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public String[] VLANID
        {
            get { return szInput_VLANIDs; }
            set { szInput_VLANIDs=value; }
        }
        #endregion
        #endregion
        #region CLASS VARIABLES
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private List<CimInstance> VlanList = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();
        private String[] szInput_ParentName = null;
        private CimInstance[] Input_Parent = null;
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
            CheckForConflictingParameters();
            // ParentName and Parent are both optional, so both may be null when GetParentObject
            // builds ParentList.
            ParentList = IntelNetQueryObject.GetParentObject(this, true, szInput_ParentName, Input_Parent);
            // Output is skipped only when a parent filter was given and matched nothing, for
            // example a ParentName with no such parent. Without a filter, GetVlans is called with
            // whatever ParentList holds.
            if (!((szInput_ParentName != null || Input_Parent != null) && (ParentList.Count==0)))
            { 
                VlanList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);
                // The true flag writes each VLAN in the list as a separate pipeline object.
                WriteObject(VlanList, true);
            }
        }
        #endregion
        #region Data Checking Routines
        protected void CheckForConflictingParameters()
        {
            // ParentName and Parent throw InvalidParameterSet when CommonCode.MutuallyExclusive
            // rejects the pair.
            if (!CommonCode.MutuallyExclusive(false, szInput_ParentName, Input_Parent))
            {
                throw new System.Exception(OutputMessages.InvalidParameterSet);
            }
        }
        #endregion
    }
}
