/*
 * Creates VLANs on each resolved parent, which can be an adapter or an ANS team, through the
 * IANet_802dot1QVLANService associated with the adapter. The VLAN IDs are joined into one
 * comma-separated string, checked with ValidateCreateVLAN, then created in a single
 * CreateMultipleVLANs call per parent. A failure on one parent is written as a non-terminating
 * error and the next parent is tried. The created VLAN objects are collected and all written in
 * EndProcessing.
 */
using System;
using System.Collections.Generic; //for working w/lists
using System.Management.Automation; //Windows PowerShell namespace
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.VLAN
{
    /// <summary>
    ///   This cmdlet is used to create VLANs on Intel adapters and ANS teams.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "IntelNetVLAN", 
            DefaultParameterSetName = "ParentName", 
            SupportsShouldProcess = false, 
            ConfirmImpact = ConfirmImpact.None)]
    internal class AddIntelNetVlan : PSCmdlet
    {
        #region CMDLET Parameters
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
                    ValueFromPipeline = true,
                    ParameterSetName = "Parent")]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return Input_Parent; }
            set { Input_Parent = value; }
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
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> NewVlanList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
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
            SetCommonVariables();
            // VLANID is mandatory and cannot be empty, so index 0 exists. For example,
            // {"10","20","30"} becomes "10,20,30".
            String szVLANIDs = szInput_VLANIDs[0];
            for (int i = 1; i < szInput_VLANIDs.Length; i++)
            {
                szVLANIDs += "," + szInput_VLANIDs[i];
            }
            foreach (CimInstance moParent in ParentList)
            {
                CimInstance moResult = null;
                CimInstance moAdapter = null;
                CimInstance moService = null;
                try
                {
                    CimMethodParametersCollection mopServiceParams = new CimMethodParametersCollection();
                    mopServiceParams.Add(CimMethodParameter.Create("VLANNumbers", szVLANIDs, CimFlags.In));
                    mopServiceParams.Add(CimMethodParameter.Create("Name", "AutoGenerateVlanNames", CimFlags.In));
                    CimMethodResult mrServiceResult=null;
                    // A team's VLANs sit on its logical adapter, found by matching DeviceID to the
                    // team's Name, and validation runs on that adapter's VLAN service rather than
                    // on the team.
                    if (CommonCode.ValidateClass(moParent, "IANet_TeamOfAdapters"))
                    {
                        string szWQL = IntelNetQueryObject.WQLWhereFormat(new string[] { "DeviceID" }, new string[] { moParent.CimInstanceProperties["Name"].Value.ToString() }, new[] { "=" });
                        moAdapter = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_LogicalEthernetAdapter", szWQL));
                        CimInstance[] mosAssociatedServices = IntelNetQueryObject.AssociationQuery(moAdapter, "IANet_802dot1QVLANService");
                        moService = CommonCode.First(mosAssociatedServices);
                        // With no associated service there is nothing to create VLANs on. Because
                        // moResult is still null, the parent fails with the generic
                        // FailedToAddVlan message.
                        if (mosAssociatedServices.Length == 0)
                        {//We need to cancel this entirely;
                            throw new System.Exception("");
                        }
                        mrServiceResult = IntelNetQueryObject.InvokeMethod(moService, "ValidateCreateVLAN", mopServiceParams);
                        moResult = CommonCode.GetStopMessage(mrServiceResult);
                        if (moResult != null)
                        {//We need to cancel this entirely;
                            throw new System.Exception("");
                        }
                    }
                    else
                    { 
                        // A physical adapter checks the request itself first, and only then is its
                        // VLAN service looked up for the create call.
                        moAdapter = moParent;
                        mrServiceResult = IntelNetQueryObject.InvokeMethod(moAdapter, "ValidateCreateVLAN", mopServiceParams);
                        moResult = CommonCode.GetStopMessage(mrServiceResult);
                        if (moResult != null)
                        {//We need to cancel this entirely;
                            throw new System.Exception("");
                        }
                        CimInstance[] mosAssociatedServices = IntelNetQueryObject.AssociationQuery(moAdapter, "IANet_802dot1QVLANService");
                        moService = CommonCode.First(mosAssociatedServices);
                        if (mosAssociatedServices.Length == 0)
                        {//We need to cancel this entirely;
                            throw new System.Exception("");
                        }
                    }
                    // The create call gets a new collection carrying only VLANNumbers. The
                    // AutoGenerateVlanNames name parameter is sent only to ValidateCreateVLAN.
                    mopServiceParams.Dispose();     
                    mopServiceParams = new CimMethodParametersCollection();
                    mopServiceParams.Add(CimMethodParameter.Create("VLANNumbers", szVLANIDs, CimFlags.In));
                    CimMethodResult mrResult = IntelNetQueryObject.InvokeMethod(moService, "CreateMultipleVLANs", mopServiceParams);
                    mopServiceParams.Dispose();
                    // VLANpath holds the created VLAN objects. Each one is passed through
                    // GetUpdatedObject before it is kept for output.
                    CimInstance[] moAllVlans = (CimInstance[])mrResult.OutParameters["VLANpath"].Value;
                    foreach (CimInstance moEachVlan in moAllVlans)
                    {
                        NewVlanList.Add(IntelNetQueryObject.GetUpdatedObject(moEachVlan));
                    }
                }
                catch
                {
                    if (moResult != null)
                    {
                        // For a team parent, moAdapter is the logical adapter. It is still null if
                        // the failure came before that adapter was looked up.
                        WriteError(new ErrorRecord(new System.Exception(moResult.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, moAdapter));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new System.Exception(OutputMessages.FailedToAddVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, moAdapter));
                    }
                }
                finally
                { 
                    // Runs after each parent, whether it succeeded or failed.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }
        // This method will be called once at the end of pipeline execution
        protected override void EndProcessing()
        {
            foreach (CimInstance moNewVlan in NewVlanList)
            {
                WriteObject(moNewVlan, true);
            }
        }
        #endregion
        #region Data Checking Routines
        /// <summary>
        /// Gets the parent objects on which the VLANs are created
        /// </summary>
        protected void SetCommonVariables()
        {
            // Rebuilt on each record from either ParentName or the piped Parent objects, so each
            // record works only on its own parents.
            ParentList.Clear();
            ParentList = IntelNetQueryObject.GetParentObject(this, false, szInput_ParentName, Input_Parent);
        }
        #endregion
    }
}
