/*
 * Renames Intel VLANs or changes their VLAN number through the root\intelncs2 CIM namespace. On
 * each pipeline record the target VLANs come either from parents, given by name or object and
 * optionally narrowed to one VLANID, or from piped IANet_VLAN instances. ProcessRecord writes the
 * new name and number into each instance and asks the VLAN's ValidateUpdate method to accept them.
 * It then saves the instance and keeps a re-read copy, and EndProcessing writes all kept copies. A
 * rejected or failed VLAN yields a non-terminating error, and the rest continue.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.VLAN
{
    [Cmdlet(VerbsCommon.Set, "IntelNetVLAN", DefaultParameterSetName = "NameAndPass")]
    internal class SetIntelNetVlan : PSCmdlet
    {
        #region cmdlet Parameters
        [Parameter(
            Mandatory = false,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true),
        ValidateNotNullOrEmpty()]
        public CimInstance[] Vlan
        {
            get { return Input_Piped_Vlans; }
            set { Input_Piped_Vlans = value; }
        }
        private CimInstance[] Input_Piped_Vlans;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String[] ParentName
        {
            set { szInput_ParentName = value; }
            get { return szInput_ParentName; }
        }
        private String[] szInput_ParentName = null;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Parent
        {
            set { moInput_Parent = value; }
            get { return moInput_Parent; }
        }
        private CimInstance[] moInput_Parent = null;

        /// <summary>
        /// A single ID, unlike the jumbo packet cmdlets, so with parent input at most one VLAN
        /// number narrows the search.
        /// </summary>
        [Parameter(
           Mandatory = false,
           ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String VLANID
        {
            set { szInput_VLANID = value; }
            get { return szInput_VLANID; }
        }
        private String szInput_VLANID = null;

        /// <summary>
        /// Taken as any object and converted to a 64-bit integer, so both numeric text and numbers
        /// are accepted.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public Object NewVLANID
        {
            set { Input_NewVLANID = value; }
            get { return Input_NewVLANID; }
        }
        private Object Input_NewVLANID = null;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String NewVLANName
        {
            set { szInput_NewVlanName = value; }
            get { return szInput_NewVlanName; }
        }
        private String szInput_NewVlanName = null;
        #endregion

        #region cmdlet Variables
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> VlanList = new List<CimInstance>();
        /// <summary>
        /// Filled across all pipeline records with copies re-read right after each save, and
        /// written out in EndProcessing.
        /// </summary>
        private List<CimInstance> ModifiedVlanList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance cimInstanceVlan in VlanList)
            {
                
                CimInstance Error_MI = null;
                CimMethodParametersCollection parameters = new CimMethodParametersCollection();

                // Both parameters are sent to ValidateUpdate on every pass: the new value when
                // supplied, otherwise the VLAN's current one. For example, with only NewVLANName
                // given, a VLAN numbered 10 is validated as the new name with number 10.
                if (szInput_NewVlanName != null)
                {
                    cimInstanceVlan.CimInstanceProperties["VLANName"].Value = szInput_NewVlanName;
                    parameters.Add(CimMethodParameter.Create("VLANName", szInput_NewVlanName, CimFlags.In));
                }
                else
                {
                    parameters.Add(CimMethodParameter.Create("VLANName", cimInstanceVlan.CimInstanceProperties["VLANName"].Value, CimFlags.In));
                }

                if (Input_NewVLANID != null)
                {
                    Int64 TmpValue = Convert.ToInt64(Input_NewVLANID);
                    cimInstanceVlan.CimInstanceProperties["VLANNumber"].Value = TmpValue;
                    parameters.Add(CimMethodParameter.Create("VLANNumber", TmpValue, CimFlags.In));
                }
                else
                {
                    // Converted to Int64 here as well, so the VLANNumber parameter has the same
                    // type in both branches.
                    parameters.Add(CimMethodParameter.Create("VLANNumber", Convert.ToInt64(cimInstanceVlan.CimInstanceProperties["VLANNumber"].Value), CimFlags.In));
                }

                try
                {
                    // Validation runs against the instance whose properties were already updated
                    // above. A stop message in the result aborts this VLAN before SetObject.
                    CimMethodResult result = IntelNetQueryObject.InvokeMethod(cimInstanceVlan, "ValidateUpdate", parameters);
                    Error_MI = CommonCode.GetStopMessage(result);
                    if (Error_MI != null)
                    {
                        throw new Exception();
                    }

                    IntelNetQueryObject.SetObject(cimInstanceVlan);
                    // The copy is fetched right after this VLAN's save, not later in
                    // EndProcessing.
                    ModifiedVlanList.Add(IntelNetQueryObject.GetUpdatedObject(cimInstanceVlan));
                }
                catch
                {
                    if (Error_MI != null)
                    {
                        // The stop message's MessageText becomes the error text; any other
                        // exception gets the generic modify-failure message.
                        WriteError(new ErrorRecord(new Exception(Error_MI.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.ObjectNotFound, cimInstanceVlan));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToModifyVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.ObjectNotFound, cimInstanceVlan));
                    }
                }
                finally
                {
                    IntelNetQueryObject.CleanUp();
                }
   
            }
        }

        protected override void EndProcessing()
        {
            foreach (CimInstance modified_mi in ModifiedVlanList)
            { 
                WriteObject(modified_mi, true);
            }
        }

        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(true, new object[] { 
                                                                    szInput_ParentName,
                                                                    moInput_Parent,
                                                                    Input_Piped_Vlans }))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

            // With parent input, VLANID goes through a second MutuallyExclusive check on its own.
            if (szInput_ParentName != null || moInput_Parent != null)
            {
                if (!CommonCode.MutuallyExclusive(true, new object[] { 
                                                                        szInput_VLANID}))
                {
                    throw new Exception(OutputMessages.InvalidParameterSet);
                }
            }

            // At least one of NewVLANID or NewVLANName is required, since otherwise there is
            // nothing to change.
            if((Input_NewVLANID == null) && (szInput_NewVlanName == null))
            {
                    throw new Exception(OutputMessages.InvalidParameterSet);
            }

        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            ParentList.Clear();
            VlanList.Clear();
            ParentList = IntelNetQueryObject.GetParentObject(this, false, szInput_ParentName, moInput_Parent);

            // With no parent found and nothing piped, VlanList stays empty after the Clear above,
            // and ProcessRecord changes nothing.
            if (ParentList.Count != 0 || Input_Piped_Vlans != null)
            { 
                if (szInput_ParentName != null || moInput_Parent != null)
                {
                    String[] VLANIDs = null;
                    // The single VLANID is wrapped in an array to match GetVlans; when it is
                    // absent, null is passed.
                    if (szInput_VLANID != null)
                    {
                        VLANIDs = new String[] { szInput_VLANID };
                    }
                    VlanList = IntelNetQueryObject.GetVlans(ParentList, VLANIDs);
                }
                else
                {
                    foreach (CimInstance moVlan in Input_Piped_Vlans)
                    {
                        if (!CommonCode.ValidateClass(moVlan, "IANet_VLAN"))
                        {
                            // Non-terminating, so the other piped VLANs are still handled.
                            WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.ObjectNotFound, Input_Piped_Vlans));
                        }
                        else
                        {
                            VlanList.Add(moVlan);
                        }
                    }
                }
            }
        }
    }
}
